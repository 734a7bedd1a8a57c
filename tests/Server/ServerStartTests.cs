/*
 * Checks server start-up. One test runs the ServerStart stub as a separate dotnet process, reads
 * its standard output for the start and stop lines, calls the dblocksize endpoints, sends SIGTERM
 * and inspects the files left in the data directory. The others pass a callback to Start so
 * backups and settings exist before start-up logic runs, then check which repair, mail-backup or
 * block-size tasks are queued and how metadata changes. EngineJobsTests helpers run a real file
 * backup so a block-size change can be checked through a restore.
 */
using System.Diagnostics;
using System.Net;
using Common.Serialization;
using Prisafen.CloudBackup.Server;
using Server;
using Xunit;
using static Backend.Tests.Core.EngineJobsTests;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Server;

[Collection("Server")]
public class ServerStartTests
{
    [Fact]
    public async Task ServerStartServesTheBlockSizeAndStopsWithCleanUp()
    {
        var dir = Directory.CreateTempSubdirectory("serverstart").FullName;
        var port = FreePort();
        // The test output path, taken relative to the project folder three levels up, is reused
        // under the stub's folder so the stub built with the same configuration and framework is
        // started.
        var output = Path.GetRelativePath(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../..")), AppContext.BaseDirectory);
        var start = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/ServerStart", output, "ServerStart.dll");
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{start}\" \"{dir}\" {port}") { RedirectStandardOutput = true })!;
        // Requests are sent only after the first output line shows the server is listening.
        Assert.StartsWith("Server running", await server.StandardOutput.ReadLineAsync());

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/") };
        Assert.Equal("{\"DblockSize\":\"50mb\"}", await http.GetStringAsync("dblocksize"));
        // With no scripted API in the child process, token "t" is refused.
        var put = await http.PutAsync("dblocksize", new StringContent("{\"dblock-size\":\"8mb\",\"token\":\"t\"}"));
        Assert.Equal(HttpStatusCode.BadRequest, put.StatusCode);
        Assert.Contains("Invalid token", await put.Content.ReadAsStringAsync());

        // This relies on a Unix kill command; the stub must print its stop line and exit cleanly
        // on SIGTERM.
        Process.Start("kill", $"-TERM {server.Id}")!.WaitForExit();
        Assert.Equal("Server stopped", await server.StandardOutput.ReadLineAsync());
        server.WaitForExit();
        // After shutdown, the data file holds the {No} filter and the standard mail log exists.
        Assert.Contains("\"Expression\": \"{No}\"", File.ReadAllText(Path.Combine(dir, "server-db.json")));
        Assert.True(File.Exists(Path.Combine(dir, "standard-mail-backup.log")));
    }

    [Fact]
    public void StartUpQueuesRepairsResumesPausedBackupsAndMigratesRunIfRestart()
    {
        Start(() =>
        {
            AddBackup("repair", new() { ["FailureReason"] = "DatabaseIsBrokenConsiderPurgeOrRepair" });
            AddBackup("no-reason");
            AddBackup("paused", new() { ["RunIfRestartFlagChanged"] = "true", ["RunIfRestart"] = "false" });
            AddBackup("aborted", new() { ["Aborted"] = "True" });
            Db.ApplicationSettings.InRepairBackups = "1,2";
            Db.ApplicationSettings.LastPausedBackups = "3,4";
        });
        // Of the paused backups 3 and 4, only 3, whose RunIfRestartFlagChanged is set, resumes as
        // a MailBackup with imap; the aborted 4 does not. Of the in-repair backups 1 and 2, only
        // 1, which has a failure reason, is queued for BackupRepair.
        Assert.Equal(new[] { (OperationType.MailBackup, "3"), (OperationType.BackupRepair, "1") }, Queued.Select(t => (t.Operation, t.BackupID)));
        Assert.Equal("DatabaseIsBrokenConsiderPurgeOrRepair", Queued[1].ExtraOptions["failure-reason"]);
        Assert.Equal("imap", Queued[0].ExtraOptions["mail-client-protocol"]);
        Assert.Equal("", Db.ApplicationSettings.LastPausedBackups);
        // Backup 1 gains RunIfRestart "true", while backup 3 keeps its "false".
        Assert.Equal("true", Db.GetBackup("1").Metadata["RunIfRestart"]);
        Assert.Equal("false", Db.GetBackup("3").Metadata["RunIfRestart"]);

        // After another Run there is still exactly one {No} filter.
        ProgramExtender.Run();
        Assert.Single(Db.Filters, f => f.Expression == "{No}");
    }

    [Fact]
    public void StartUpChangesAPendingBlockSizeOnlyWhenTheBackupWillNotRestartAndHasNoFailure()
    {
        Start();
        // Backup 1 will restart because IncompleteBackups lists it with RunIfRestart true. Backup
        // 2 is a real file backup that has run once, and backup 3 has a failure reason. All three
        // are flagged BlockToBeChanged.
        AddBackup("restarts", new() { ["BlockToBeChanged"] = "True", ["RunIfRestart"] = "true" });
        var (pending, source) = FileBackup("pending");
        Assert.NotNull(Run(OperationType.Backup, pending));
        pending = Db.GetBackup(pending.ID);
        pending.Metadata["BlockToBeChanged"] = "True";
        Db.SetMetadata(pending.Metadata, long.Parse(pending.ID));
        AddBackup("failed", new() { ["BlockToBeChanged"] = "True", ["FailureReason"] = "SqlCommandTimedOut" });
        Db.ApplicationSettings.IncompleteBackups = "1";
        Db.ApplicationSettings.DefaultDblockSize = "8mb";

        ProgramExtender.Run();
        // Only backup 2 qualifies, and its task takes the default 8mb.
        var task = Assert.Single(Queued);
        Assert.Equal((OperationType.ChangedDblockSize, "2", "8mb"), (task.Operation, task.BackupID, task.ExtraOptions["dblock-size"]));
        Runner.Run(task, true);
        // Running the task removes original 2 and leaves copy 4 at 8mb with no marker metadata.
        // Restoring copy 4 gives the source snapshot, while 1 and 3 keep their flags.
        Assert.Equal(new[] { "1", "3", "4" }, Db.Backups.Select(b => b.ID).Order());
        var changed = Db.GetBackup("4");
        Assert.Equal("8mb", changed.Settings.Single(s => s.Name == "dblock-size").Value);
        Assert.DoesNotContain(Db.Backups, b => b.Metadata.ContainsKey("ChangingDblockSize") || b.Metadata.ContainsKey("ToBeDeleted"));
        Assert.Equal(Snapshot(source), Restored(changed, 0));
        Assert.Equal("True", Db.GetBackup("1").Metadata["BlockToBeChanged"]);
        Assert.Equal("True", Db.GetBackup("3").Metadata["BlockToBeChanged"]);
    }

    [Fact]
    public void StartUpPairsAnInterruptedBlockSizeChangeWithItsOriginal()
    {
        // The copy flagged ChangingDblockSize is paired with the ToBeDeleted backup that has the
        // same BackupCreated value. That picks backup 3 rather than 2, which has an older value.
        Start(() =>
        {
            AddBackup("copy", new() { ["ChangingDblockSize"] = "True", ["BackupCreated"] = "20260101T000000Z" });
            AddBackup("other", new() { ["ToBeDeleted"] = "True", ["BackupCreated"] = "20250101T000000Z" });
            AddBackup("original", new() { ["ToBeDeleted"] = "True", ["BackupCreated"] = "20260101T000000Z" });
            Db.ApplicationSettings.DefaultDblockSize = "8mb";
        });
        var task = Assert.Single(Queued);
        Assert.Equal((OperationType.ChangedDblockSize, "1", "3"), (task.Operation, task.BackupID, task.BackupCopy.ID));
        // The task carries fixInterruptedChangeBlock and backup 3's database, and backup 3's
        // ToBeDeleted is reset to False.
        Assert.Equal("True", task.UploadOptions["fixInterruptedChangeBlock"]);
        Assert.Equal(Db.GetBackup("3").DBPath, task.UploadOptions["dbpath"]);
        Assert.Equal("False", Db.GetBackup("3").Metadata["ToBeDeleted"]);
    }
}

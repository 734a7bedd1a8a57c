/*
 * Checks engine rules on the shared test server. Each test starts the server, creates file
 * backups, runs operations either directly or by running the single queued task, and then inspects
 * remote folders, the backup rows in Db and the result objects. OptionsOf goes through the same
 * task creation the runner uses, so handlers built directly with HandlerCreator get the options a
 * queued task would get. The xUnit "Server" collection keeps these tests from running in parallel
 * with other tests that share that server state.
 */
using Common.Serialization;
using Common.Utility;
using Core;
using Prisafen.CloudBackup.Core;
using Server;
using Xunit;
using static Backend.Tests.Core.EngineJobsTests;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Core;

[Collection("Server")]
public class EngineRulesTests
{
    /// <summary>
    /// Creates a Backup task that carries the extra key/value pairs, reads the task's option
    /// dictionary back from Runner and wraps it in Options. A null extra is passed through
    /// unchanged to CreateTask.
    /// </summary>
    private static Options OptionsOf(IBackup backup, Dictionary<string, string> extra = null) =>
        new(Runner.GetOptions(Runner.CreateTask(OperationType.Backup, backup, extra)));

    [Fact]
    public void InterruptedBlockSizeChangeOnlyDeletesTheTemporaryFolder()
    {
        Start(() =>
        {
            // The first row stands for the copy that an interrupted block-size change was writing.
            // The second row stands for the original that was marked for deletion, and the test
            // later reads it back as ID "2".
            var (copy, _) = FileBackup("files");
            copy.Metadata = new Dictionary<string, string> { ["ChangingDblockSize"] = "True", ["BackupCreated"] = "20260101T000000Z" };
            Db.AddOrUpdateBackup(copy);
            var (original, _) = FileBackup("files");
            original.Metadata = new Dictionary<string, string> { ["ToBeDeleted"] = "True", ["BackupCreated"] = "20260101T000000Z" };
            Db.AddOrUpdateBackup(original);
        });
        // The original's volumes land in a remote folder named by the MD5 hex hash of the backup
        // name, which is the folder the next line computes.
        Assert.NotNull(Run(OperationType.Backup, Db.GetBackup("2")));
        var folder = Path.Combine(Remote, MD5HashHelper.GetHexHash("files"));
        var files = Directory.GetFiles(folder);
        // The ".temp" sibling holding a left-over file plays the half-written target of the
        // interrupted change.
        Directory.CreateDirectory(folder + ".temp");
        File.WriteAllText(Path.Combine(folder + ".temp", "left-over"), "x");

        // Exactly one task must be queued at this point. Running it has to delete the ".temp"
        // folder, leave the original's file list exactly as it was, and keep only row "2" with
        // ToBeDeleted set back to "False".
        Runner.Run(Assert.Single(Queued), true);
        Assert.False(Directory.Exists(folder + ".temp"));
        Assert.Equal(files, Directory.GetFiles(folder));
        var kept = Assert.Single(Db.Backups);
        Assert.Equal(("2", "False"), (kept.ID, kept.Metadata["ToBeDeleted"]));
    }

    [Fact]
    public void PasswordChangeSkipsAVolumeItCannotDecryptAndFinishesAnInterruptedRename()
    {
        Start();
        var (backup, _) = FileBackup("secret");
        Run(OperationType.Backup, backup);
        var remote = new Uri(backup.TargetURL).LocalPath;
        // This volume is encrypted with a passphrase the password change does not know. Its bytes
        // are saved now so the test can prove it is left byte for byte untouched.
        var foreign = Path.Combine(remote, "backup-bforeign.dblock.zip.aes");
        using (var output = File.Create(foreign))
            SharpAESCrypt.SharpAESCrypt.Encrypt("other", new MemoryStream(new byte[] { 1, 2, 3 }), output);
        var before = File.ReadAllBytes(foreign);
        // A run stopped between deleting a volume and renaming its re-encrypted copy left the copy alone.
        var dblock = Directory.GetFiles(remote, "*.dblock.zip.aes").Single(f => f != foreign);
        // Decrypts the real dblock with the current salted passphrase so it can be re-encrypted
        // into a ".new" copy before the original is deleted.
        var plain = new MemoryStream();
        SharpAESCrypt.SharpAESCrypt.Decrypt(Db.ApplicationSettings.Passphrase, File.OpenRead(dblock), plain);
        using (var output = File.Create(dblock + ".new"))
            SharpAESCrypt.SharpAESCrypt.Encrypt("new-salted", new MemoryStream(plain.ToArray()), output);
        File.Delete(dblock);

        // The old salted passphrase is the one every volume was written with, and the new salted
        // one matches the ".new" copy.
        var options = OptionsOf(backup, new()
        {
            ["old-passphrase"] = "old", ["new-passphrase"] = "new", ["old-salted-passphrase"] = Db.ApplicationSettings.Passphrase, ["new-salted-passphrase"] = "new-salted",
        });
        var handler = new HandlerCreator().CreateChangePasswordHandler(backup.TargetURL, options);
        var results = new ChangePasswordResults();
        handler.Initialize(results);
        handler.Run();
        // One file counts as changed, the foreign volume keeps its bytes, and the dblock path
        // decrypts with the new salted passphrase, which shows the ".new" copy was renamed into
        // place.
        Assert.Equal(1, results.ChangedFiles);
        Assert.Equal(before, File.ReadAllBytes(foreign));
        SharpAESCrypt.SharpAESCrypt.Decrypt("new-salted", File.OpenRead(dblock), new MemoryStream());
        Assert.Equal(global::Common.Interface.OperationPhase.ChangeEncryptionPassword_PrepareDatabase, results.OperationProgressUpdater.Phase);
    }

    [Fact]
    public void AutoRepairSwitchesToTheSolutionsOfTheReasonItMeetsAndIgnoresNoReason()
    {
        Start();
        var (backup, source) = FileBackup("repair");
        Run(OperationType.Backup, backup);
        // Overwriting the local database with text makes it unusable, so repair has to work from
        // the remote files.
        File.WriteAllText(backup.DBPath, "not a database");

        // The options carry no failure-reason, so the handler ends without completing and its
        // phase stays at AutoRepair_Started.
        var none = new AutoRepairResults(default);
        var noReason = new HandlerCreator().CreateAutoRepairHandler(backup.TargetURL, OptionsOf(backup), new CancellationTokenSource());
        noReason.Initialize(none);
        noReason.Run(new[] { source }, null);
        Assert.False(none.Complete);
        Assert.Equal(global::Common.Interface.OperationPhase.AutoRepair_Started, none.OperationProgressUpdater.Phase);

        var results = new AutoRepairResults(default);
        // Once the failure reason is given, the repair completes. The list operation then reports
        // two filesets, and restoring version 0 reproduces the snapshot of the source.
        var handler = new HandlerCreator().CreateAutoRepairHandler(backup.TargetURL, OptionsOf(backup, new() { ["failure-reason"] = "RemoteFilesFoundWereNotListedInDatabase" }), new CancellationTokenSource());
        handler.Initialize(results);
        handler.Run(new[] { source }, null);
        Assert.True(results.Complete);
        Assert.Equal(2, ((ListResults)Run(OperationType.List, backup)).Filesets.Count());
        Assert.Equal(Snapshot(source), Restored(backup, 0));
    }

    [Fact]
    public void RepairThatCannotRebuildTheDatabaseLeavesTheBackupInRepair()
    {
        Start();
        var (backup, _) = FileBackup("lost");
        Run(OperationType.Backup, backup);
        // Deleting the only dblock volume removes data the backup refers to, so the next backup
        // fails and Run returns null.
        File.Delete(Directory.GetFiles(new Uri(backup.TargetURL).LocalPath, "*.dblock.*").Single());
        Assert.Null(Run(OperationType.Backup, backup));

        // ProgramExtender.Run queues one repair task. When run, it reports incomplete, records
        // this failure reason in the backup's metadata, and lists the backup's ID in
        // InRepairBackups.
        global::Prisafen.CloudBackup.Server.ProgramExtender.Run();
        Assert.False(Assert.IsType<AutoRepairResults>(Runner.Run(Assert.Single(Queued), true)).Complete);
        Assert.Equal(("BlocksInBlocklistsWereUsedAndDoNotExist", backup.ID), (Db.GetBackup(backup.ID).Metadata["FailureReason"], Db.ApplicationSettings.InRepairBackups));

        // Another reason's repair meets the missing volume: its two solutions are each tried once, three attempts of the fourteen.
        var results = new AutoRepairResults(default);
        var handler = new HandlerCreator().CreateAutoRepairHandler(backup.TargetURL, OptionsOf(backup, new() { ["failure-reason"] = "DatabaseReportedAsBrokenByCanary" }), new CancellationTokenSource());
        handler.Initialize(results);
        handler.Run(backup.Sources, null);
        // The progress is compared as a float, so 3 / 14f, about 0.214, has to match exactly.
        Assert.Equal((false, 3 / 14f), (results.Complete, results.OperationProgressUpdater.Progress));
    }

    [Fact]
    public void AbortionCleanupNeedsTheLocalDatabase()
    {
        Start();
        var (backup, _) = FileBackup("never-run");
        // This backup never ran, so no local database file exists. The cleanup fails, and its
        // error log message starts with the operation name followed by the missing-file text.
        Run(OperationType.Operation_RemoveUnfinishedFilesets, backup);
        Assert.StartsWith("Operation_RemoveUnfinishedFilesets failed: Database file does not exist", Assert.Single(Db.ErrorLogs).Message);
    }
}

/*
 * Checks the server's backup services on the shared test server. Activated fills the application
 * settings the way an activated installation has them, with the passphrase stored encrypted under
 * the salt. EngineState writes the stage rows the engine would leave in a backup's local database.
 * The tests then check which tasks each service queues and with which options, how configurations
 * are exported, imported and recovered from remote config files, and what the diagnostic file
 * holds and leaves out.
 */
using Common.Serialization;
using Common.Utility;
using HttpServer;
using Microsoft.Data.Sqlite;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Server.Services;
using Server;
using Xunit;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Server;

[Collection("Server")]
public class BackupServiceTests
{
    private static BackupService Backups => (BackupService)Program.ServiceProvider.BackupService;

    /// <summary>The stage and flag the engine records in a backup's local database.</summary>
    private static void EngineState(IBackup backup, BackupStage stage, bool newFileset)
    {
        // Pooling=False keeps a pooled connection from holding the database file open after
        // disposal.
        using var con = new SqliteConnection("Data Source=" + backup.DBPath + ";Pooling=False");
        con.Open();
        using var cmd = con.CreateCommand();
        // The State table is created from scratch, so this may only be called once for a backup
        // whose database does not have that table yet.
        cmd.CommandText = "CREATE TABLE State (Key TEXT PRIMARY KEY, Value TEXT); INSERT INTO State VALUES ('backup-stage', @stage), ('new-fileset-exists', @flag)";
        cmd.Parameters.AddWithValue("@stage", stage.ToString());
        cmd.Parameters.AddWithValue("@flag", newFileset.ToString());
        cmd.ExecuteNonQuery();
    }

    private static void Activated(string passphrase)
    {
        Db.ApplicationSettings.PasswordSalt = "salt";
        Db.ApplicationSettings.ServiceId = "svc";
        // "$dir$" in the target URL is replaced for each backup: a backup named "one" gets the
        // remote folder plus the MD5 hex hash of "one".
        Db.ApplicationSettings.TargetUrl = "file://" + Path.Combine(Dir, "remote", "$dir$") + "?auth-password=secret";
        // A null passphrase leaves the stored passphrase null instead of encrypting anything.
        Db.ApplicationSettings.Passphrase = passphrase == null ? null : new CloudBackupEncryption().Encrypt(passphrase, "salt");
    }

    [Fact]
    public void MailBackupTaskIsQueuedFirstAndTheConfigurationIsExported()
    {
        Start();
        Activated("pass");
        AddBackup("other");
        var backup = AddBackup("mail");
        Program.WorkThread.AddTask(Runner.CreateTask(OperationType.List, Db.GetBackup("1")));
        Program.WorkThread.AddTask(Runner.CreateTask(OperationType.DeleteAll, null));
        // Two calls put a single MailBackup task ahead of the List and DeleteAll tasks queued
        // before it. The second call adds no duplicate.
        Backups.RunBackup(backup);
        Backups.RunBackup(backup);
        Assert.Equal(new[] { (OperationType.MailBackup, "2"), (OperationType.List, "1"), (OperationType.DeleteAll, null) }, Queued.Select(t => (t.Operation, t.BackupID)));
        // The task's extra options carry the protocol, the installation ID as "sid" and the
        // service ID as "tid".
        Assert.Equal(("imap", Program.InstallationId, "svc"), (Queued[0].ExtraOptions["mail-client-protocol"], Queued[0].ExtraOptions["sid"], Queued[0].ExtraOptions["tid"]));

        Backups.ExportConfig(backup.ID);
        var config = Path.Combine(new Uri(backup.TargetURL).LocalPath, "config.json");
        // The exported config.json begins with the "AES" header of an encrypted file.
        Assert.Equal("AES", File.ReadAllText(config)[..3]);
        var loaded = Backups.LoadConfiguration(config, true, () => "pass");
        // A loaded configuration has no ID or DBPath. Its schedule has ID -1, and its first
        // setting is the block size.
        Assert.Equal(("mail", null, null, "4mb"), (loaded.Backup.Name, loaded.Backup.ID, loaded.Backup.DBPath, loaded.Backup.Settings[0].Value));
        Assert.Equal((-1L, "1D"), (loaded.Schedule.ID, loaded.Schedule.Repeat));
        Assert.ThrowsAny<Exception>(() => Backups.LoadConfiguration(config, true, () => "wrong"));
    }

    [Fact]
    public void ExportedJsonLoadsBackWithAndWithoutAPassphrase()
    {
        Start();
        var backup = AddBackup("b", new() { ["LastBackupDate"] = "x" });
        var plain = Path.Combine(Dir, "plain.json");
        File.WriteAllBytes(plain, Backups.ExportToJson(backup, null));
        // The password callback throws if it is called, so this load proves the plain export is
        // read without asking for a passphrase. This load returns empty metadata, while the load
        // with "p" below keeps LastBackupDate.
        var loaded = Backups.LoadConfiguration(plain, false, () => throw new InvalidOperationException("no password is asked"));
        Assert.Equal("b", loaded.Backup.Name);
        Assert.Empty(loaded.Backup.Metadata);

        File.WriteAllBytes(plain, Backups.ExportToJson(backup, "p"));
        Assert.Equal("x", Backups.LoadConfiguration(plain, true, () => "p").Backup.Metadata["LastBackupDate"]);

        File.WriteAllText(plain, "{}");
        // A JSON document without a backup is rejected with this exact message.
        Assert.Equal("No backup found in document", Assert.Throws<Exception>(() => Backups.LoadConfiguration(plain, true, () => "p")).Message);

        File.WriteAllBytes(plain, Backups.ExportToJson(backup, null));
        // The import fails while the existing row is unchanged. Once that row, keeping its ID, is
        // rewritten with another name and target URL, the import succeeds and receives ID "2".
        Assert.Contains("already exists", Assert.Throws<InvalidOperationException>(() => Backups.ImportBackup(plain, true, () => null, new())).Message);
        Db.AddOrUpdateBackupAndSchedule(new global::Server.Database.Backup { ID = backup.ID, Name = "renamed", TargetURL = "x" }, null);
        Assert.Equal("2", Backups.ImportBackup(plain, true, () => null, new()).Backup.ID);
        Assert.Equal(new[] { "renamed", "b" }, Db.Backups.Select(b => b.Name));
    }

    [Fact]
    public void BackupServiceRules()
    {
        Start();
        Activated(null);
        var backup = AddBackup("b");
        // A JSON array is accepted even with surrounding spaces. A path-separator list has its
        // empty entries dropped, and null gives an empty list.
        Assert.Equal(new[] { "a", "b" }, Backups.ParsePaths(" [\"a\",\"b\"] "));
        Assert.Equal(new[] { "/x", "/y" }, Backups.ParsePaths("/x" + Path.PathSeparator + Path.PathSeparator + "/y"));
        Assert.Empty(Backups.ParsePaths(null));

        Assert.True(Backups.CheckDeleteWithCode(backup));
        backup.Metadata["BackupCreated"] = Utility.SerializeDateTime(DateTime.UtcNow);
        Assert.True(Backups.CheckDeleteWithCode(backup));
        Assert.True(Backups.CanDelete(backup));
        Assert.True(Backups.CheckDriveAvailability(new[] { "/tmp/x" }, null));

        var data = new Dictionary<string, string>();
        // The stored protocol is copied into data, giving "imap", and the call returns true.
        // Asking for the host returns false.
        Assert.True(Backups.UpdateMailDataBasedOnDatabase(backup, new[] { "mail-client-protocol" }, data));
        Assert.Equal("imap", data["mail-client-protocol"]);
        Assert.False(Backups.UpdateMailDataBasedOnDatabase(backup, new[] { "mail-client-host" }, data));

        var restore = Backups.RestoreFiles(backup, new HttpForm(new() { ["paths"] = "[\"/INBOX\"]", ["time"] = "2026-01-02T03:04:05Z", ["overwrite"] = "true" }));
        var repair = Backups.Repair(new HttpForm(new() { ["only-paths"] = "yes", ["paths"] = "/a" }), true, backup);
        var delete = Backups.RunDelete(backup, "true", true);
        // The tasks are queued in call order. Restore turns "true" into "True" and rewrites the
        // ISO time into the compact yyyyMMddTHHmmssZ form. Repair maps "yes" to repair-only-paths
        // "True" and passes the paths on as filter strings.
        Assert.Equal(new[] { (restore, OperationType.Restore), (repair, OperationType.RepairUpdate), (delete, OperationType.Delete) }, Queued.Select(t => (t.TaskID, t.Operation)));
        Assert.Equal(("True", "20260102T030405Z"), (Queued[0].ExtraOptions["overwrite"], Queued[0].ExtraOptions["time"]));
        Assert.Equal("True", Queued[1].ExtraOptions["repair-only-paths"]);
        Assert.Equal(new[] { "/a" }, Queued[1].FilterStrings);
        Assert.Equal(("true", "true"), (Queued[2].ExtraOptions["delete-local-db"], Queued[2].ExtraOptions["delete-remote-files"]));
    }

    [Fact]
    public void RecoverRecreatesBackupsFromRemoteConfigsAndStopsOnAWrongPassphrase()
    {
        Start();
        Activated("pass");
        Backups.ExportConfig(AddBackup("one"));
        Backups.ExportConfig(AddBackup("two"));
        var remote = Path.Combine(Dir, "remote");
        // The folder holds no config file, and recovery recreates only the two backups that have
        // one.
        Directory.CreateDirectory(Path.Combine(remote, "not-a-backup"));
        // Starting again clears the backups, so the recovery below has to recreate them from the
        // remote configs.
        Start();
        Activated("pass");
        Db.ApplicationSettings.TargetUrl = "file://" + remote + "/$dir$";
        var recover = new RecoverService();

        // A wrong passphrase throws with this message and creates no backups.
        Assert.Equal("Invalid password or corrupted data", Assert.Throws<ArgumentException>(() => recover.RecoverConfigs(new() { ["cloud-backup-passphrase"] = "wrong" })).Message);
        Assert.Empty(Db.Backups);

        recover.RecoverConfigs(new() { ["cloud-backup-passphrase"] = "pass" });
        Assert.Equal(new[] { "one", "two" }, Db.Backups.Select(b => b.Name).OrderBy(n => n));
        Assert.All(Db.Backups, b => Assert.Equal("file://" + remote + "/" + MD5HashHelper.GetHexHash(b.Name), b.TargetURL));
        // Each recovered backup gets a queued Repair task, and only the second carries is-last
        // "True". The default dblock size is taken from the recovered configs.
        Assert.Equal(new[] { OperationType.Repair, OperationType.Repair }, Queued.Select(t => t.Operation));
        Assert.Equal("True", Queued[1].ExtraOptions["is-last"]);
        Assert.Equal("4mb", Db.ApplicationSettings.DefaultDblockSize);

        recover.Delete();
        // Delete queues a DeleteAll aimed at the remote root, which is the target URL with "$dir$"
        // removed.
        Assert.Equal((OperationType.DeleteAll, "file://" + remote + "/"), (Queued[2].Operation, Queued[2].Backup.TargetURL));
    }

    [Fact]
    public void QuotaAndTaskServicesQueueTheDeletionTheStageCallsFor()
    {
        Start();
        Activated("pass");
        var quota = new QuotaService();
        var tasks = (TaskService)Program.ServiceProvider.TaskService;
        var fresh = AddBackup("fresh");
        var started = AddBackup("started", new() { ["LastBackupDate"] = "x" });
        var complete = AddBackup("complete", new() { ["LastBackupDate"] = "x" });
        var none = AddBackup("none", new() { ["LastBackupDate"] = "x" });
        // "started" stopped in the prepare stage without a new fileset, and "complete" finished
        // with one. "fresh" has no LastBackupDate, and "none" has a date but no engine database.
        EngineState(started, BackupStage.Started_Prepare, false);
        EngineState(complete, BackupStage.Complete, true);

        quota.DeleteBackup(fresh.ID);
        quota.DeleteBackup(started.ID);
        quota.DeleteBackup(complete.ID);
        quota.DeleteBackup("missing");
        tasks.DeleteBackupIfNew(fresh);
        tasks.DeleteBackupIfNew(started);
        tasks.DeleteBackupIfNew(complete);
        tasks.DeleteBackupIfNew(none);
        // QuotaService queues Delete for "fresh" and DeleteLatest for "complete", and nothing for
        // "started" or for an unknown ID. DeleteBackupIfNew queues a different operation for each
        // of fresh, started and complete, and nothing for "none".
        Assert.Equal(new[]
        {
            (OperationType.Delete, fresh.ID), (OperationType.DeleteLatest, complete.ID),
            (OperationType.Operation_Delete, fresh.ID), (OperationType.Operation_RemoveUnfinishedFilesets, started.ID), (OperationType.Operation_Remove, complete.ID),
        }, Queued.Select(t => (t.Operation, t.BackupID)));
        // The first task carries the stored passphrase as it is saved in the settings.
        Assert.Equal((Db.ApplicationSettings.Passphrase, "true"), (Queued[0].ExtraOptions["passphrase"], Queued[0].ExtraOptions["delete-remote-files"]));
        Assert.Equal("0", Queued[4].ExtraOptions["version"]);

        Assert.False(quota.IsBackupDeleting(fresh.ID));
        quota.MarkAsDeleting(fresh.ID);
        Assert.True(quota.IsBackupDeleting(fresh.ID));
        // The first call reports false. The second reports true and returns the backup with
        // Aborted set to "True" in its metadata.
        Assert.False(tasks.IsBackupAborted(fresh.ID, out _));
        Assert.True(tasks.IsBackupAborted(fresh.ID, out var aborted));
        Assert.Equal("True", aborted.Metadata["Aborted"]);
    }

    [Fact]
    public void DiagnosticFileLeavesSecretsOutAndRecordsVersionsErrorsAndConnectivity()
    {
        Start();
        Activated("pass");
        Db.ApplicationSettings.UpdateSettings(new() { ["cloud-backup-target-url"] = "file:///r/$dir$?auth-username=u&auth-password=secret" }, false);
        var backup = AddBackup("b");
        var remote = new Uri(backup.TargetURL).LocalPath;
        Directory.CreateDirectory(remote);
        // The version numbers count back from the newest file name: the later dlist becomes
        // version 0, the earlier one version 1.
        File.WriteAllText(Path.Combine(remote, "backup-20260101T000000Z.dlist.zip"), "");
        File.WriteAllText(Path.Combine(remote, "backup-20260102T000000Z.dlist.zip"), "");
        Db.LogError(backup.ID, "failed", new Exception("boom"));

        var file = new DiagnosticsService().GetDiagnosticFile("agent");
        Assert.Equal(("svc", true, "agent"), (file.AppInfo.ServiceId, file.AppInfo.HasServiceId, file.SystemInfo.UserAgent));
        var options = file.Options.ToDictionary(o => o.Name, o => o.Value);
        Assert.False(options.ContainsKey("cloud-backup-passphrase") || options.ContainsKey("password-salt"));
        // The auth-password parameter is cut out of the target URL while the username and the
        // trailing "&" stay.
        Assert.Equal("file:///r/$dir$?auth-username=u&", options["cloud-backup-target-url"]);
        var data = Assert.Single(file.BackupData);
        Assert.Equal(new[] { (0L, new DateTime(2026, 1, 2)), (1L, new DateTime(2026, 1, 1)) }, data.Versions.Select(v => (v.Version, v.Time)));
        Assert.Equal("1D", data.BackupDataSchedule.Repeat);
        Assert.Equal(("1", "failed"), (Assert.Single(file.ErrorLogPositions).BackupId, file.ErrorLogPositions[0].Message));
        // The API host check, the single API IP check and the FTP check are all expected to report
        // a failure.
        Assert.StartsWith("api.cloudbackupnazwa.pl Failed: ", file.Connectivity.ApiConnectivity);
        Assert.StartsWith("127.0.0.1 Failed: ", Assert.Single(file.Connectivity.ApiIpConnectivity));
        Assert.StartsWith("Failed: ", file.Connectivity.FtpConnectivity);

        Start();
        // After a fresh Start without Activated, the FTP check is absent from the file.
        Assert.Null(new DiagnosticsService().GetDiagnosticFile("agent").Connectivity.FtpConnectivity);
    }
}

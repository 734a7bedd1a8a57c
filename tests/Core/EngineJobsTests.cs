/*
 * Runs backup engine operations end to end against a local file target, using the shared test
 * state (Dir, Db, Runner, Queued, Start) imported from TestServer. FileBackup creates a two-level
 * source folder and a backup whose passphrase is the salted, encrypted application passphrase. Run
 * builds one task and runs it at once, and Restored restores a version into a fresh folder for
 * comparison with Snapshot. Each service test calls a server service, expects exactly one queued
 * job, runs that job through Runner, and then checks the remote folder, the local database and the
 * restores.
 */
using System.Security.Cryptography;
using Backend.Tests.Server;
using Common.Serialization;
using Common.Utility;
using Core.Database;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Server.Services;
using Server;
using Xunit;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Core;

/// <summary>The Core plug-in's operations, queued by the server's services and run as the work thread runs them.</summary>
[Collection("Server")]
public class EngineJobsTests
{
    public static string Remote => Path.Combine(Dir, "remote");

    /// <summary>A file backup of a new source folder, to the target the application settings name, encrypted with their passphrase "old".</summary>
    public static (IBackup Backup, string Source) FileBackup(string name)
    {
        // The application target ends in a $dir$ placeholder under Remote.
        Db.ApplicationSettings.TargetUrl = "file://" + Path.Combine(Remote, "$dir$");
        Db.ApplicationSettings.DefaultDblockSize = "4mb";
        Db.ApplicationSettings.PasswordSalt = "salt";
        // The passphrase is stored encrypted with the salt set just above, and the backup's
        // passphrase setting holds that encrypted text as it is.
        var passphrase = Db.ApplicationSettings.Passphrase = new CloudBackupEncryption().Encrypt("old", "salt");
        var source = Directory.CreateDirectory(Path.Combine(Dir, "src-" + name)).FullName;
        // a.txt is 0,1,…,899, which is 10×2 + 90×3 + 800×4 = 3490 bytes, so with the 1kb block
        // size below it spans four blocks.
        File.WriteAllText(Path.Combine(source, "a.txt"), string.Concat(Enumerable.Range(0, 900).Select(i => i + ",")));
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "first");
        var backup = new global::Server.Database.Backup
        {
            Name = name, TargetURL = Target(name), Sources = new[] { source },
            Settings = new ISetting[] { Setting("dblock-size", "4mb"), Setting("blocksize", "1kb"), Setting("passphrase", passphrase) },
        };
        Db.AddOrUpdateBackupAndSchedule(backup, null);
        return (Db.GetBackup(backup.ID), source);
    }

    private static ISetting Setting(string name, string value) => new global::Server.Database.Setting { Name = name, Value = value };

    /// <summary>
    /// The tests expect a non-null result from a successful run and null from a failed backup.
    /// </summary>
    public static object Run(OperationType operation, IBackup backup, Dictionary<string, string> options = null) =>
        Runner.Run(Runner.CreateTask(operation, backup, options), true);

    public static Dictionary<string, string> Snapshot(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(folder, f), File.ReadAllText);

    /// <summary>The files of a version, restored into a new folder.</summary>
    public static Dictionary<string, string> Restored(IBackup backup, long version)
    {
        var target = Directory.CreateTempSubdirectory("restore").FullName;
        Assert.NotNull(Run(OperationType.Restore, backup, new() { ["restore-path"] = target, ["version"] = version.ToString() }));
        // The restore recreates the source folder by its own name inside the target, so the
        // snapshot is taken there to get paths comparable with Snapshot(source).
        return Snapshot(Path.Combine(target, Path.GetFileName(backup.Sources[0])));
    }

    private static void SecondVersion(string source)
    {
        // Waits over a second, so the second version's changes and backup time do not fall in the
        // same second as the first's.
        Thread.Sleep(1100);
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
        File.WriteAllText(Path.Combine(source, "c.txt"), "new");
    }

    [Fact]
    public void BlockSizeChangeRebuildsEveryVersionInTheOriginalFolder()
    {
        Start();
        var (backup, source) = FileBackup("files");
        Assert.NotNull(Run(OperationType.Backup, backup));
        var first = Snapshot(source);
        SecondVersion(source);
        Assert.NotNull(Run(OperationType.Backup, backup));
        var second = Snapshot(source);

        // The service only queues the rebuild, and the single queued job is run here as the work
        // thread would run it.
        new BlockSizeService().ChangeBlockSizeBackup(Db.GetBackup(backup.ID), "8mb");
        Runner.Run(Assert.Single(Queued), true);

        Assert.Empty(Db.ErrorLogs);
        // The rebuild leaves one backup, a copy under a new ID, with its marker metadata removed.
        var copy = Assert.Single(Db.Backups);
        Assert.NotEqual(backup.ID, copy.ID);
        Assert.False(copy.Metadata.ContainsKey("ChangingDblockSize"));
        Assert.Equal(("8mb", backup.TargetURL), (copy.Settings.Single(s => s.Name == "dblock-size").Value, copy.TargetURL));
        // The copy reuses the original remote folder, named by the MD5 hex hash of the backup
        // name, and no second folder appears.
        var folder = MD5HashHelper.GetHexHash("files");
        Assert.Equal(new[] { folder }, Directory.GetDirectories(Remote).Select(Path.GetFileName));
        // Version 0 is the newest, so the copy keeps both versions, in order.
        Assert.Equal(second, Restored(copy, 0));
        Assert.Equal(first, Restored(copy, 1));
        using var db = new LocalListDatabase(copy.DBPath);
        Assert.Equal(new[] { Dir + "/", source + "/", source + "/sub/" }, db.PathPrefixes.Select(p => p.Value).OrderBy(p => p));
    }

    [Fact]
    public void PasswordChangeReencryptsEveryVolumeAndTheDatabase()
    {
        Start();
        var (backup, source) = FileBackup("secret");
        var old = Db.ApplicationSettings.Passphrase;
        Assert.NotNull(Run(OperationType.Backup, backup));
        ((BackupService)Program.ServiceProvider.BackupService).ExportConfig(backup.ID);
        var remote = new Uri(backup.TargetURL).LocalPath;
        // A stray .aes file with plain text content sits among the volumes before the change.
        File.WriteAllText(Path.Combine(remote, "backup-i1.dindex.zip.aes"), "index");

        ((ChangePasswordService)Program.ServiceProvider.ChangePasswordService).ChangePassword("new");
        Runner.Run(Assert.Single(Queued), true);

        Assert.Empty(Db.ErrorLogs);
        var salted = Db.ApplicationSettings.Passphrase;
        static byte[] Decrypt(string file, string password)
        {
            var output = new MemoryStream();
            SharpAESCrypt.SharpAESCrypt.Decrypt(password, File.OpenRead(file), output);
            return output.ToArray();
        }
        var volumes = Directory.GetFiles(remote, "*.aes");
        // Exactly two .aes files remain, and each opens with the stored new passphrase and none
        // with the old one.
        Assert.Equal(2, volumes.Length);
        Assert.All(volumes, v => Decrypt(v, salted));
        Assert.All(volumes, v => Assert.ThrowsAny<CryptographicException>(() => Decrypt(v, old)));
        Decrypt(Path.Combine(remote, "config.json"), "new");
        Assert.ThrowsAny<CryptographicException>(() => Decrypt(Path.Combine(remote, "config.json"), "old"));

        var changed = Db.GetBackup(backup.ID);
        Assert.False(changed.Metadata.ContainsKey("ChangingPassword"));
        Assert.Equal(salted, changed.Settings.Single(s => s.Name == "passphrase").Value);
        using (var db = new LocalDatabase(changed.DBPath, "Test", true))
        {
            Assert.All(volumes, v => Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(v))), db.GetRemoteVolume(Path.GetFileName(v)).Hash));
            var options = db.GetDbOptions(null);
            // The database's passphrase check value is the hex of the stored passphrase hashed
            // 1200 times with the database's passphrase-salt.
            Assert.Equal(Utility.ByteArrayAsHexString(Utility.RepeatedHashWithSalt(salted, options["passphrase-salt"], 1200)), options["passphrase"]);
        }
        Assert.Equal(Snapshot(source), Restored(changed, 0));
        Assert.NotNull(Run(OperationType.Backup, changed));
    }

    [Fact]
    public void AbortionCleanupRemovesOnlyTheVolumesOfTheUnfinishedBackup()
    {
        Start();
        var (backup, source) = FileBackup("aborted");
        Assert.NotNull(Run(OperationType.Backup, backup));
        var remote = new Uri(backup.TargetURL).LocalPath;
        var finished = Directory.GetFiles(remote).Order().ToArray();

        SecondVersion(source);
        // A broken link in the source and a 1-byte volume size make the next backup fail after it
        // has already put extra files on the remote.
        File.CreateSymbolicLink(Path.Combine(source, "z-broken"), Path.Combine(Dir, "missing"));
        backup = Db.GetBackup(backup.ID);
        backup.Settings = backup.Settings.Where(s => s.Name != "dblock-size").Append(Setting("dblock-size", "1b")).ToArray();
        Db.AddOrUpdateBackup(backup);
        Assert.Null(Run(OperationType.Backup, Db.GetBackup(backup.ID)));
        Assert.True(Directory.GetFiles(remote).Length > finished.Length);

        ((TaskService)Program.ServiceProvider.TaskService).DeleteBackupIfNew(Db.GetBackup(backup.ID));
        var cleanup = Assert.Single(Queued);
        Assert.Equal(OperationType.Operation_RemoveUnfinishedFilesets, cleanup.Operation);
        Runner.Run(cleanup, true);
        // The cleanup logs exactly one error, and the remote still goes back to exactly the files
        // of the finished backup.
        Assert.Single(Db.ErrorLogs);
        Assert.Equal(finished, Directory.GetFiles(remote).Order().ToArray());
        File.Delete(Path.Combine(source, "z-broken"));
        Assert.NotNull(Run(OperationType.Backup, Db.GetBackup(backup.ID)));
    }

    [Fact]
    public void AutoRepairRebuildsABrokenDatabaseAndBacksUp()
    {
        Start();
        var (backup, source) = FileBackup("repair");
        Assert.NotNull(Run(OperationType.Backup, backup));
        File.WriteAllText(backup.DBPath, "not a database");
        SecondVersion(source);
        Assert.Null(Run(OperationType.Backup, backup));
        // The failure reason goes into the backup's metadata, and its ID goes into the
        // application's in-repair setting.
        Assert.Equal("DatabaseIsBrokenConsiderPurgeOrRepair", Db.GetBackup(backup.ID).Metadata["FailureReason"]);
        Assert.Equal(backup.ID, Db.ApplicationSettings.InRepairBackups);

        // Picks up the backup in repair and queues exactly one BackupRepair job.
        global::Prisafen.CloudBackup.Server.ProgramExtender.Run();
        var repair = Assert.Single(Queued);
        Assert.Equal(OperationType.BackupRepair, repair.Operation);
        var result = Assert.IsType<global::Core.AutoRepairResults>(Runner.Run(repair, true));
        Assert.True(result.Complete);
        Assert.Equal("", Db.ApplicationSettings.InRepairBackups);
        // The repair also backs up: version 0 matches the source as changed after the breakage,
        // and the list shows two filesets.
        Assert.Equal(Snapshot(source), Restored(backup, 0));
        Assert.Equal(2, ((global::Core.ListResults)Run(OperationType.List, backup)).Filesets.Count());
    }
}

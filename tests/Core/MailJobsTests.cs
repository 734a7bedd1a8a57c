/*
 * Runs mail backups and restores end to end against the test mail server, queued the way the
 * server queues them. MailBackup turns a file backup into a mail backup by clearing its sources
 * and appending the mail-client settings. BackUp asks BackupService to queue the job and runs the
 * one MailBackup task. Restore builds its task from the operation the application service picks.
 * Mailbox reads every folder of a user over IMAP into a sorted dictionary, so a source mailbox and
 * a restored mailbox can be compared with one equality check. One test wires the backup pipeline
 * stages by hand to observe change detection directly.
 */
using Backend.Tests.Mail;
using Common.Serialization;
using MailKit;
using MailKit.Net.Imap;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Server.Services;
using Server;
using Xunit;
using static Backend.Tests.Core.EngineJobsTests;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Core;

/// <summary>Mail backup and restore against the Dovecot of the mail tests, queued as the server queues them.</summary>
[Collection("Server")]
public class MailJobsTests
{
    /// <summary>
    /// The default password is "secret", which is also the password Mailbox logs in with. The
    /// backup is read back from Db so the caller gets the stored row.
    /// </summary>
    private static IBackup MailBackup(string user, string password = "secret")
    {
        var (backup, _) = FileBackup("mail-" + user);
        backup.Sources = Array.Empty<string>();
        // Concat keeps the file backup's own settings first, which means Settings[0] is still the
        // block size setting.
        backup.Settings = backup.Settings.Concat(MailServer.Options(user, password: password)
            .Select(x => (ISetting)new global::Server.Database.Setting { Name = x.Key, Value = x.Value })).ToArray();
        Db.AddOrUpdateBackup(backup);
        return Db.GetBackup(backup.ID);
    }

    /// <summary>
    /// Returns the result of running the queued task. The tests treat null as a failed backup.
    /// </summary>
    private static object BackUp(IBackup backup)
    {
        ((BackupService)Program.ServiceProvider.BackupService).RunBackup(backup);
        return Runner.Run(Assert.Single(Queued, t => t.Operation == OperationType.MailBackup), true);
    }

    private static global::Core.MailRestoreResults Restore(IBackup backup, string user, string version = "0", params string[] paths) => Restore(backup, user, version, false, paths);

    private static global::Core.MailRestoreResults Restore(IBackup backup, string user, string version, bool dryRun, params string[] paths)
    {
        var operation = ((ApplicationService)Program.ServiceProvider.ApplicationService).EvalRestoreOperation();
        // The user name picks the target mailbox, which may differ from the one backed up.
        // Versions count back from the newest: after two backups, "1" restores the state of the
        // first one.
        var options = new Dictionary<string, string> { ["mail-client-user-name"] = user, ["sid"] = "sid", ["tid"] = "tid", ["version"] = version, ["dry-run"] = dryRun.ToString() };
        // No paths becomes a null filter and restores everything. "/Work/Sub" restores only that
        // folder.
        return (global::Core.MailRestoreResults)Runner.Run(Runner.CreateTask(operation, backup, options, paths.Length == 0 ? null : paths), true);
    }

    /// <summary>Folder → (Message-Id, body) of every message in the user's mailbox.</summary>
    private static Dictionary<string, string[]> Mailbox(string user)
    {
        using var client = new ImapClient();
        // Connects to the local IMAP port without TLS. Authentication always uses "secret", so
        // this only works for users created with that password.
        client.Connect("127.0.0.1", int.Parse(MailServer.ImapPort), MailKit.Security.SecureSocketOptions.None);
        client.Authenticate(user, "secret");
        var result = new Dictionary<string, string[]>();
        foreach (var folder in client.GetFolders(client.PersonalNamespaces[0]))
        {
            folder.Open(FolderAccess.ReadOnly);
            // Each message becomes its Message-Id plus its text body, sorted so that server order
            // does not matter. Folders without messages are left out, so a mailbox with no
            // messages gives an empty dictionary.
            var messages = Enumerable.Range(0, folder.Count).Select(i => folder.GetMessage(i)).Select(m => m.MessageId + " " + m.TextBody).OrderBy(x => x).ToArray();
            if (messages.Length > 0) result[folder.FullName] = messages;
        }
        return result;
    }

    [Fact]
    public void MailboxIsBackedUpAndRestoredIntoTheSameFolders()
    {
        Start();
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")), ("Work/Sub", MailServer.Message("a")), ("Work/Sub", MailServer.Message("b")));
        var backup = MailBackup(user);
        var first = Assert.IsType<global::Core.MailBackupResults>(BackUp(backup));
        // The first backup counts all three seeded messages as added and none as changed.
        Assert.Equal((3L, 0L), (first.AddedMessages, first.ChangedMessages));

        var target = MailServer.NewUser();
        // A dry run reports two folders to restore but creates none, and the target mailbox stays
        // empty.
        var dryRun = Restore(backup, target, "0", true);
        Assert.Equal((2L, 0L), (dryRun.MailFoldersToRestore, dryRun.RestoredMailFolders));
        Assert.Empty(Mailbox(target));
        var restored = Restore(backup, target);
        // The real restore counts three messages to restore and restores all three, leaving the
        // target identical to the source.
        Assert.Equal((3L, 3L), (restored.MailMessagesToRestore, restored.RestoredMailMessages));
        Assert.Equal(Mailbox(user), Mailbox(target));

        // Once the local database is deleted, the restore has to rebuild what it needs from the
        // remote files, and it still restores all three messages.
        File.Delete(backup.DBPath);
        var withoutDatabase = MailServer.NewUser();
        Assert.Equal(3L, Restore(backup, withoutDatabase).RestoredMailMessages);
        Assert.Equal(Mailbox(user), Mailbox(withoutDatabase));
    }

    [Fact]
    public void UnchangedMailIsNotAddedAgainAndRestoresSkipWhatTheMailboxHolds()
    {
        Start();
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")), ("Work/Sub", MailServer.Message("a")));
        var backup = MailBackup(user);
        BackUp(backup);
        // The wait of more than a second keeps the second backup's time distinct from the first's.
        Thread.Sleep(1100);
        MailServer.Seed(user, ("INBOX", MailServer.Message("later")));
        var second = Assert.IsType<global::Core.MailBackupResults>(BackUp(Db.GetBackup(backup.ID)));
        // Only the newly seeded message is counted as added, which leaves the list with two
        // filesets.
        Assert.Equal((1L, 0L), (second.AddedMessages, second.ChangedMessages));
        Assert.Equal(2, ((global::Core.ListResults)Run(OperationType.List, backup)).Filesets.Count());

        var again = Restore(backup, user);
        // Restoring into the mailbox that was backed up considers three messages but restores none
        // and creates no folders, because everything is already there.
        Assert.Equal((3L, 0L, 0L), (again.MailMessagesToRestore, again.RestoredMailMessages, again.RestoredMailFolders));

        var oneFolder = MailServer.NewUser();
        Restore(backup, oneFolder, "0", "/Work/Sub");
        Assert.Equal(new[] { "Work/Sub" }, Mailbox(oneFolder).Keys);
    }

    [Fact]
    public void RepairOfAMailBackupWhoseDatabaseWasDeletedBacksUpTheMailbox()
    {
        Start();
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")), ("Work/Sub", MailServer.Message("a")));
        var backup = MailBackup(user);
        BackUp(backup);
        File.Delete(backup.DBPath);
        Thread.Sleep(1100);
        MailServer.Seed(user, ("INBOX", MailServer.Message("later")));
        // With the local database gone, the next backup fails and records this failure reason in
        // the backup's metadata.
        Assert.Null(BackUp(backup));
        Assert.Equal("MissingRemoteFilesInDatabaseReportedAsEmpty", Db.GetBackup(backup.ID).Metadata["FailureReason"]);

        // The queued BackupRepair completes and clears both repair lists to empty strings. A
        // restore afterwards matches the current mailbox, including the message added after the
        // database was deleted.
        global::Prisafen.CloudBackup.Server.ProgramExtender.Run();
        var repair = Assert.Single(Queued, t => t.Operation == OperationType.BackupRepair);
        Assert.True(Assert.IsType<global::Core.AutoRepairResults>(Runner.Run(repair, true)).Complete);
        Assert.Equal(("", ""), (Db.ApplicationSettings.InRepairBackups, Db.ApplicationSettings.IncompleteBackups));
        var target = MailServer.NewUser();
        Restore(backup, target);
        Assert.Equal(Mailbox(user), Mailbox(target));
    }

    [Fact]
    public void BlockSizeChangeKeepsTheFoldersAndMessagesOfEveryVersion()
    {
        Start();
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")), ("Work/Sub", MailServer.Message("a")));
        var backup = MailBackup(user);
        BackUp(backup);
        var first = Mailbox(user);
        Thread.Sleep(1100);
        MailServer.Seed(user, ("INBOX", MailServer.Message("later")));
        BackUp(backup);

        // Changing the block size queues a ChangedDblockSize task. After it runs, only one backup
        // row remains, and the test restores from that row.
        new BlockSizeService().ChangeBlockSizeBackup(Db.GetBackup(backup.ID), "8mb");
        Runner.Run(Assert.Single(Queued, t => t.Operation == OperationType.ChangedDblockSize), true);
        var copy = Assert.Single(Db.Backups);
        // Deleting the copy's database forces the restore to read from the copied remote files.
        // Version "1", the older of the two backups, must match the mailbox as it was before the
        // second seed.
        File.Delete(copy.DBPath);
        var target = MailServer.NewUser();
        Restore(copy, target, "1");
        Assert.Equal(first, Mailbox(target));
    }

    [Fact]
    public async Task ChangeDetectionPassesAMessageWithChangedHeadersAsChanged()
    {
        Start();
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")));
        var backup = MailBackup(user);
        BackUp(backup);

        // Fetches the stored message over the mail client plug-in so its raw bytes and headers can
        // be fed back into the pipeline.
        var options = new global::Core.Options(Runner.GetOptions(Runner.CreateTask(OperationType.MailBackup, backup)));
        using var client = Prisafen.CloudBackup.Common.DynamicLoader.MailClientLoader.GetModule(options.RawOptions);
        client.Connect();
        var inbox = new List<Prisafen.CloudBackup.Common.MailBackup.MailFolderInfo>();
        client.GetAllFolders().Traverse(inbox.Add);
        var message = client.GetMessages(inbox[0]).Single();
        var data = new MemoryStream();
        message.Message.WriteTo(data);

        using var db = new global::Core.Database.LocalDatabase(backup.DBPath, "Test", true);
        using var backend = new global::Core.BackendManager(backup.TargetURL, options, new global::Core.BackendWriter(), db);
        using var store = new global::Core.Operation.BlockStore(backend, db, options);
        var database = new global::Core.Operation.Backup.BackupDatabase(db);
        var results = new global::Core.MailBackupResults(default);
        // Channels are reset before the three stages start, so the stages read from and write to
        // fresh channels.
        global::Core.Operation.Backup.Channels.Reset();
        var stages = Task.WhenAll(
            Prisafen.CloudBackup.Core.Operation.Backup.MailChangeDetectionProcess.Run(database),
            Prisafen.CloudBackup.Core.Operation.Backup.MailBlockProcessor.Run(options, database, new global::Core.Operation.Backup.BackupStatsCollector(), results),
            global::Core.Operation.Backup.DataBlockProcessor.Run(store));
        // The headers are copied from the message that was already backed up, and then one value
        // is changed so the entry's headers no longer match what the first backup recorded, even
        // though the body bytes are the same.
        var headers = message.Message.Headers.ToDictionary(h => h.Field, h => h.Value);
        var writer = global::Core.Operation.Backup.Channels.SourceMails.ForWrite;
        // The folder entry goes in before the message entry, whose path is "/INBOX/" plus the
        // message's unique ID and ".msg".
        await writer.WriteAsync(new global::Core.Operation.Backup.MailEntry { IsDirectory = true, Path = "/INBOX" });
        headers["X-Label"] = "changed";
        await writer.WriteAsync(new global::Core.Operation.Backup.MailEntry { Path = "/INBOX/" + message.UniqueId + ".msg", Data = data.ToArray(), Headers = headers, LastWrite = DateTime.UtcNow });
        // Retiring the writer ends the input, which lets the stages finish so the await can
        // return.
        writer.Retire();
        await stages;
        // The message is counted as changed rather than added.
        Assert.Equal((0L, 1L), (results.AddedMessages, results.ChangedMessages));
    }

    [Fact]
    public void WrongMailPasswordFailsTheBackupWithTheImapError()
    {
        Start();
        // This user is given the wrong password, so the backup fails and the last error log
        // carries the IMAP server's authentication error text.
        var backup = MailBackup(MailServer.WrongPasswordUser, password: "wrong");
        Assert.Null(BackUp(backup));
        Assert.Contains("Authentication failed", Db.ErrorLogs.Last().Message);
    }
}

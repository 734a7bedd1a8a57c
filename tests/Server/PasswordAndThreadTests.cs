/*
 * Covers the password-change service, the background threads and the mail log helper. A password
 * change stores the passphrase encrypted with the stored salt. It then queues one ChangedPassword
 * task per backup, with is-last on the final task, and flags every backup ChangingPassword. New
 * changes are refused until every flag is cleared, and a retry requeues only the backups still
 * flagged. Each thread test drives one DoWork pass through Probe, with HttpTest scripting the
 * licence and top-up API.
 */
using Common.Serialization;
using Flurl.Http.Testing;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Server;
using Prisafen.CloudBackup.Server.Services;
using Prisafen.CloudBackup.Server.Threads;
using Server;
using Xunit;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Server;

[Collection("Server")]
public class PasswordAndThreadTests
{
    [Fact]
    public void PasswordChangeQueuesATaskABackupAndRefusesWhileInProgress()
    {
        Start();
        Db.ApplicationSettings.PasswordSalt = "salt";
        AddBackup("a");
        AddBackup("b");
        var service = (ChangePasswordService)Program.ServiceProvider.ChangePasswordService;
        // This first change goes through with a null token; the same null token is refused further
        // down.
        service.TryChangePassword(null, "first");

        var enc = new CloudBackupEncryption();
        Assert.Equal("first", enc.Decrypt(Db.ApplicationSettings.Passphrase, "salt"));
        Assert.Equal(new[] { "1", "2" }, Queued.Select(t => t.BackupID));
        // The last task carries the plain old and new passphrases, the salted forms (the new one
        // equal to the stored Passphrase) and is-last.
        var options = Queued[1].ExtraOptions;
        Assert.Equal((null, "first", Db.ApplicationSettings.Passphrase, "old-salted", "True"),
            (options["old-passphrase"], options["new-passphrase"], options["new-salted-passphrase"], options["old-salted-passphrase"], options["is-last"]));
        Assert.False(Queued[0].ExtraOptions.ContainsKey("is-last"));
        Assert.All(Db.Backups, b => Assert.Equal("True", b.Metadata["ChangingPassword"]));
        Assert.True(service.IsChangePasswordProcessOnGoing());
        Assert.Equal("True", Program.ServiceProvider.ServerSettingsService is ServerSettingsService s ? s.GetSettings()["cloud-backup-changing-passwords"] : null);

        // While any flag remains, ChangePassword throws. TryChangePassword with a null or
        // "refused" token fails on the token first.
        Assert.Equal("Change password process is in progress.", Assert.Throws<InvalidOperationException>(() => service.ChangePassword("second")).Message);
        Assert.Equal("Invalid token", Assert.Throws<Exception>(() => service.TryChangePassword(null, "second")).Message);
        Assert.Equal("Invalid token", Assert.Throws<Exception>(() => service.TryChangePassword("refused", "second")).Message);

        // Clearing the flag on backup 2 leaves only backup 1 flagged, so the retry queues just
        // that one and marks it last.
        var backup = Db.GetBackup("2");
        backup.Metadata.Remove("ChangingPassword");
        Db.SetMetadata(backup.Metadata, 2);
        service.RetryChangePassword();
        var retried = Queued.Last();
        Assert.Equal(("1", "first", "True"), (retried.BackupID, retried.ExtraOptions["new-passphrase"], retried.ExtraOptions["is-last"]));

        foreach (var b in Db.Backups)
        {
            b.Metadata.Remove("ChangingPassword");
            Db.SetMetadata(b.Metadata, long.Parse(b.ID));
        }
        // Once no backup is flagged, a retry reports the process complete. A new change with token
        // "valid" then passes under an empty HttpTest and records "first" as both old-passphrase
        // and PreviousPassphrase.
        Assert.Equal("Change password process already completed.", Assert.Throws<InvalidOperationException>(() => service.RetryChangePassword()).Message);
        using (new HttpTest())
            service.TryChangePassword("valid", "second");
        Assert.Equal("first", Queued.Last().ExtraOptions["old-passphrase"]);
        Assert.Equal("first", ProgramExtender.ExtraServerSettings.PreviousPassphrase);
    }

    [Fact]
    public async Task PasswordChangeWhileABackupOfTheListRunsIsLeftToTheRetry()
    {
        Start();
        Db.ApplicationSettings.PasswordSalt = "salt";
        // Port 0 lets the system pick a free port. The listener accepts the connection but never
        // writes to it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var backup = AddBackup("a");
        // Backup 1's mail settings are replaced with the MailServer options, and its port is
        // pointed at the listener.
        backup.Settings = backup.Settings.Where(s => s.Name != "mail-client-protocol").Concat(Backend.Tests.Mail.MailServer.Options("x").Select(x => (ISetting)new global::Server.Database.Setting { Name = x.Key, Value = x.Value })).ToArray();
        backup.Settings.Single(s => s.Name == "mail-client-port").Value = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        Db.AddOrUpdateBackup(backup);
        AddBackup("b");
        using var stop = new CancellationTokenSource();
        // The work thread must be running for RunBackup to start the backup that then blocks.
        Program.WorkThread.Start(stop.Token);
        ((BackupService)Program.ServiceProvider.BackupService).RunBackup(Db.GetBackup("1"));
        // The mail server that never greets holds the backup in the work thread.
        using (var connection = await listener.AcceptTcpClientAsync())
        {
            var service = (ChangePasswordService)Program.ServiceProvider.ChangePasswordService;
            using (var api = new HttpTest())
            {
                // The change is refused before any API call, yet the state checked below shows the
                // new passphrase was stored and every backup flagged, with nothing queued.
                Assert.StartsWith("A backup is running", Assert.Throws<Exception>(() => service.ChangePassword("first")).Message);
                api.ShouldNotHaveMadeACall();
            }
            Assert.Empty(Queued);
            Assert.True(service.IsChangePasswordProcessOnGoing());
            Assert.All(Db.Backups, b => Assert.Equal("True", b.Metadata["ChangingPassword"]));
            Assert.Equal("first", new CloudBackupEncryption().Decrypt(Db.ApplicationSettings.Passphrase, "salt"));
        }
        // Disposing the connection lets the backup end; polling every 50 ms waits until the work
        // thread holds no task before the retry.
        while (Program.WorkThread.CurrentTask != null)
            await Task.Delay(50);
        stop.Cancel();
        ((ChangePasswordService)Program.ServiceProvider.ChangePasswordService).RetryChangePassword();
        Assert.Equal(new[] { (OperationType.ChangedPassword, "1"), (OperationType.ChangedPassword, "2") }, Queued.Select(t => (t.Operation, t.BackupID)));
        listener.Stop();
    }

    /// <summary>
    /// Reflection sets the private StoppingToken of AbstractBackgroundThread to a token that
    /// cancels after waitMilliseconds, then invokes the non-public DoWork. The pass counts as
    /// finished when the task ends in OperationCanceledException, and ThrowsAnyAsync also accepts
    /// derived types such as TaskCanceledException.
    /// </summary>
    private class Probe<T> where T : AbstractBackgroundThread, new()
    {
        public readonly T Thread = new();

        /// <summary>One pass of the thread; it ends in the wait for the next pass, cancelled after the given time.</summary>
        public async Task Pass(int waitMilliseconds = 0)
        {
            using var stop = new CancellationTokenSource(waitMilliseconds);
            typeof(AbstractBackgroundThread).GetField("StoppingToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(Thread, stop.Token);
            var work = (Task)typeof(T).GetMethod("DoWork", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(Thread, null)!;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => work);
        }
    }

    /// <summary>The licence API answers Info with an expiry; every other call gets an empty answer.</summary>
    private static HttpTest Expiry(int days, bool trial = false)
    {
        var api = new HttpTest();
        // valid_to is set relative to now, so a negative day count gives an already expired
        // service and a positive one a service about to expire.
        api.ForCallsTo("*").With(c => c.RequestBody.Contains("\"Info\"")).RespondWithJson(new { response = new { valid_to = DateTime.Now.AddDays(days), flags = new { trial, test = false } } });
        return api;
    }

    [Fact]
    public async Task ExpiryThreadsFeedTheLiveControlAndRegisterOneNotification()
    {
        Start();
        Db.ApplicationSettings.ServiceId = "svc";
        ProgramExtender.ExtraServerSettings.IsPpuService = false;
        // Two days past expiry, the thread sets ServiceExpired, adds one error notification and
        // sets the renewal link.
        using (Expiry(-2))
            await new Probe<ServiceExpiredThread>().Pass();
        Assert.True(Program.LiveControl.ServiceExpired);
        Assert.Equal(("service:alreadyexpired", NotificationType.Error), (Assert.Single(Db.Notifications).Action, Db.Notifications.Single().Type));
        Assert.Equal("https://panel.example/pk-twoje-backupy.html", Db.ApplicationSettings.ServiceRenewalLink);

        // While the service is expired, Runner.Run returns null for a mail backup and logs why.
        Assert.Null(Runner.Run(Runner.CreateTask(OperationType.MailBackup, AddBackup("blocked")), true));
        Assert.Contains("The service has expired", Db.ErrorLogs.Last().Message);

        // Three days ahead, the other thread clears the flag, adds a second notification and
        // stamps LastExpireCheck.
        using (Expiry(3))
            await new Probe<ServiceExpireThread>().Pass();
        Assert.False(Program.LiveControl.ServiceExpired);
        Assert.Equal(new[] { "service:alreadyexpired", "service:expired" }, Db.Notifications.Select(n => n.Action));
        Assert.True(ProgramExtender.ExtraServerSettings.LastExpireCheck > DateTime.UtcNow.AddMinutes(-1));

        using (Expiry(3, trial: true))
        {
            await new Probe<TrialActiveThread>().Pass();
            // The second pass runs with the last check moved two days back. The single
            // trial:active notification shows a repeat is not registered twice.
            ProgramExtender.ExtraServerSettings.LastTrialActiveCheck = DateTime.UtcNow.AddDays(-2);
            await new Probe<TrialActiveThread>().Pass();
        }
        Assert.Single(Db.Notifications, n => n.Action == "trial:active");
    }

    [Fact]
    public async Task PpuThreadRegistersTheTopUpAndResumesWhenTheLinkIsGone()
    {
        Start();
        Db.ApplicationSettings.ServiceId = "svc";
        using (var api = new HttpTest())
        {
            // The first call fails with 500, then a token and a top-up link follow. The pass still
            // ends with the link stored and one ppu:topup notification.
            api.RespondWith("", 500).RespondWithJson(new { response = new { token = "t" } }).RespondWithJson(new { result = new { ppuLink = "https://topup" } });
            await new Probe<CheckPpuStatusThread>().Pass();
        }
        Assert.Equal(("ppu:topup", "https://topup"), (Assert.Single(Db.Notifications).Action, Db.ApplicationSettings.PpuLink));
        Program.LiveControl.Pause();
        ProgramExtender.ExtraServerSettings.LastPpuCheck = DateTime.UtcNow.AddDays(-1);
        // This pass runs with no scripted answers after a paused live control and a check time a
        // day old. It clears the link and resumes the live control.
        await new Probe<CheckPpuStatusThread>().Pass();
        Assert.Null(Db.ApplicationSettings.PpuLink);
        Assert.Equal(global::Server.LiveControls.LiveControlState.Running, Program.LiveControl.State);
    }

    [Fact]
    public async Task IncompleteBackupsRestartAndTheInternetCheckAsksTheSystem()
    {
        Start();
        AddBackup("restart", new() { ["RunIfRestart"] = "true" });
        AddBackup("stay", new() { ["RunIfRestart"] = "false" });
        // Both backups are listed as incomplete, but only backup 1, whose RunIfRestart is true, is
        // queued as a Backup.
        Db.ApplicationSettings.IncompleteBackups = "1,2";
        await new Probe<IncompleteBackupsCheckThread>().Pass();
        Assert.Equal((OperationType.Backup, "1"), (Assert.Single(Queued).Operation, Queued[0].BackupID));
        await new Probe<IncompleteBackupsCheckThread>().Pass();

        // The flag is set opposite to the system's answer, so the pass must change it to match. It
        // is restored to true afterwards because the value is static and shared.
        global::Common.Utility.Utility.InternetConnection = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        await new Probe<InternetCheckThread>().Pass();
        Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(), global::Common.Utility.Utility.HasInternetConnection());
        global::Common.Utility.Utility.InternetConnection = true;
    }

    [Fact]
    public async Task MailLogsThreadOpensTodaysFileAndHelperCutsAndZipsLogs()
    {
        var dir = Start();
        var log = Path.Combine(dir, "old-mail-backup.log");
        File.WriteAllLines(log, Enumerable.Range(1, 10_005).Select(i => "line " + i));
        File.SetCreationTimeUtc(log, DateTime.UtcNow.AddDays(-40));
        File.WriteAllText(Path.Combine(dir, "standard-mail-backup.log"), "kept\n");
        MailLogHelper.CutFileLines(log);
        var lines = File.ReadAllLines(log);
        Assert.Equal((10_000, "line 6", "line 10005"), (lines.Length, lines[0], lines[^1]));

        // The zip holds every .log file in the directory.
        using (var zip = SharpCompress.Archives.Zip.ZipArchive.Open(new MemoryStream(MailLogHelper.CreateImapLogsZipFile())))
            Assert.Equal(new[] { "old-mail-backup.log", "standard-mail-backup.log" }, zip.Entries.Select(e => e.Key).OrderBy(k => k));

        // A 1 s interval with a 2.5 s wait lets the thread open today's log file before the pass
        // is cancelled, so the write below lands in the file named by CreateLogFileName.
        ProgramExtender.ExtraServerSettings.MailLogsCheckInterval = "1s";
        await new Probe<MailLogsThread>().Pass(2500);
        global::Common.Logging.MailLog.WriteInformationMessage("tag", "id", "mail message");
        Assert.Contains("mail message", File.ReadAllText(Path.Combine(dir, MailLogHelper.CreateLogFileName())));
        // DeleteOldFiles(30) keeps standard-mail-backup.log.
        MailLogHelper.DeleteOldFiles(30);
        Assert.True(File.Exists(Path.Combine(dir, "standard-mail-backup.log")));
    }

    [Fact]
    public void RenewalLinkFollowsTrialAndPaidStatus()
    {
        Start();
        Db.ApplicationSettings.ServiceId = "svc";
        // For a trial, IsTrial is set, the fixed panel link is stored, and its expiry date is
        // already past.
        LinkGenerationService.GenerateServiceRenewalLink(new ExpireInfo { TrialService = true });
        Assert.True(ProgramExtender.ExtraServerSettings.IsTrial);
        Assert.Equal("https://panel.example/pk-twoje-backupy.html", Db.ApplicationSettings.ServiceRenewalLink);
        Assert.True(Db.ApplicationSettings.ServiceRenewalLinkExpireDate < DateTime.Now);

        using var api = new HttpTest();
        // For a paid service, the link comes from paymentLink after one failed call and a token,
        // and IsTrial is cleared.
        api.RespondWith("", 500).RespondWithJson(new { response = new { token = "t" } }).RespondWithJson(new { result = new { paymentLink = "https://pay" } });
        LinkGenerationService.GenerateServiceRenewalLink(new ExpireInfo { ExpireSoon = true });
        Assert.False(ProgramExtender.ExtraServerSettings.IsTrial);
        Assert.Equal("https://pay", Db.ApplicationSettings.ServiceRenewalLink);

        api.RespondWith("", 500);
        // When the service info failed and the API answers 500, the stored link is emptied.
        LinkGenerationService.GenerateServiceRenewalLink(new ExpireInfo { Failed = true });
        Assert.Equal("", Db.ApplicationSettings.ServiceRenewalLink);
    }
}

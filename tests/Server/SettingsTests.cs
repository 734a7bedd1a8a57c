/*
 * Exercises the server's settings, activation, trial, application, notification, update and
 * statistics services against a freshly started server plug-in from TestServer. Each test calls
 * Start first, so it gets a new data folder and database, and then reads results through
 * Program.ServiceProvider and Db. Tests that need licence API answers wrap their calls in Flurl's
 * HttpTest, which records outgoing requests and replays queued canned responses in order. Without
 * an HttpTest, the assertions check what each service returns when the API gives no usable answer.
 */
using Common.Server;
using Flurl.Http.Testing;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Encryption;
using Prisafen.CloudBackup.Server;
using Prisafen.CloudBackup.Server.Services;
using Server;
using Xunit;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Server;

/// <summary>
/// Joins the collection that ServerCollection defines with parallelization off, because Start
/// replaces static Program state that every test reads.
/// </summary>
[Collection("Server")]
public class SettingsTests
{
    /// <summary>
    /// Evaluated on each access, so after Start it resolves to the new service; the cast gives
    /// access to the concrete members used below.
    /// </summary>
    private static ServerSettingsService Settings => (ServerSettingsService)Program.ServiceProvider.ServerSettingsService;

    [Fact]
    public void SettingsAndActivationAreRefusedByTheLicenceApi()
    {
        Start();
        var settings = Settings.GetSettings();
        // On a fresh data folder the three flags read as the string "False" and no running task id
        // is stored, so that entry is null.
        Assert.Equal(("False", "False", "False", null), (settings["cloud-backup-has-service-id"], settings["cloud-backup-has-passphrase"], settings["cloud-backup-service-expired"], settings["cloud-backup-running-task-id"]));
        Assert.Equal("28800000", settings["cloud-backup-expire-check-interval"]);
        Assert.Equal("False", settings["cloud-backup-service-inactive"]);

        // The licence API does not accept this code, so Activate reports the failure as a plain
        // Exception with a fixed message prefix.
        var error = Assert.Throws<Exception>(() => Settings.Activate("code", "svc"));
        Assert.StartsWith("Service activation failed. ", error.Message);
        // Startup already created the salt as a GUID string, so SaveSaltIfNotExists must leave it
        // unchanged.
        var salt = Db.ApplicationSettings.PasswordSalt;
        Assert.True(Guid.TryParse(salt, out _));
        Settings.SaveSaltIfNotExists();
        Assert.Equal(salt, Db.ApplicationSettings.PasswordSalt);
        // A failed activation stores no target URL and leaves ActivationVerified false.
        Assert.Null(Db.ApplicationSettings.TargetUrl);
        Assert.False(ProgramExtender.ExtraServerSettings.ActivationVerified);
    }

    [Fact]
    public void SettingsRules()
    {
        Start();
        var remote = Path.Combine(Dir, "remote");
        Directory.CreateDirectory(Path.Combine(remote, "empty"));
        // FindConfig expands the $dir$ placeholder and is false while the "empty" folder holds no
        // config.json, then true once one is written.
        Assert.False(Settings.FindConfig("file://" + remote + "/$dir$?auth-password=x"));
        File.WriteAllText(Path.Combine(remote, "empty", "config.json"), "{}");
        Assert.True(Settings.FindConfig("file://" + remote + "/$dir$"));

        // false stores the "50mb" default block size; true clears it back to null.
        Settings.SaveBlockSize(false);
        Assert.Equal("50mb", Db.ApplicationSettings.DefaultDblockSize);
        Settings.SaveBlockSize(true);
        Assert.Null(Db.ApplicationSettings.DefaultDblockSize);

        // GetServiceId keeps the text before the first dot: "abc.def.pl" gives "abc", a dotless
        // name comes back whole, and whitespace gives "".
        Assert.Equal(("abc", "abc", ""), (Settings.GetServiceId("abc.def.pl"), Settings.GetServiceId("abc"), Settings.GetServiceId(" ")));
        Assert.Equal(("cloud-backup-passphrase", "cloud-backup-service-id", "cloud-backup-target-url", "cloud-backup-activation-code"),
            (Settings.GetExtraSettingName(ExtraSettingType.Passphrase), Settings.GetExtraSettingName(ExtraSettingType.ServiceId),
             Settings.GetExtraSettingName(ExtraSettingType.URL), Settings.GetExtraSettingName(ExtraSettingType.ActivationCode)));

        // Of these keys only expire-check-interval survives RemoveUnnecessarySettings; the token
        // and the activation code are dropped.
        var incoming = new Dictionary<string, string> { ["token"] = "t", ["cloud-backup-activation-code"] = "c", ["expire-check-interval"] = "2h" };
        Settings.RemoveUnnecessarySettings(incoming);
        Assert.Equal(new[] { "expire-check-interval" }, incoming.Keys);
        // The first dictionary goes to the extra settings and the second to Db.Settings. In the
        // second call, a null value deletes "--a", and the empty first dictionary leaves
        // ExpireCheckInterval at "2h".
        Settings.UpdateSettings(incoming, new Dictionary<string, string> { ["--a"] = "1", ["--b"] = "2" });
        Settings.UpdateSettings(new(), new Dictionary<string, string> { ["--a"] = null });
        Assert.Equal("2h", ProgramExtender.ExtraServerSettings.ExpireCheckInterval);
        Assert.Equal(new[] { "--b" }, Db.Settings.Select(s => s.Name));
        Assert.Equal("2", Settings.GetSettings()["--b"]);
    }

    [Fact]
    public void ExtraSettingsSeedKnownKeysAndFallBackOnBadIntervals()
    {
        // The callback runs after Program.Load but before the services start, so the seeded
        // ppu-check-interval is already stored when the extra settings load.
        Start(() => Db.ApplicationSettings.UpdateSettings(new() { ["ppu-check-interval"] = "10m", ["unrelated"] = "x" }, false));
        var extra = ProgramExtender.ExtraServerSettings;
        // Known keys are seeded into storage even when never set, and last-expire-check starts as
        // null.
        var stored = Db.GetSettings(-2).ToDictionary(s => s.Name, s => s.Value);
        Assert.True(stored.ContainsKey("mail-logs-check-interval"));
        Assert.Null(stored["last-expire-check"]);
        Assert.Equal("10m", extra.PpuCheckInterval);
        Assert.Equal(("8h", "24h", "24h", "24h"), (extra.ExpireCheckInterval, extra.ExpiredCheckInterval, extra.TrialActiveInterval, extra.MailLogsCheckInterval));
        Assert.True(extra.IsPpuService);
        Assert.False(extra.IsTrial);

        var last = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // NextExpireCheck is LastExpireCheck plus ExpireCheckInterval: with the default "8h" it is
        // eight hours after last.
        extra.LastExpireCheck = last;
        Assert.Equal(last.AddHours(8), extra.NextExpireCheck);
        // An unparseable interval falls back to five minutes after the last check.
        extra.ExpireCheckInterval = "bogus";
        Assert.Equal(last.AddMinutes(5), extra.NextExpireCheck);

        // Known keys are stored exactly as given, and unknown keys are neither applied nor stored.
        extra.UpdateSettings(new() { ["is-ppu-service"] = "false", ["unknown"] = "x" }, false);
        Assert.False(extra.IsPpuService);
        Assert.Equal("false", Db.GetSettings(-2).Single(s => s.Name == "is-ppu-service").Value);
        Assert.DoesNotContain(Db.GetSettings(-2), s => s.Name == "unknown");
        Assert.Throws<ArgumentNullException>(() => extra.UpdateSettings(null, false));
        // With true, known keys that are not given return to their defaults: PpuCheckInterval goes
        // back to "5m" and IsPpuService to true.
        extra.UpdateSettings(new() { ["mail-logs-check-interval"] = "1h" }, true);
        Assert.Equal(("1h", "5m", true), (extra.MailLogsCheckInterval, extra.PpuCheckInterval, extra.IsPpuService));

        var sanitized = new Dictionary<string, string> { ["cloud-backup-passphrase"] = "p", ["cloud-backup-target-url"] = "u", ["cloud-backup-prev-passphrase"] = "o", ["password-salt"] = "s", ["kept"] = "k" };
        // SanitizeSettings strips the passphrase, target URL, previous passphrase and salt, and
        // keeps every other key.
        extra.SanitizeSettings(sanitized);
        Assert.Equal(new[] { "kept" }, sanitized.Keys);
    }

    [Fact]
    public void TrialActivationIsRefusedWithoutATrialToken()
    {
        Start();
        var trial = new TrialService();
        // With no trial token, trial info cannot be generated, and ServiceId stays null.
        Assert.Equal("Unable to generate trial info.", Assert.Throws<ServiceException>(() => trial.ActivateTrial()).Message);
        Assert.Null(Db.ApplicationSettings.ServiceId);
        Db.ApplicationSettings.ServiceId = "svc";
        // Once a ServiceId exists, activation is refused with a different message.
        Assert.Equal("Service already activated", Assert.Throws<ServiceException>(() => trial.ActivateTrial()).Message);
    }

    [Fact]
    public void ApplicationInfoServesTheMailEdition()
    {
        Start();
        var app = (ApplicationService)Program.ServiceProvider.ApplicationService;
        // These asserted values belong to the mail edition.
        Assert.Equal(("4mb", Path.Combine("prisafen.pl", "Mail Backup")), (app.DefaultVolumeSize, app.ApplicationFolder));
        Assert.Equal(global::Common.Serialization.OperationType.MailRestore, app.EvalRestoreOperation());
        Assert.True(app.IsMailBackup() && app.ShouldEncryptBackupSettings() && app.ShouldValidateMailSettings() && !app.ShouldValidateSourceList());
        // Without API answers the quota is zero, the delete-copy token is rejected and no session
        // counts as logged in.
        app.Quota("svc", "sid", out var total, out var used);
        Assert.Equal((0m, 0m), (total, used));
        Assert.False(app.ValidateDeleteCopyToken("svc", "sid", "token"));
        Assert.False(app.IsLoggedIn("svc", "sid"));
        Assert.False(app.IsPpuTopUpNeeded());

        using var api = new HttpTest();
        // The two responses are used in order, first the token and then the top-up link. That
        // makes IsPpuTopUpNeeded true and stores the link.
        api.RespondWithJson(new { response = new { token = "t" } }).RespondWithJson(new { result = new { ppuLink = "https://topup" } });
        Assert.True(app.IsPpuTopUpNeeded());
        Assert.Equal("https://topup", Db.ApplicationSettings.PpuLink);
        // For a non-PPU service the check returns false while the queue still has no further
        // responses.
        ProgramExtender.ExtraServerSettings.IsPpuService = false;
        Assert.False(app.IsPpuTopUpNeeded());
    }

    [Fact]
    public void NotificationActionsAreParsedIgnoringCase()
    {
        Start();
        var notifications = (NotificationService)Program.ServiceProvider.NotificationService;
        using var api = new HttpTest();
        // Action names are matched ignoring case, and the request body carries the canonical name:
        // "changepassword" becomes "ChangePassword" and "RESTORE" becomes "restore".
        notifications.NotifySuccess("svc", "sid", "changepassword", "n", DateTime.Now, DateTime.Now);
        notifications.Notify("svc", "sid", "RESTORE", "n", DateTime.Now, DateTime.Now, true, null);
        Assert.Equal(new[] { "ChangePassword", "restore" }, api.CallLog.Select(c => Newtonsoft.Json.Linq.JObject.Parse(c.RequestBody)["params"]!["action"]!.ToString()));
        // A name that matches no action throws ArgumentException.
        Assert.Throws<ArgumentException>(() => notifications.Notify("svc", "sid", "nonsense", "n", DateTime.Now, DateTime.Now, false, null));
    }

    [Fact]
    public void UpdatesAreMandatoryOnlyForANewerVersionOfTheSameType()
    {
        Start();
        // With no API answer there is no update and no app version.
        Assert.False(((UpdateService)Program.ServiceProvider.UpdateService).CheckForUpdate());
        Assert.Null(UpdateHelper.GetAppVersion());
        Assert.False(UpdateHelper.IsCurrentNewer());
        // Only a newer Latest whose type matches the requested type counts as available; "0.0.1"
        // is not newer, and a call without a version gives false.
        Assert.True(UpdateHelper.CheckIfNewVersionIsAvailable(UpdateType.Mandatory, new AppVersion { Latest = "999.0.0.0", UpdateType = UpdateType.Mandatory }));
        Assert.False(UpdateHelper.CheckIfNewVersionIsAvailable(UpdateType.Mandatory, new AppVersion { Latest = "999.0.0.0", UpdateType = UpdateType.Optional }));
        Assert.False(UpdateHelper.CheckIfNewVersionIsAvailable(UpdateType.Mandatory, new AppVersion { Latest = "0.0.1", UpdateType = UpdateType.Mandatory }));
        Assert.False(UpdateHelper.CheckIfNewVersionIsAvailable(UpdateType.Mandatory));
    }

    [Fact]
    public void StatisticsAreEmptyWhereTheLicenceApiWouldAnswer()
    {
        Start();
        var stats = new StatisticsService();
        // With no API answer every statistic comes back empty.
        Assert.Empty(stats.GetHistoryStats());
        Assert.Empty(stats.GetImapHistoryStats());
        Assert.Empty(stats.GetChartStats().Quota.Daily);
        var info = stats.GetStatsInfo();
        Assert.False(info.HasServiceId || info.HasPassphrase);

        Db.ApplicationSettings.ServiceId = "svc";
        Db.ApplicationSettings.Passphrase = "p";
        info = stats.GetStatsInfo();
        // With an id and passphrase stored but no API answer, usage is zero and the expiration
        // date is the default value.
        Assert.Equal((true, true, "svc", 0m, "0001-01-01"), (info.HasServiceId, info.HasPassphrase, info.ServiceId, info.TotalUsage, info.ExpirationDate));

        using var api = new HttpTest();
        // The daily entries arrive out of order (day 3, then day 1), and GetChartStats returns
        // them ordered as 1, 3.
        api.RespondWithJson(new { response = new { quota = new { daily = new[] { new { day = 3, month = 2, year = 2026, value = 1 }, new { day = 1, month = 2, year = 2026, value = 2 } } } } });
        Assert.Equal(new[] { 1, 3 }, stats.GetChartStats().Quota.Daily.Select(d => d.Day!.Value));
    }
}

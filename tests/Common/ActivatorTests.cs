/*
 * Checks how the activation client turns its backend's answers into results. The first test opens
 * no Flurl HttpTest, so its calls go out over the network, and each method is expected to end on
 * its failure value: false, null, empty, or a result flagged Failed. The other tests open an
 * HttpTest. It answers each call with the next queued response, in order, and records the
 * requests, so a test can feed crafted replies and check what was sent. xUnit builds a fresh
 * instance, and so a fresh client, for every test.
 */
using System.Net;
using System.Text;
using Common.Server;
using Flurl.Http.Testing;
using Prisafen.CloudBackup.Common;
using Prisafen.CloudBackup.Common.Activation;
using Xunit;

namespace Backend.Tests.Common;

public class ActivatorTests
{
    private readonly IActivator _api = new CloudBackupActivator();

    [Fact]
    public void UnreachableApiTakesEveryFailurePath()
    {
        var activation = _api.Activate("code", "tid", "sid", "salt");
        Assert.False(activation.Valid);
        Assert.False(string.IsNullOrEmpty(activation.Message));
        Assert.Null(_api.Login("tid", "sid"));
        Assert.False(_api.IsLoggedIn("tid", "sid"));
        var info = _api.Info("tid", "sid");
        Assert.True(info.Failed);
        Assert.False(info.ServiceOutdated);
        // Even a failed Info gives a Quota object, not null, so callers can read it without a
        // check.
        Assert.NotNull(info.Quota);
        var expire = _api.ExpireInfo("tid", "sid");
        Assert.True(expire.Failed);
        Assert.False(expire.Expired);
        Assert.Empty(_api.History("tid", "sid"));
        Assert.Empty(_api.ImapErrorsHistory("tid", "sid"));
        // On failure, Stats still gives a Quota, and its Daily list is empty rather than null.
        Assert.Empty(_api.Stats("tid", "sid").Quota.Daily);
        Assert.False(_api.ValidateToken("tid", "sid", "t", TokenContext.DeleteCopy));
        Assert.Null(_api.Config("tid", "sid"));
        Assert.Null(_api.GenerateTrialToken("sid"));
        Assert.Null(_api.GeneratePaymentToken("tid", "sid"));
        // Notify returns nothing, so this call passes as long as it does not throw.
        _api.Notify("tid", "sid", NotifyAction.restore, "n", DateTime.Now, DateTime.Now, true, new NotificationContextData());
        Assert.True(_api.ExpireInfo("", "sid").Failed);
    }

    /// <summary>
    /// Backend replies carry their payload under a response field, and this wraps a test payload
    /// the same way.
    /// </summary>
    private static object Reply(object response) => new { response };

    [Fact]
    public void ExpireInfoBranches()
    {
        using var http = new HttpTest();
        // Each ExpireInfo call here takes two queued replies: the first with valid_to and flags,
        // the second answering the time request. A 500 in that second slot still lets a valid_to
        // one day in the past end as Expired.
        http.RespondWithJson(Reply(new { valid_to = DateTime.Now.AddDays(-1), flags = new { trial = true, test = false } }))
            .RespondWith("", 500);
        var expired = _api.ExpireInfo("tid", "sid");
        Assert.True(expired.Expired);
        Assert.False(expired.ExpireSoon);
        Assert.True(expired.TrialService);

        // A valid_to 5.5 days ahead counts as expiring soon, while 30 days ahead (below) does not,
        // so the soon window lies between the two.
        http.RespondWithJson(Reply(new { valid_to = DateTime.Now.AddDays(5.5), flags = new { trial = false, test = true } }))
            .RespondWithJson(Reply(new { time = DateTime.Now }));
        var soon = _api.ExpireInfo("tid", "sid");
        Assert.False(soon.Expired);
        Assert.True(soon.ExpireSoon);
        Assert.True(soon.TestService);

        http.RespondWithJson(Reply(new { valid_to = DateTime.Now.AddDays(30), flags = new { } })).RespondWith("", 500);
        Assert.False(_api.ExpireInfo("tid", "sid").ExpireSoon);

        // A 502 with an HTML body makes Info fail without being read as an outdated service.
        http.RespondWith("<html>Bad gateway</html>", 502);
        var gateway = _api.Info("tid", "sid");
        Assert.True(gateway.Failed);
        Assert.False(gateway.ServiceOutdated);

        var now = new DateTime(2026, 1, 10);
        // A 400 whose error is ServiceOutdated gives Failed and Expired, and ValidTo is taken as
        // one day before the time in the second reply: a time T yields ValidTo T minus one day.
        http.RespondWithJson(new { error = "ServiceOutdated" }, 400).RespondWithJson(Reply(new { time = now }));
        var outdated = _api.ExpireInfo("tid", "sid");
        Assert.True(outdated.Failed);
        Assert.True(outdated.Expired);
        Assert.Equal(now.AddDays(-1), outdated.ValidTo);
    }

    [Fact]
    public void LoginErrorCountsAsLoggedInOnlyWith202()
    {
        using var http = new HttpTest();
        // The two replies have the same body and differ only in status: an error field with 202
        // still counts as logged in, while the same field with 200 does not.
        http.RespondWithJson(new { error = "Pending", response = new { } }, 202);
        Assert.True(_api.IsLoggedIn("tid", "sid"));
        http.RespondWithJson(new { error = "Pending", response = new { } }, 200);
        Assert.False(_api.IsLoggedIn("tid", "sid"));
        // A 401 makes Login throw its own unauthorized exception, whereas a network failure in the
        // first test gives null.
        http.RespondWith("", 401);
        Assert.Throws<CloudBackupUnauthorizedException>(() => _api.Login("tid", "sid"));
    }

    /// <summary>
    /// Encodes text the way the context field travels: UTF-8 bytes in Base64.
    /// </summary>
    private static string Context(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void NotifySendsContextAndImapHistoryKeepsImapRecords()
    {
        using var http = new HttpTest();
        _api.Notify("tid", "sid", NotifyAction.restore, "n", DateTime.Now, DateTime.Now, true,
            new NotificationContextData { IsImap = true, BackupSize = 2048, Error = new Exception("bad", new Exception("inner")) });
        // The request must name the Notify method and the restore action. Its context must be the
        // Base64 of the summary built from the context data, where 2048 bytes show as 2.00 KB and
        // the inner exception's message follows the outer one after an arrow.
        http.ShouldHaveCalled("https://api.cloudbackupnazwa.pl:443/backup/1.0")
            .WithRequestBody("*\"method\":\"Notify\"*\"action\":\"restore\"*")
            .WithRequestBody("*" + Context("IS_IMAP, Backup size: 2.00 KB, Error: bad -> inner") + "*");
        _api.NotifySuccess("tid", "sid", NotifyAction.Dashboard, "n", DateTime.Now, DateTime.Now);
        // NotifySuccess passes no context data, so context goes out as JSON null.
        http.ShouldHaveMadeACall().WithRequestBody("*\"context\":null*");

        // Of these three records, only the failed one whose decoded context carries IS_IMAP is
        // kept. A failed record without that mark and a record with a null context are both
        // dropped on the client side.
        http.RespondWithJson(Reply(new object[]
        {
            new { name = "imap", failed = true, context = Context("IS_IMAP, Error: x") },
            new { name = "other", failed = true, context = Context("Error: y") },
            new { name = "none", failed = false, context = (string)null },
        }));
        var records = _api.ImapErrorsHistory("tid", "sid");
        Assert.Equal("imap", Assert.Single(records).Name);
        Assert.Equal("Error", records[0].Status);
        http.ShouldHaveMadeACall().WithRequestBody("*\"with_errors\":true*");
    }

    [Fact]
    public void EditionAndConstantsComeFromTheEmbeddedResourceAndDefaults()
    {
        Assert.True(CloudBackupApp.MailBackup);
        Assert.Equal("pl-PL", CloudBackupApp.CloudBackupAppCultureName);
        Assert.Equal("cloudbackupnazwa.pl", CloudBackupApp.CloudBackupAppBackendDomain);
        // The certificate name is a wildcard over the same backend domain checked just above.
        Assert.Equal("*.cloudbackupnazwa.pl", CloudBackupConstants.CloudBackupCertificateCn);
    }

    [Fact]
    public void InstallationIdIsStable()
    {
        // Two calls in one process must give the same non-blank id.
        var id = Prisafen.CloudBackup.Common.Utility.InstallationIdGenerator.Generate();
        Assert.False(string.IsNullOrWhiteSpace(id));
        Assert.Equal(id, Prisafen.CloudBackup.Common.Utility.InstallationIdGenerator.Generate());
    }
}

/*
 * Checks the CRM helpers that turn a payment token into links, trial data and account checks.
 * Without an HttpTest, the first test's calls go out over the network, and each helper must fall
 * back to null, except IsPpuService, which throws. In the PPU test, the first queued reply hands
 * out a token under response.token. The helper sends that token in a second request to the CRM
 * endpoint, whose replies hold hasErrors and a result object.
 */
using Flurl.Http.Testing;
using Prisafen.CloudBackup.Common.CRM;
using Prisafen.CloudBackup.Common.Utility;
using Xunit;

namespace Backend.Tests.Common;

public class CrmTests
{
    [Fact]
    public void UnreachableCrmGivesNoLinksAndNoTrial()
    {
        Assert.Null(PaymentLinkGenerator.GeneratePaymentLink("tid", "sid"));
        Assert.Null(PpuService.GeneratePpuLink("tid", "sid"));
        Assert.Null(RegistrationLinkGenerator.GenerateAddToCartLink("tid", "sid"));
        Assert.Null(TrialServiceGenerator.GenerateTrialInfo("sid"));
        Assert.Null(TokenGenerator.GetPaymentToken("tid", "sid"));
        Assert.ThrowsAny<Exception>(() => PpuService.IsPpuService("tid", "sid"));
    }

    [Fact]
    public void PpuServiceTreatsOnlyNotFoundAsNotPpu()
    {
        using var http = new HttpTest();
        // The CRM's not-found error message makes IsPpuService return false instead of throwing.
        http.RespondWithJson(new { response = new { token = "tok" } })
            .RespondWithJson(new { hasErrors = true, result = new { errorMessage = "Nie znaleziono backupu" } });
        Assert.False(PpuService.IsPpuService("tid", "sid"));
        // The token from the first reply is sent in the second request, along with the tid and the
        // HasAdvanceAccount action.
        http.ShouldHaveCalled("https://www.prisafen.pl/panel/CloudBackupApi")
            .WithRequestBody("*\"tid\":\"tid\"*\"token\":\"tok\"*\"actionType\":\"HasAdvanceAccount\"*");

        http.RespondWithJson(new { response = new { token = "tok" } })
            .RespondWithJson(new { hasErrors = false, result = new { hasAdvanceAccount = true } });
        Assert.True(PpuService.IsPpuService("tid", "sid"));

        http.RespondWithJson(new { response = new { token = "tok" } })
            .RespondWithJson(new { hasErrors = true, result = new { errorMessage = "Other" } });
        // Any other CRM error message comes back as the thrown exception's message.
        Assert.Equal("Other", Assert.ThrowsAny<Exception>(() => PpuService.IsPpuService("tid", "sid")).Message);
    }

    [Fact]
    public void CrmErrorGivesNullLinkAndAnswerGivesLink()
    {
        using var http = new HttpTest();
        var crm = new CRMConnector();
        // CRMConnector is given the token directly, so each call takes a single queued reply. A
        // reply with hasErrors gives a null link rather than an exception.
        http.RespondWithJson(new { hasErrors = true, result = new { errorMessage = "Brak" } });
        Assert.Null(crm.GetPaymentLink("tok", "tid"));
        http.RespondWithJson(new { hasErrors = false, result = new { paymentLink = "https://pay" } });
        Assert.Equal("https://pay", crm.GetPaymentLink("tok", "tid"));
        http.RespondWithJson(new { hasErrors = false, result = new { serverName = "srv", token = "code" } });
        var trial = crm.ActivateTrial("tok");
        Assert.Equal(("srv", "code"), (trial.ServiceId, trial.ActivationCode));
        // The body is matched exactly, with no wildcards, so its field order and the absence of
        // any other field are checked too.
        http.ShouldHaveMadeACall().WithRequestBody("{\"token\":\"tok\",\"actionType\":\"ActivateTrial\"}");
    }
}

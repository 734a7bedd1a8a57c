/*
 * Keeps the stored service-renewal link and its expiry time in application settings in step with
 * the licence state carried by an ExpireInfo. GenerateServiceRenewalLink first updates the shared
 * trial flag, then checks once whether the stored link is missing or past its expiry, using the
 * activation server's clock when it answers. From the trial flag, the trial change and that check,
 * it writes a registration link, a payment link or an empty link. Both link builders store a
 * generated link with a 23-hour expiry; when no link comes back, they store a fallback link
 * already expired, so the next check rebuilds it. GeneratePpuLink separately stores a PpuLink, or
 * null when building it throws.
 */
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Utility;
using static Prisafen.CloudBackup.Server.ProgramExtender;
using Server;
using System;


namespace Prisafen.CloudBackup.Server.Services
{
    public static class LinkGenerationService
    {
        // The shared settings, under the name of their class, so that both the type's and the object's members are found.
        private static ExtraServerSettings ExtraServerSettings => ProgramExtender.ExtraServerSettings;

        public static void GenerateServiceRenewalLink(ExpireInfo expireInfo)
        {
            // Captured before the flag is overwritten, because TrialStatusChanged compares this
            // value against the updated flag.
            var wasTrial = ExtraServerSettings.IsTrial;

            // A failed lookup leaves the trial flag as it was, so TrialStatusChanged reports no
            // change and only the expiry check can trigger a new link.
            if (!expireInfo.Failed)
            {
                ExtraServerSettings.IsTrial = expireInfo.TrialService;
            }

            // Computed once, before any generator runs, so both branches below judge the same
            // stored link even if the first branch replaces it.
            var linkExpired = ServiceRenewalLinkExpired();

            // For trial to paid, wasTrial is true and IsTrial becomes false: a registration link
            // is written here, then the branch below also sees the change and writes a payment
            // link over it.
            if (TrialStatusChanged(wasTrial) || (ExtraServerSettings.IsTrial && linkExpired))
            {
                GenerateRegistrationLink();
            }

            if (!ExtraServerSettings.IsTrial)
            {
                if (TrialStatusChanged(wasTrial) || ((expireInfo.ExpireSoon || expireInfo.Expired) && linkExpired))
                {
                    GeneratePaymentLink();
                }
                else if (!expireInfo.ExpireSoon && !expireInfo.Expired && !linkExpired)
                {
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLink = string.Empty;
                }
            }
        }

        public static void GeneratePpuLink()
        {
            try
            {
                Program.DataConnection.ApplicationSettings.PpuLink = PpuService.GeneratePpuLink(Program.DataConnection.ApplicationSettings.ServiceId,
                    Program.InstallationId);
            }
            catch (Exception)
            {
                // Any failure leaves PpuLink null rather than keeping a previous value.
                Program.DataConnection.ApplicationSettings.PpuLink = null;
            }
        }

        private static void GeneratePaymentLink()
        {
            try
            {
                var payLink = PaymentLinkGenerator.GeneratePaymentLink(Program.DataConnection.ApplicationSettings.ServiceId,
                    Program.InstallationId);
                // Falls back to the local clock when Config returns null, so the expiry is then
                // measured in local time.
                var currentDate = DateTime.Now;
                var configResponse = new CloudBackupActivator().Config(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
                if (configResponse != null)
                {
                    currentDate = configResponse.CurrentDateTime;
                }

                if (string.IsNullOrWhiteSpace(payLink))
                {
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLink = "https://panel.example/pk-twoje-backupy.html";
                    // An expiry one hour before now makes ServiceRenewalLinkExpired return true on
                    // the next call, so the fallback link is replaced as soon as generation
                    // succeeds.
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLinkExpireDate = currentDate.AddHours(-1);
                }
                else
                {
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLink = payLink;
                    // Example: a server time of 10:00 gives an expiry of 09:00 the next day.
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLinkExpireDate = currentDate.AddHours(23);
                }
            }
            catch (Exception)
            {
                // Only the link is reset here; ServiceRenewalLinkExpireDate keeps whatever it held
                // before.
                Program.DataConnection.ApplicationSettings.ServiceRenewalLink = "https://panel.example/pk-twoje-backupy.html";
            }
        }

        private static void GenerateRegistrationLink()
        {
            try
            {
                var regLink = RegistrationLinkGenerator.GenerateAddToCartLink(Program.DataConnection.ApplicationSettings.ServiceId,
                    Program.InstallationId);
                var currentDate = DateTime.Now;
                var configResponse = new CloudBackupActivator().Config(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
                if (configResponse != null)
                {
                    currentDate = configResponse.CurrentDateTime;
                }

                if (string.IsNullOrWhiteSpace(regLink))
                {
                    // Same fallback as the payment path: the expiry is set in the past so the link
                    // is rebuilt on the next run.
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLink = "https://panel.example/pk-twoje-backupy.html";
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLinkExpireDate = currentDate.AddHours(-1);
                }
                else
                {
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLink = regLink;
                    Program.DataConnection.ApplicationSettings.ServiceRenewalLinkExpireDate = currentDate.AddHours(23);
                }
            }
            catch (Exception)
            {
                // As in GeneratePaymentLink, the expiry date is left untouched when generation
                // throws.
                Program.DataConnection.ApplicationSettings.ServiceRenewalLink = "https://panel.example/pk-twoje-backupy.html";
            }
        }

        private static bool ServiceRenewalLinkExpired()
        {
            try
            {
                var currentDate = DateTime.Now;
                // Without a ServiceId the server is not asked, and the local clock is used.
                if (!string.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.ServiceId))
                {
                    var configResponse = new CloudBackupActivator().Config(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);

                    if (configResponse != null)
                    {
                        currentDate = configResponse.CurrentDateTime;
                    }
                }

                // A missing expiry date becomes currentDate, and the <= then counts it as expired,
                // as does an empty link.
                return string.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.ServiceRenewalLink) ||
                    (Program.DataConnection.ApplicationSettings.ServiceRenewalLinkExpireDate ?? currentDate) <= currentDate;
            }
            catch
            {
                // Any error counts as expired, which leads callers to regenerate the link.
                return true;
            }
        }

        private static bool TrialStatusChanged(bool wasTrial)
        {
            return wasTrial != ExtraServerSettings.IsTrial;
        }
    }
}

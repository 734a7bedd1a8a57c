/*
 * Runs one pass of a periodic service-expiry check. When it is due, the pass records the check
 * time. Then, only for a non-pay-per-use service with internet access, it fetches expiry info. For
 * non-trial services it regenerates the renewal link and publishes the expired flag to
 * LiveControl. An expiring-soon service gets an information notification carrying its valid-to
 * date, and a service that is neither soon nor expired has its stored renewal link cleared. The
 * wait until the next pass is clamped to between 5 seconds and 1 day.
 */
using Common.Serialization;
using Server;
using System;
using Prisafen.CloudBackup.Common.Utility;
using System.Threading.Tasks;
using System.Linq;
using Common.Utility;
using Common.Interface;

namespace Prisafen.CloudBackup.Server.Threads
{
    public class ServiceExpireThread : AbstractBackgroundThread
    {
        protected override async Task DoWork()
        {
            var next = ProgramExtender.ExtraServerSettings.NextExpireCheck;
            var interval = TimeSpan.FromDays(1);
            try { interval = Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.ExpireCheckInterval); }
            catch { }

            var now = GetServerNow();
            // For example, with a 1-day interval and next three days ahead, next becomes one
            // second ago and the check runs now.
            if (next - now > interval)
                next = now.AddSeconds(-1);

            if (next < now)
            {
                // The check time is recorded before the pay-per-use and connectivity tests. An
                // offline pass therefore still counts as done and waits a full interval.
                ProgramExtender.ExtraServerSettings.LastExpireCheck = now;

                next = ProgramExtender.ExtraServerSettings.NextExpireCheck;
                if (!ProgramExtender.ExtraServerSettings.IsPpuService && global::Common.Utility.Utility.HasInternetConnection())
                {
                    var serviceInfo = Activator.ExpireInfo(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
                    if (!serviceInfo.TrialService)
                    {
                        ProgramExtender.GenerateServiceRenewalLink(serviceInfo);

                        Program.LiveControl.ServiceExpired = serviceInfo.Expired;
                        if (serviceInfo.ExpireSoon)
                        {
                            // The final argument returns an existing notification whose action is
                            // "service:expired" if there is one, otherwise the new one.
                            Program.DataConnection.RegisterNotification(
                                NotificationType.Information, string.Empty, serviceInfo.ValidTo.ToString("yyyy-MM-dd") ?? "", null, null, "service:expired", null, "ServiceExpiresSoon", null,
                                (self, all) => all.FirstOrDefault(x => x.Action == "service:expired") ?? self);
                        }
                        else if (!serviceInfo.Expired)
                        {
                            // An expired service keeps its renewal link. Only a service that is
                            // neither expiring soon nor expired has it cleared.
                            Program.DataConnection.ApplicationSettings.ServiceRenewalLink = null;
                        }
                    }
                }
            }

            var delay = next - now;
            if (delay.TotalSeconds < 5)
                delay = TimeSpan.FromSeconds(5);
            if (delay.TotalDays > 1)
                delay = TimeSpan.FromDays(1);

            await Task.Delay(delay, StoppingToken);
        }
    }
}

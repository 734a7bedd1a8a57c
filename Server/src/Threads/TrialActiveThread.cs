/*
 * Runs one pass of a periodic trial reminder. When it is due and the service is not pay-per-use,
 * it records the check time and, with internet access, fetches expiry info. For a trial that
 * expires soon, it generates a renewal link only if none is stored and then registers a
 * trial-information notification. The wait until the next pass is clamped to between 5 seconds and
 * 1 day.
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
    public class TrialActiveThread : AbstractBackgroundThread
    {
        protected override async Task DoWork()
        {
            var next = ProgramExtender.ExtraServerSettings.NextTrialActiveCheck;
            var interval = TimeSpan.FromDays(1);
            try { interval = Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.TrialActiveInterval); }
            catch { }

            var now = GetServerNow();
            // For example, with a 1-day interval and next three days ahead, next is reset to one
            // second ago so the check runs now.
            if (next - now > interval)
                next = now.AddSeconds(-1);

            // The pay-per-use test is part of the due condition. For such a service a past-due
            // next stays unchanged, so the delay clamps to 5 seconds and the pass repeats at that
            // rate.
            if (next < now && !ProgramExtender.ExtraServerSettings.IsPpuService)
            {
                ProgramExtender.ExtraServerSettings.LastTrialActiveCheck = now;
                next = ProgramExtender.ExtraServerSettings.NextTrialActiveCheck;

                if (global::Common.Utility.Utility.HasInternetConnection())
                {
                    var serviceInfo = Activator.ExpireInfo(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
                    if (serviceInfo.TrialService)
                    {
                        if (serviceInfo.TrialExpireSoon)
                        {
                            // An existing renewal link is kept. One is generated only when the
                            // stored link is null, empty or whitespace.
                            if (String.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.ServiceRenewalLink))
                                ProgramExtender.GenerateServiceRenewalLink(serviceInfo);

                            // The final argument returns an existing "trial:active" notification
                            // if present, otherwise the new one.
                            Program.DataConnection.RegisterNotification(
                                NotificationType.TrialInformation, string.Empty, string.Empty, null, null, "trial:active", null, "TrialActive", null,
                                (self, all) => all.FirstOrDefault(x => x.Action == "trial:active") ?? self); 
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

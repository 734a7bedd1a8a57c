/*
 * Runs one pass of a check for services that have already expired. The first pass is forced by
 * _forceCheck. Before the check it refreshes the pay-per-use flag from PpuService. For a
 * non-pay-per-use, non-trial service with internet access it regenerates the renewal link and
 * publishes the expired flag. An expired service gets an error notification, and a service that is
 * neither expired nor expiring soon has its renewal link cleared. Without internet the next pass
 * comes after one minute instead of the computed delay.
 */
using Common.Serialization;
using Server;
using System;
using System.Linq;
using System.Threading.Tasks;
using Prisafen.CloudBackup.Common.Utility;
using Common.Utility;
using Prisafen.CloudBackup.Common;
using Common.Interface;

namespace Prisafen.CloudBackup.Server.Threads
{
    public class ServiceExpiredThread : AbstractBackgroundThread
    {
        /// <summary>
        /// Starts true so the first pass checks regardless of timing. It is reset under _lock
        /// before the check begins.
        /// </summary>
        private volatile bool _forceCheck = true;
        private readonly object _lock = new object();

        protected override async Task DoWork()
        {
            // Next is not read from settings. It starts one second before the current UTC time, so
            // whether the check runs depends on how GetServerNow compares with UtcNow.
            var next = System.DateTime.UtcNow.AddSeconds(-1);
            var interval = TimeSpan.FromDays(1);
            
            try { interval = Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.ExpiredCheckInterval); }
            catch { }

            var now = GetServerNow();
            if (next - now > interval)
                next = now.AddSeconds(-1);

            var noInternetConnection = false;
            if (next < now || _forceCheck)
            {
                lock (_lock)
                {
                    _forceCheck = false;
                }

                var utcNow = System.DateTime.UtcNow;

                // The check time is recorded in UTC, while the delay below is measured against
                // GetServerNow.
                ProgramExtender.ExtraServerSettings.LastExpiredCheck = utcNow;

                next = ProgramExtender.ExtraServerSettings.NextExpiredCheck;
                try
                {
                    // A blank service ID skips the refresh and keeps the stored flag.
                    if (!string.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.ServiceId))
                    {
                        var isPpuService = PpuService.IsPpuService(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);
                        // The setting is assigned only when the value differs.
                        if (ProgramExtender.ExtraServerSettings.IsPpuService != isPpuService)
                            ProgramExtender.ExtraServerSettings.IsPpuService = isPpuService;
                    }
                }
                catch { }

                
                // The flag is read after the refresh above, so a service that has just become
                // pay-per-use skips the expiry query on this same pass.
                if (!ProgramExtender.ExtraServerSettings.IsPpuService)
                {

                    if (global::Common.Utility.Utility.HasInternetConnection())
                    {
                        var serviceInfo = Activator.ExpireInfo(Program.DataConnection.ApplicationSettings.ServiceId, Program.InstallationId);

                        if (!serviceInfo.TrialService)
                        {
                            ProgramExtender.GenerateServiceRenewalLink(serviceInfo);

                            Program.LiveControl.ServiceExpired = serviceInfo.Expired;
                            if (serviceInfo.Expired)
                            {
                                // The final argument returns an existing "service:alreadyexpired"
                                // notification if present, otherwise the new one.
                                Program.DataConnection.RegisterNotification(
                                    NotificationType.Error, string.Empty, serviceInfo.ValidTo.ToString("yyyy-MM-dd") ?? "", null, null, "service:alreadyexpired", null, "ServiceExpired", null,
                                    (self, all) => all.FirstOrDefault(x => x.Action == "service:alreadyexpired") ?? self);
                            }
                            else if (!serviceInfo.ExpireSoon)
                            {
                                // An expiring-soon service keeps its link, since that case is
                                // handled by the expiry check.
                                Program.DataConnection.ApplicationSettings.ServiceRenewalLink = null;
                            }
                        }
                    }
                    else
                        noInternetConnection = true;
                }
            }

            var delay = next - now;
            if (delay.TotalSeconds < 5)
                delay = TimeSpan.FromSeconds(5);
            if (delay.TotalDays > 1)
                delay = TimeSpan.FromDays(1);

            // When offline, the one-minute retry replaces the clamped delay. Otherwise the wait is
            // between 5 seconds and 1 day.
            await Task.Delay(noInternetConnection ? TimeSpan.FromMinutes(1) : delay, StoppingToken);
        }
    }
}

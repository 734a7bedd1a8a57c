/*
 * Returns usage statistics for the activated service. It queries the remote Activator with the
 * stored service id and the installation id, and also builds a local summary that combines stored
 * settings with remote quota info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Interface;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Server;
using Server;

namespace Prisafen.CloudBackup.Server.Services
{
    public class StatisticsService : BaseService, IStatisticsService
    {
        public List<HistoryRecord> GetHistoryStats()
        {
            return Activator.History(global::Server.Program.DataConnection.ApplicationSettings.ServiceId,
                global::Server.Program.InstallationId, false);
        }

        public List<HistoryRecord> GetImapHistoryStats()
        {
            return Activator.ImapErrorsHistory(global::Server.Program.DataConnection.ApplicationSettings.ServiceId,
                global::Server.Program.InstallationId);
        }

        public StatsResponse GetChartStats()
        {
            var stats = Activator.Stats(global::Server.Program.DataConnection.ApplicationSettings.ServiceId, global::Server.Program.InstallationId);
            // Sorts the daily quota list in place by date, oldest first, before returning it.
            stats.Quota.Daily.Sort((x, y) => DateTime.Compare(x.Date, y.Date));
            return stats;
        }

        /// <summary>
        /// Resolves the service id the same way as the settings service: the settings entry first,
        /// with the application setting as fallback.
        /// </summary>
        public Stats GetStatsInfo()
        {
            var dict = global::Server
                .Program
                .DataConnection.GetSettings(-2L)
                .Where(x => !string.IsNullOrWhiteSpace(x.Name)).Union(global::Server.Program.DataConnection.Settings
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name) && x.Name.StartsWith("--", StringComparison.Ordinal)))
                .ToDictionary(x => x.Name, x => x.Value);

            Stats res = new Stats();
            
            dict.TryGetValue("cloud-backup-service-id", out var serviceId);
            
            if (string.IsNullOrWhiteSpace(serviceId))
            {
                serviceId = global::Server.Program.DataConnection.ApplicationSettings.ServiceId;
            }

            res.HasServiceId = !string.IsNullOrWhiteSpace(serviceId);

            // Version may be null when the entry assembly has no version.
            res.Version = Assembly.GetEntryAssembly().GetName().Version?.ToString();

            dict.TryGetValue("cloud-backup-passphrase", out var passphrase);

            res.HasPassphrase = !string.IsNullOrWhiteSpace(passphrase);

            // Quota and expiry are fetched remotely only when a service id exists; otherwise those
            // fields keep their defaults.
            if (!string.IsNullOrWhiteSpace(serviceId))
            {
                var installationId = global::Server.Program.InstallationId;

                var backupInfo = Activator.Info(serviceId, installationId);
                
                res.TotalUsage = backupInfo.Quota.Total;
                // Used is reported as zero when there are no local backups, whatever the remote
                // quota says.
                res.Used = global::Server.Program.DataConnection.Backups.Length == 0 ? 0m : backupInfo.Quota.Used;
                res.ServiceId = serviceId;
                // Formatted as year-month-day.
                res.ExpirationDate = $"{backupInfo.ValidTo:yyyy-MM-dd}";
            }
            
            return res;
        }
    }
}

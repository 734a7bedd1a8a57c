/*
 * Runs the Ppu check on a schedule. Each pass decides whether the check is due and, if so,
 * regenerates the Ppu link. With a link it registers a top-up notice, and it resumes live control
 * once a link is no longer needed. It then sleeps until the next due time, kept between five
 * seconds and one day.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Interface;
using Common.Serialization;
using Common.Utility;
using Server;
using Server.LiveControls;
using static Prisafen.CloudBackup.Server.ProgramExtender;

namespace Prisafen.CloudBackup.Server.Threads
{
    public class CheckPpuStatusThread : AbstractBackgroundThread
    {
        // The shared settings, under the name of their class, so that both the type's and the object's members are found.
        private static ExtraServerSettings ExtraServerSettings => ProgramExtender.ExtraServerSettings;

        protected override async Task DoWork()
        {
            var next = ExtraServerSettings.NextPpuCheck;
            var interval = TimeSpan.FromDays(1);
            try
            {
                // If the stored interval fails to parse, it stays at one day.
                interval = Timeparser.ParseTimeSpan(ExtraServerSettings.PpuCheckInterval);
            }
            catch
            {
            }

            var now = GetServerNow();
            // A due time more than one interval ahead is treated as past. For example, if it is 3
            // days ahead with a 1-day interval, the check runs now.
            if (next - now > interval)
                next = now - TimeSpan.FromSeconds(1);

            if (next < now)
            {
                ExtraServerSettings.LastPpuCheck = now;
                // The due time is read again after the check is recorded, so the sleep below uses
                // the updated value.
                next = ExtraServerSettings.NextPpuCheck;
                if (ExtraServerSettings.IsPpuService && Utility.HasInternetConnection())
                {
                    // Being Paused while a link already exists counts as a pause for top-up. Live
                    // control is resumed only when the regenerated link is empty.
                    var pausedDueToTopUpNeeded =
                        !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.PpuLink) &&
                        Program.LiveControl.State == LiveControlState.Paused;
                    GeneratePpuLink();
                    var hasPpuLink = !string.IsNullOrEmpty(Program.DataConnection.ApplicationSettings.PpuLink);
                    if (pausedDueToTopUpNeeded && !hasPpuLink)
                        Program.LiveControl.Resume();
                    if (hasPpuLink)
                        Program.DataConnection.RegisterNotification(NotificationType.PpuTopUpNeeded, string.Empty,
                            string.Empty, null, null, "ppu:topup", null, "PpuTopUpNeeded", null,
                            (self, all) => all.FirstOrDefault(x => x.Action == "ppu:topup") ?? self);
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

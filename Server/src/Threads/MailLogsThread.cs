/*
 * Runs one pass of a background loop that maintains mail log files. When the scheduled time has
 * passed and the app is in mail mode, it records the check time and switches logging to a new file
 * if the expected file name does not exist yet. It also deletes old mail logs. It then waits until
 * the next check time, clamped to between 5 seconds and 1 day.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Common.Logging;
using Common.Utility;
using Prisafen.CloudBackup.Common;
using Server;

namespace Prisafen.CloudBackup.Server.Threads
{
    public class MailLogsThread : AbstractBackgroundThread
    {
        private static readonly string LogTag = MailLog.LogTagFromType<MailLogsThread>();

        protected override async Task DoWork()
        {
            var next = ProgramExtender.ExtraServerSettings.NextMailLogsCheck;
            var interval = TimeSpan.FromDays(1);
            // An interval that fails to parse keeps the one-day default, and the exception is
            // swallowed.
            try { interval = Timeparser.ParseTimeSpan(ProgramExtender.ExtraServerSettings.MailLogsCheckInterval); }
            catch { }

            var now = GetServerNow();
            // A next time more than one interval ahead is pulled back to one second ago. For
            // example, with a 1-day interval and next three days away, the check runs on this
            // pass.
            if (next - now > interval)
                next = now - TimeSpan.FromSeconds(1);

            var isMailBackup = Program.ServiceProvider.ApplicationService.IsMailBackup();

            if (next < now && isMailBackup)
            {
                ProgramExtender.ExtraServerSettings.LastMailLogsCheck = now;
                // Next is read again after LastMailLogsCheck is written, so the delay below uses
                // the updated schedule.
                next = ProgramExtender.ExtraServerSettings.NextMailLogsCheck;

                SetNewFileIfRequired();
                DeleteOldMailLogs();
            }

            // Outside mail mode a past-due next gives a negative delay, which becomes 5 seconds. A
            // next 30 hours away is capped at 1 day.
            var delay = next - now;
            if (delay.TotalSeconds < 5)
                delay = TimeSpan.FromSeconds(5);
            if (delay.TotalDays > 1)
                delay = TimeSpan.FromDays(1);

            await Task.Delay(delay, StoppingToken);
        }

        private void SetNewFileIfRequired()
        {
            var expectedFilePath = Path.Combine(Program.DataFolder, MailLogHelper.CreateLogFileName());
            if (!File.Exists(expectedFilePath))
            {
                Program.MailLogHandler.SetServerFile(expectedFilePath, Program.LogLevel);
            }
        }

        private void DeleteOldMailLogs()
        {
            MailLogHelper.DeleteOldFiles(30);
        }
    }
}

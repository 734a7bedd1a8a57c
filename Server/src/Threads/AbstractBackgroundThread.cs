/*
 * Base loop for background workers. RunAsync stores the token, waits one minute, and then calls
 * DoWork again and again until cancellation. The loop adds no pause of its own, so each DoWork has
 * to pace itself. GetServerNow returns the activation server's time in UTC when a service id is
 * set and Config answers, and the local UTC clock otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prisafen.CloudBackup.Common.Activation;
using Server;
namespace Prisafen.CloudBackup.Server.Threads
{
    public abstract class AbstractBackgroundThread : IBackgroundThread
    {
        protected IActivator Activator = new CloudBackupActivator();
        protected CancellationToken StoppingToken;

        public async Task RunAsync(CancellationToken stoppingToken)
        {
            StoppingToken = stoppingToken;
            // If cancellation comes during this wait, it throws and RunAsync ends before DoWork
            // ever runs.
            await Task.Delay(TimeSpan.FromMinutes(1), StoppingToken);

            while (!StoppingToken.IsCancellationRequested)
            {
                await DoWork();
            }
        }

        protected abstract Task DoWork();

        protected DateTime GetServerNow()
        {
            var serverNow = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(Program.DataConnection.ApplicationSettings.ServiceId))
            {
                var configResponse = Activator.Config(Program.DataConnection.ApplicationSettings.ServiceId,
                    Program.InstallationId);
                if (configResponse != null)
                    serverNow = configResponse.CurrentDateTime.ToUniversalTime();
            }

            return serverNow;
        }
    }
}

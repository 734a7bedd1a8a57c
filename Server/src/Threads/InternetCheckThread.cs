using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Prisafen.CloudBackup.Server.Threads
{
    /// <summary>
    /// Keeps Utility.HasInternetConnection() current: asks the operating system once a minute
    /// whether a network is available.
    /// </summary>
    public class InternetCheckThread : AbstractBackgroundThread
    {
        protected override async Task DoWork()
        {
            global::Common.Utility.Utility.InternetConnection = NetworkInterface.GetIsNetworkAvailable();

            await Task.Delay(TimeSpan.FromMinutes(1), StoppingToken);
        }
    }
}

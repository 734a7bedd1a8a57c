/*
 * Boots the server plug-in the way the host does, each time on a new temporary data folder, and
 * exposes its database, queued tasks and helpers for backups and free ports. Start must run first,
 * because every other member reads the static Program state that it sets up.
 */
using Common.Serialization;
using Common.Utility;
using Prisafen.CloudBackup.Server;
using Server;
using Server.Database;
using Xunit;

namespace Backend.Tests.Server;

/// <summary>
/// Tests in this collection run one at a time because they share static Program state.
/// </summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public class ServerCollection { }

/// <summary>The server plug-in started as the host starts it, on a new data folder; its work thread is not started, so tasks stay queued.</summary>
public static class TestServer
{
    public static string Dir { get; private set; }

    /// <summary>
    /// Program.Load opens the data folder first, so that before can seed settings that the services
    /// then read during InitializeServices.
    /// </summary>
    public static string Start(Action before = null)
    {
        Dir = Directory.CreateTempSubdirectory("server").FullName;
        Program.Load(Dir);
        before?.Invoke();
        var startup = new Startup();
        startup.InitializeServices();
        startup.InitializeExtensions();
        startup.InitializeLogs(new Dictionary<string, string>());
        startup.RunExtensions();
        return Dir;
    }

    public static Connection Db => Program.DataConnection;

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, and the listener is stopped so the caller
    /// can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static IRunnerData[] Queued => Program.WorkThread.CurrentTasks.ToArray();

    /// <summary>
    /// Hashing the name gives every backup a distinct valid folder name under remote.
    /// </summary>
    public static string Target(string name) => "file://" + Path.Combine(Dir, "remote", MD5HashHelper.GetHexHash(name));

    public static IBackup AddBackup(string name, Dictionary<string, string> metadata = null)
    {
        var backup = new Backup
        {
            Name = name,
            TargetURL = Target(name),
            Metadata = metadata ?? new Dictionary<string, string>(),
            Settings = new ISetting[] { new Setting { Name = "dblock-size", Value = "4mb" }, new Setting { Name = "passphrase", Value = "old-salted" }, new Setting { Name = "mail-client-protocol", Value = "imap" } },
        };
        // Re-reading the backup returns its stored copy along with the ID assigned on insert.
        Db.AddOrUpdateBackupAndSchedule(backup, new Schedule { Repeat = "1D", AllowedDays = new[] { DayOfWeek.Monday } });
        return Db.GetBackup(backup.ID);
    }
}

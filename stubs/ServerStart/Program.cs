// Stand-in for the host program's start: ServerStart <data folder> <port> [--option=value ...].
// Loads the store of the data folder, starts the server plug-in (Startup), runs the work thread and
// the REST methods at http://127.0.0.1:<port>/api/v1/<name> until stopped (Ctrl+C or SIGTERM), then
// cleans the plug-in up.
using System.Runtime.InteropServices;
using Common.WebServer;
using Prisafen.CloudBackup.Server;

var options = args.Skip(2).Select(a => a.TrimStart('-').Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "true");
Server.Program.Load(Path.GetFullPath(args[0]));
var startup = new Startup();
startup.InitializeServices();
startup.InitializeExtensions();
startup.InitializeLogs(options);
startup.RunExtensions();

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
Server.Program.WorkThread.Start(stop.Token);
var rest = new RestServer(int.Parse(args[1]), typeof(Startup).Assembly).RunAsync(stop.Token);
Console.WriteLine($"Server running at http://127.0.0.1:{args[1]}/api/v1/");
await rest;
startup.CleanUpExtensions();
Console.WriteLine("Server stopped");

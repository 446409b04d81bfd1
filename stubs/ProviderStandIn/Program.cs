// Stand-in for the providers' servers (see StandIn.cs). Usage:
//   ProviderStandIn [--port N] [--data DIR]
// Prints "READY proxy=http://127.0.0.1:N cert=PATH" once it serves, and runs until stopped.
using ProviderStandIn;

var port = 0;
var data = Path.Combine(Path.GetTempPath(), "talnovel-standin");
for (var index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] == "--port") port = int.Parse(args[index + 1]);
    else if (args[index] == "--data") data = args[index + 1];
}
await using var host = await StandInHost.StartAsync(port, data);
Console.WriteLine($"READY proxy=http://127.0.0.1:{host.ProxyPort} cert={host.CertificateBundlePath}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
// The web host takes SIGTERM for itself, so the stand-in listens for it too (stubs/start stops it so).
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => stop.TrySetResult());
await stop.Task;

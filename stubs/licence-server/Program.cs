// Licence-server stand-in for QuavaRix: start it, then point the app at it (see README).
using QuavaRix.Stubs.LicenceServer;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
using var server = LicenceServerStandIn.Start(port);
Console.WriteLine($"Licence-server stand-in (refuses every call) listening on {server.BaseAddress}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

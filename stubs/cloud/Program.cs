// QuavaRix Cloud stand-in: start it, then run a build made for it (-p:QuavaRixCloudUrl, see README).
using QuavaRix.Stubs.Cloud;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var cloud = await CloudStandIn.StartAsync(port);
Console.WriteLine($"QuavaRix Cloud stand-in listening on {cloud.BaseUrl} (sync API {cloud.ApiV2})");
Console.WriteLine($"Build the app with -p:QuavaRixCloudUrl={cloud.BaseUrl} to use it. Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

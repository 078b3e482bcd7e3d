// QuavaRix Cloud stand-in: start it, then point the app at it with QUAVARIX_CLOUD_URL (see /work/notes/README-005.md).
using QuavaRix.Stubs.Cloud;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var cloud = await CloudStandIn.StartAsync(port);
Console.WriteLine($"QuavaRix Cloud stand-in listening on {cloud.BaseUrl} (sync API {cloud.ApiV2})");
Console.WriteLine($"Set QUAVARIX_CLOUD_URL={cloud.BaseUrl} for the app. Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

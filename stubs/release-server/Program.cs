// Release server stand-in: serves the releases in a folder to the update agent; point the agent's "endpoint" at it.
using QuavaRix.Stubs.Releases;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: QuavaRix.ReleaseServerStub <releases folder> [port]");
    return 2;
}
var port = args.Length > 1 && int.TryParse(args[1], out var given) ? given : 0;
await using var server = await ReleaseServerStandIn.StartAsync(Path.GetFullPath(args[0]), port);
Console.WriteLine($"Release server stand-in on {server.BaseUrl}, serving {server.Folder}");
Console.WriteLine($"Agent config.json: \"endpoint\": \"{server.Endpoint}\". Press Ctrl+C to stop.");
await server.WaitForShutdownAsync();
return 0;

// WhatsApp agent stand-in: started by the update service in place of the Node agent ("whatsapp_node"/"whatsapp_script" in config.json).
using QuavaRix.Stubs.WhatsApp;

// The service hands the port, the token and the folders over in the environment, as it does to the real agent.
string? Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
if (Setting("QUAVARIX_AGENT_PORT") is not { } port || Setting("QUAVARIX_AGENT_TOKEN") is not { } token)
{
    Console.Error.WriteLine("QUAVARIX_AGENT_PORT and QUAVARIX_AGENT_TOKEN must be set (the update service sets them when it starts the agent).");
    return 2;
}
var state = Setting("QUAVARIX_AGENT_STATE") ?? Path.Combine(Path.GetTempPath(), "quavarix-whatsapp-agent");
await using var agent = await WhatsAppAgentStandIn.StartAsync(int.Parse(port), token,
    Setting("QUAVARIX_AGENT_OUTGOING") ?? state, state, args.FirstOrDefault() ?? "923001234567");
Console.WriteLine($"WhatsApp agent stand-in on {agent.BaseUrl}, linked as {agent.Me}; messages are written to {agent.SentFile}.");
await agent.WaitForShutdownAsync();
return 0;

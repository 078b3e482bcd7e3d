using QuavaRix.Stubs.WhatsApp;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Tests.Update;

public sealed class WhatsAppHandOverTests
{
    [Fact]
    public async Task A_message_handed_over_the_pipe_is_sent_through_the_agent_and_read_back()
    {
        await using var agent = await RunningAgent.StartAsync(new ReleaseKeys([]), StartStandIn);
        // No quiet hours, so the test does not depend on the time of day.
        await agent.AskAsync(new PipeRequest { Op = "whatsapp-policy", WhatsAppPolicy = new WhatsAppPolicy { QuietFrom = 0, QuietUntil = 0 } });

        var enabled = (await agent.AskAsync(new PipeRequest { Op = "whatsapp-enable", By = "admin" }))!.WhatsApp!;
        Assert.True(enabled is { Enabled: true, AcceptedAt: not null });
        await agent.UntilAsync(new PipeRequest { Op = "whatsapp-status" }, r => r.WhatsApp!.State == "running");

        var bill = new WhatsAppHandOver { Id = "sale-1", To = "923001112233", Text = "Your bill: Rs 1,250" };
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-send", WhatsAppMessage = bill }))!.Accepted);
        var results = await agent.UntilAsync(new PipeRequest { Op = "whatsapp-results" },
            r => r.WhatsAppResults!.Any(x => x.Kind == "receipt"));
        var sent = results.WhatsAppResults!.Single(x => x.Id == "sale-1");
        Assert.Equal(("sent", "STANDIN000001"), (sent.State, sent.WaId));
        Assert.Equal(("delivered", "STANDIN000001"), results.WhatsAppResults!.Where(x => x.Kind == "receipt").Select(x => (x.Receipt, x.WaId)).Single());

        // The next one waits out the pause between messages, so it can still be cancelled.
        var second = bill with { Id = "sale-2" };
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-send", WhatsAppMessage = second }))!.Accepted);
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-cancel", Id = "sale-2" }))!.Accepted);
        var after = (await agent.AskAsync(new PipeRequest { Op = "whatsapp-results", After = results.Last }))!.WhatsAppResults!;
        Assert.Equal("cancelled", after.Single(x => x.Id == "sale-2").State);
    }

    /// <summary>Starts the agent stand-in in this process, with what the service hands the agent.</summary>
    private static IAgentProcess StartStandIn(AgentStart start)
    {
        var env = start.Environment;
        var standIn = WhatsAppAgentStandIn.StartAsync(int.Parse(env["QUAVARIX_AGENT_PORT"]), env["QUAVARIX_AGENT_TOKEN"],
            env["QUAVARIX_AGENT_OUTGOING"], env["QUAVARIX_AGENT_STATE"], "923009998877").GetAwaiter().GetResult();
        return new InProcess(standIn);
    }

    private sealed class InProcess(WhatsAppAgentStandIn standIn) : IAgentProcess
    {
        public bool HasExited => false;
        public void Dispose() => standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

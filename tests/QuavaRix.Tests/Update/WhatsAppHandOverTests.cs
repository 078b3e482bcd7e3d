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
        // Enabling only records who accepted and when, so the test waits for the running state
        // before handing over a message.
        await agent.UntilAsync(new PipeRequest { Op = "whatsapp-status" }, r => r.WhatsApp!.State == "running");

        var bill = new WhatsAppHandOver { Id = "sale-1", To = "923001112233", Text = "Your bill: Rs 1,250" };
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-send", WhatsAppMessage = bill }))!.Accepted);
        var results = await agent.UntilAsync(new PipeRequest { Op = "whatsapp-results" },
            r => r.WhatsAppResults!.Any(x => x.Kind == "receipt"));
        var sent = results.WhatsAppResults!.Single(x => x.Id == "sale-1");
        // The send result and its delivery receipt carry the same WaId. That shared WaId links the
        // receipt back to sale-1.
        Assert.Equal(("sent", "STANDIN000001"), (sent.State, sent.WaId));
        Assert.Equal(("delivered", "STANDIN000001"), results.WhatsAppResults!.Where(x => x.Kind == "receipt").Select(x => (x.Receipt, x.WaId)).Single());

        // The next one waits out the pause between messages, so it can still be cancelled.
        var second = bill with { Id = "sale-2" };
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-send", WhatsAppMessage = second }))!.Accepted);
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "whatsapp-cancel", Id = "sale-2" }))!.Accepted);
        // Passing After = results.Last reads on from the last result already seen. Single then
        // finds exactly one sale-2 entry.
        var after = (await agent.AskAsync(new PipeRequest { Op = "whatsapp-results", After = results.Last }))!.WhatsAppResults!;
        Assert.Equal("cancelled", after.Single(x => x.Id == "sale-2").State);
    }

    [Fact]
    public void Results_past_the_first_200_come_on_the_next_page()
    {
        var root = Path.Combine(Path.GetTempPath(), "qx-whatsapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            var queue = new WhatsAppQueue(new WhatsAppPaths(root));
            var now = DateTimeOffset.Now;
            // Makes 250 items, more than the 200 a page holds. Each Accept returns null and is
            // then cancelled, so every item leaves a result.
            for (var i = 1; i <= 250; i++)
            {
                Assert.Null(queue.Accept(new WhatsAppHandOver { Id = "sale-" + i, To = "923001112233", Text = "Your bill: Rs 1,250" }, now));
                Assert.True(queue.Cancel("sale-" + i, now));
            }

            var first = queue.Results(0);
            // The second page starts after first.Last, and the two pages together must hold all
            // 250 results.
            var next = queue.Results(first.Last);
            Assert.Equal(250, first.Results.Count + next.Results.Count);
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public void A_queue_file_locked_at_first_load_keeps_its_messages()
    {
        var root = Path.Combine(Path.GetTempPath(), "qx-whatsapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = new WhatsAppPaths(root);
            var bill = new WhatsAppHandOver { Id = "sale-1", To = "923001112233", Text = "Your bill: Rs 1,250" };
            // A separate queue instance writes sale-1 to the file before the restart.
            Assert.Null(new WhatsAppQueue(paths).Accept(bill, DateTimeOffset.Now));

            // The service starts again while another program holds the file.
            var queue = new WhatsAppQueue(paths);
            // FileShare.None blocks the new queue's first read of the file. Record.Exception
            // swallows whatever that read throws.
            using (new FileStream(queue.File, FileMode.Open, FileAccess.Read, FileShare.None))
                Record.Exception(() => queue.Snapshot());

            // Once the lock is released, a new Accept and Snapshot must still list sale-1 ahead of
            // sale-2.
            Assert.Null(queue.Accept(bill with { Id = "sale-2" }, DateTimeOffset.Now));
            Assert.Equal(["sale-1", "sale-2"], queue.Snapshot().Items.Select(i => i.Id));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    /// <summary>Starts the agent stand-in in this process, with what the service hands the agent.</summary>
    private static IAgentProcess StartStandIn(AgentStart start)
    {
        var env = start.Environment;
        // Uses the port, token and the outgoing and state paths from the environment given to the
        // agent, plus a fixed phone number. It blocks on the async start because this starter
        // returns synchronously.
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

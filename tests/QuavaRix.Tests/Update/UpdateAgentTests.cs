/*
 * Runs the update agent through RunningAgent and talks to it over its pipe. The first test walks
 * one agent through hello, the start-up check and three published releases, moving the test clock
 * on two minutes before each check-now and polling status until the expected problem or ready
 * state appears. The second checks that the service install and uninstall commands fail with a
 * plain message when not on Windows.
 */
using QuavaRix.Update;
using QuavaRix.Update.Pipe;

namespace QuavaRix.Tests.Update;

public sealed class UpdateAgentTests
{
    /// <summary>
    /// The same licence proof RunningAgent saves, sent with hello.
    /// </summary>
    private static readonly UpdateCredentials Proof = new() { LicenseKey = "QX-TEST", LegacyToken = "legacy", MachineId = "machine", InstallId = "install" };

    [Fact]
    public async Task Answers_hello_and_checks_for_releases_on_check_now()
    {
        var (seed, keys) = RunningAgent.TestKey();
        await using var agent = await RunningAgent.StartAsync(keys);

        var hello = await agent.AskAsync(new PipeRequest { Op = "hello", Hello = new AppHello { AppVersion = "1.0.0", Started = true, Credentials = Proof } });
        // NoReleaseKey is false because the agent was started with the test's key.
        Assert.True(hello is { Ok: true, Status.NoReleaseKey: false });

        // At start it checks: the stand-in has nothing newer.
        var none = await agent.UntilAsync(new PipeRequest { Op = "status" }, r => r.Status!.LastCheckOk is not null);
        Assert.Null(none.Status!.Available);

        // A release whose signature does not verify is refused, and nothing is fetched.
        agent.Publish("2.1.0", seed, badSignature: true);
        agent.Clock.Now += TimeSpan.FromMinutes(2);
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "check-now" }))!.Accepted);
        var refused = await agent.UntilAsync(new PipeRequest { Op = "status" }, r => r.Status!.Problem?.Contains("refused") == true);
        Assert.Contains("does not verify", refused.Status!.Problem);
        // A release refused at the signature leaves nothing available.
        Assert.Null(refused.Status.Available);

        // One whose installer is not the one signed is downloaded and refused.
        agent.Publish("2.1.5", seed, badBytes: true);
        agent.Clock.Now += TimeSpan.FromMinutes(2);
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "check-now" }))!.Accepted);
        // The installer bytes swapped after signing fail the SHA-256 check after download.
        await agent.UntilAsync(new PipeRequest { Op = "status" }, r => r.Status!.Problem?.Contains("does not match the signed SHA-256") == true);

        // One signed with the test's key is downloaded, verified and staged; QuavaRix is open, so it waits.
        agent.Publish("2.2.0", seed);
        agent.Clock.Now += TimeSpan.FromMinutes(2);
        Assert.True((await agent.AskAsync(new PipeRequest { Op = "check-now" }))!.Accepted);
        var ready = (await agent.UntilAsync(new PipeRequest { Op = "status" }, r => r.Status!.Available?.State == "ready")).Status!.Available!;
        // 4096 is the size of the installer Publish writes; it waits for closed-or-tonight because
        // the agent sees QuavaRix as open.
        Assert.Equal(("2.2.0", 4096L, "closed-or-tonight"), (ready.Version, ready.Received, ready.InstallWhen));
        Assert.True(File.Exists(Path.Combine(agent.Paths.Staged, "2.2.0", "QuavaRix_Setup_v2.2.0.exe")));
    }

    [Fact]
    public void Service_commands_say_plainly_they_need_Windows()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        var error = new StringWriter();
        var before = Console.Error;
        // Standard error is captured to read the message and restored in the finally block.
        Console.SetError(error);
        try
        {
            Assert.Equal((int)NativeUpdateExit.Error, WindowsServiceHost.Install());
            Assert.Equal((int)NativeUpdateExit.Error, WindowsServiceHost.Uninstall());
        }
        finally { Console.SetError(before); }
        Assert.Contains("install-service needs Windows", error.ToString());
        Assert.Contains("uninstall-service needs Windows", error.ToString());
    }
}

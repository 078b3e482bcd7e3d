using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using QuavaRix.Stubs.Releases;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Tests.Update;

/// <summary>
/// The update agent as --console runs it (ServiceHost.ServeAsync with the stand-ins), in a folder of its own,
/// on a pipe of its own, against the release server stand-in; QuavaRix counts as open and the clock can be
/// moved on.
/// </summary>
internal sealed class RunningAgent : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task _run = Task.CompletedTask;

    private RunningAgent(string root) => Root = root;

    public string Root { get; }
    public UpdatePaths Paths { get; private set; } = null!;
    public ReleaseServerStandIn Releases { get; private set; } = null!;
    public UpdatePipeClient Pipe { get; private set; } = null!;
    public TestClock Clock { get; } = new(DateTimeOffset.Now);
    public int PrintHelperPort { get; } = FreePort();

    public static async Task<RunningAgent> StartAsync(ReleaseKeys keys, Func<AgentStart, IAgentProcess>? launchAgent = null)
    {
        var agent = new RunningAgent(Path.Combine(Path.GetTempPath(), "qx-update-" + Guid.NewGuid().ToString("N")));
        agent.Releases = await ReleaseServerStandIn.StartAsync(Path.Combine(agent.Root, "releases"));
        agent.Paths = new UpdatePaths(Path.Combine(agent.Root, "updates"));
        Directory.CreateDirectory(agent.Paths.Root);
        var settings = new Dictionary<string, object>
        {
            ["endpoint"] = agent.Releases.Endpoint,
            ["stand_ins"] = true,
            ["print_helper_port"] = agent.PrintHelperPort,
        };
        // The agent's script is named so the service has one to start; launchAgent starts it.
        if (launchAgent is not null) settings["whatsapp_script"] = Path.Combine(agent.Root, "agent", "agent.js");
        File.WriteAllText(agent.Paths.ConfigFile, JsonSerializer.Serialize(settings));
        var config = UpdateServiceConfig.Read(agent.Paths.ConfigFile);
        var env = ServiceHost.Environment(agent.Paths, config, keys, new FileUpdateLog(agent.Paths.Logs, echo: false))
            with { Clock = agent.Clock, Presence = new QuavaRixOpen() };
        // The licence proof QuavaRix would have handed over in an earlier hello.
        env.Credentials.Save(new UpdateCredentials { LicenseKey = "QX-TEST", LegacyToken = "legacy", MachineId = "machine", InstallId = "install" });
        var pipeName = "QuavaRix.Update.test-" + Guid.NewGuid().ToString("N")[..12];
        agent.Pipe = new UpdatePipeClient(pipeName);
        agent._run = ServiceHost.ServeAsync(env, config, pipeName, agent._stop.Token, launchAgent);
        await agent.UntilAsync(new PipeRequest { Op = "status" }, r => r.Status is not null);
        return agent;
    }

    /// <summary>Asks until the answer is as wanted (20 s at most).</summary>
    public async Task<PipeResponse> UntilAsync(PipeRequest request, Func<PipeResponse, bool> wanted)
    {
        for (var i = 0; ; i++)
        {
            if (_run.IsFaulted) await _run;
            if (await Pipe.SendAsync(request) is { Ok: true } answer && wanted(answer)) return answer;
            if (i == 200) throw new TimeoutException($"No wanted answer to \"{request.Op}\".");
            await Task.Delay(100);
        }
    }

    public Task<PipeResponse?> AskAsync(PipeRequest request) => Pipe.SendAsync(request);

    /// <summary>Puts a release in the stand-in's folder: the installer and its statement, signed with
    /// <paramref name="seed"/>; <paramref name="badSignature"/> breaks the signature, <paramref name="badBytes"/>
    /// swaps the installer for other bytes after signing.</summary>
    public void Publish(string version, byte[] seed, bool badSignature = false, bool badBytes = false)
    {
        var installer = Path.Combine(Releases.Folder, $"QuavaRix_Setup_v{version}.exe");
        File.WriteAllBytes(installer, System.Security.Cryptography.RandomNumberGenerator.GetBytes(4096));
        var statement = ReleaseStatement.ForFile(installer, version);
        var signature = Ed25519.Sign(seed, statement.ToSignedBytes());
        if (badSignature) signature[0] ^= 0xFF;
        if (badBytes) File.WriteAllBytes(installer, new byte[4096]);
        var key = TrustedKey.IdOf(Ed25519.PublicKeyFromSeed(seed));
        File.WriteAllText(Path.Combine(Releases.Folder, version + ".signed"), SignedRelease.Create(statement, key, signature).ToJson());
    }

    public static (byte[] Seed, ReleaseKeys Keys) TestKey()
    {
        var seed = Ed25519.NewSeed();
        return (seed, new ReleaseKeys([new TrustedKey(Ed25519.PublicKeyFromSeed(seed))]));
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        try { await _run; }
        finally
        {
            await Releases.DisposeAsync();
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { }
        }
    }

    internal sealed class TestClock(DateTimeOffset now) : IUpdateClock
    {
        public DateTimeOffset Now { get; set; } = now;
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
    }

    private sealed class QuavaRixOpen : IAppPresence
    {
        public bool IsQuavaRixRunning() => true;
    }
}

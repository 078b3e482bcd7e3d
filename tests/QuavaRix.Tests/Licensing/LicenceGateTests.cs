/*
 * Runs LicenceGate and LicenceApiClient over real HTTP against a local server started for each
 * test, plus one unreachable address. Each gate is built afresh around a shared
 * InMemoryLicenceStore, a fixed machine id and a FixedClock, so a later gate sees what an earlier
 * one saved, as a restart would. Recorder sits in front of LicenceHttp's handler and notes the
 * product named in each activation request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Licensing;
using QuavaRix.Stubs.LicenceServer;

namespace QuavaRix.Tests.Licensing;

/// <summary>
/// The licence check as the desktop runs it (AppComposition's LicenceApiClient over
/// LicenceHttp, StartupCoordinator's CheckLocalAsync then VerifyOnlineAsync), against the
/// licence-server stand-in that refuses every call.
/// </summary>
public sealed class LicenceGateTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The server is started in the field initialiser and disposed in Dispose, so each test gets
    /// its own server.
    /// </summary>
    private readonly LicenceServerStandIn _server = LicenceServerStandIn.Start();

    /// <summary>
    /// Products from the activation requests, in the order they were sent.
    /// </summary>
    private readonly List<string> _productsAsked = new();

    public void Dispose() => _server.Dispose();

    private string StandInApi => new Uri(_server.BaseAddress, "api/v1").ToString();

    private LicenceApiClient Api(string baseUrl)
    {
        var options = new LicenceServerOptions { BaseUrl = baseUrl };
        return new LicenceApiClient(
            new HttpClient(new Recorder(_productsAsked) { InnerHandler = LicenceHttp.CreateHandler(options) })
            {
                // Turns off HttpClient's default 100-second timeout for these calls.
                Timeout = Timeout.InfiniteTimeSpan,
            },
            options);
    }

    /// <summary>
    /// A null baseUrl points the gate at the local server.
    /// </summary>
    private LicenceGate Gate(ILicenceStore store, DateTimeOffset now, string? baseUrl = null) =>
        new(Api(baseUrl ?? StandInApi), store, new Machine(), new FixedClock(now));

    /// <summary>
    /// Builds a stored, activated licence that expires at the given moment, written in the
    /// round-trip "O" format.
    /// </summary>
    private static LicenceState Activated(DateTimeOffset expires, bool trial = false, int graceDays = 0) =>
        LicenceState.Empty with
        {
            Token = "stored-token",
            LicenceKey = "ABCDE-FGHIJ-KLMNO-PQRST",
            ShopName = "Test Shop",
            ExpiresAt = expires.ToString("O"),
            IsTrial = trial,
            OfflineGraceDays = graceDays,
        };

    [Fact]
    public async Task NeverActivatedPcIsLockedAndTheLockIsKept()
    {
        var store = new InMemoryLicenceStore();

        var first = await Gate(store, Now).CheckLocalAsync();
        // Even with the clock set three days back, the second check finds no activation and stays
        // locked, and the lock state has been saved to the store.
        var next = await Gate(store, Now.AddDays(-3)).CheckLocalAsync();

        Assert.Equal(LaunchDecision.Locked, first.Decision);
        Assert.Equal(LaunchDecision.Locked, next.Decision);
        Assert.True(store.Saves > 0);
        Assert.False(store.State.IsActivated);
    }

    [Fact]
    public async Task RefusedActivationSavesNothingAfterTryingBothProducts()
    {
        var store = new InMemoryLicenceStore();

        var result = await Gate(store, Now).ActivateAsync("ABCDE-FGHIJ-KLMNO-PQRST", "Test Shop");

        Assert.Equal(ActivationOutcome.InvalidKey, result.Outcome);
        // After the first product is refused, the gate asks again for the other, in this order,
        // and saves nothing when both fail.
        Assert.Equal([LicenceProducts.SingleCounter, LicenceProducts.MultiCounter], _productsAsked);
        Assert.Equal(0, store.Saves);
        Assert.False(store.State.IsActivated);
    }

    /// <summary>
    /// A plain or trial licence that ended a day ago is locked with its own status, and a licence
    /// 31 days past expiry still locks even with 30 days' grace.
    /// </summary>
    [Theory]
    [InlineData(false, -1, 0, LicenceStatus.Expired)]
    [InlineData(true, -1, 0, LicenceStatus.TrialExpired)]
    [InlineData(false, -31, 30, LicenceStatus.Expired)]
    public async Task LocalRulesLockAnEndedLicence(bool trial, int expiredDays, int graceDays, LicenceStatus status)
    {
        var store = new InMemoryLicenceStore(Activated(Now.AddDays(expiredDays), trial, graceDays));

        var result = await Gate(store, Now).CheckLocalAsync();

        Assert.Equal(LaunchDecision.Locked, result.Decision);
        Assert.Equal(status, result.Local.Status);
    }

    [Fact]
    public async Task ClockSetBackBehindItsHighWaterMarkIsCaught()
    {
        var store = new InMemoryLicenceStore(Activated(Now.AddDays(10)));
        // A check at 20 days ahead raises the stored high-water mark past the 10-day expiry.
        await Gate(store, Now.AddDays(20)).CheckLocalAsync();

        var result = await Gate(store, Now).CheckLocalAsync();

        // The later check trusts the higher mark rather than its own clock, so the licence counts
        // as expired and locks.
        Assert.Equal(Now.AddDays(20), result.Local.TrustedNow);
        Assert.Equal(LaunchDecision.Locked, result.Decision);
    }

    [Fact]
    public async Task StandInRefusalOfTheOnlineCheckLocks()
    {
        var store = new InMemoryLicenceStore(Activated(Now.AddDays(30)));
        var gate = Gate(store, Now);
        Assert.True((await gate.CheckLocalAsync()).IsUnlocked);

        var result = await gate.VerifyOnlineAsync();

        // A refusal from the server locks at once, clears the activation from the store and keeps
        // LicenceSuspended as the reason for the lock.
        Assert.Equal(LaunchDecision.Locked, result.Decision);
        Assert.Equal(OnlineOutcome.Locked, result.Online);
        Assert.False(store.State.IsActivated);
        Assert.Equal(LockReason.LicenceSuspended, store.State.KeptLock);
    }

    [Fact]
    public async Task UnreachableServerKeepsTheLocalAnswer()
    {
        var store = new InMemoryLicenceStore(Activated(Now.AddDays(30)));
        var gate = Gate(store, Now, $"http://127.0.0.1:{ClosedPort()}/api/v1");
        Assert.True((await gate.CheckLocalAsync()).IsUnlocked);

        // Failing to connect counts as offline, which keeps both the local unlock and the
        // activation.
        var result = await gate.VerifyOnlineAsync();

        Assert.Equal(LaunchDecision.Unlocked, result.Decision);
        Assert.Equal(OnlineOutcome.Offline, result.Online);
        Assert.True(store.State.IsActivated);
    }

    [Fact]
    public async Task PairingCodeForAPhoneIsRefused()
    {
        var result = await Api(StandInApi).RequestPairingCodeAsync("stored-token");

        Assert.False(result.IsOk);
        // The refusal comes back as an error result with status 403 rather than as an exception.
        Assert.Equal(403, result.Error.StatusCode);
    }

    [Fact]
    public void TheLicenceServerIsTheBuildsAndNoSettingMovesIt()
    {
        Environment.SetEnvironmentVariable("QUAVARIX_CLOUD_URL", StandInApi);
        try
        {
            // Even with the environment variable set, the options use the built-in production
            // address.
            Assert.Equal(CloudAddress.Production + "/api/v1", new LicenceServerOptions().BaseUrl);
            // A fresh load of QuavaRix.Core, as at a new start, reads its address anew.
            var start = new System.Runtime.Loader.AssemblyLoadContext("start", isCollectible: true);
            // Loading QuavaRix.Core again into a collectible context re-runs its static setup
            // while the variable is still set, and ApiV1 there must equal the one already loaded.
            var address = start.LoadFromAssemblyPath(typeof(CloudAddress).Assembly.Location).GetType(typeof(CloudAddress).FullName!)!;
            Assert.Equal(CloudAddress.ApiV1, address.GetProperty(nameof(CloudAddress.ApiV1))!.GetValue(null));
            start.Unload();
        }
        finally
        {
            // Clears the variable whether or not the asserts pass, so it cannot reach other tests.
            Environment.SetEnvironmentVariable("QUAVARIX_CLOUD_URL", null);
        }
    }

    private static int ClosedPort()
    {
        // Binding to port 0 lets the system pick a free loopback port, and stopping the listener
        // leaves nothing listening there, so connections to it fail.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class Machine : IMachineIdentity
    {
        public string GetMachineId() => "TEST-MACHINE";
    }

    /// <summary>Notes the product of each activation the client sends.</summary>
    private sealed class Recorder(List<string> products) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only activation requests are inspected; every request is then passed on unchanged.
            if (request.RequestUri!.AbsolutePath.EndsWith("/activate", StringComparison.Ordinal))
            {
                // Reads the product field from the JSON body before the request is forwarded.
                using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
                products.Add(body.RootElement.GetProperty("product").GetString()!);
            }

            return await base.SendAsync(request, ct);
        }
    }
}

/*
 * Runs a main counter host on loopback with a fresh self-signed certificate and drives tills
 * against it as the desktop does: discovery, pairing, connecting, writes through a till-side
 * database, the legacy line protocol, update fetches, licence seats and reconnects. Start builds
 * base options with OS-chosen ports and no beacon, and each test changes them with a
 * with-expression. Paired opens a pairing window, pairs, and returns the TillConnection that a
 * TillClient takes. Each test creates and disposes its own shop database and host, and
 * CuttableLine relays TCP between a till and the host so a test can drop the connection partway
 * through a call.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Counters;
using QuavaRix.Counters.Host;
using QuavaRix.Counters.Till;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Counters;

/// <summary>A main counter on loopback and its tills, called as the desktop's MainCounterService and RoleViewModel call them.</summary>
public sealed class MainCounterTests
{
    /// <summary>
    /// The version both the host and the paired tills report; a till connecting with another
    /// version is refused.
    /// </summary>
    private const string Version = "2.4.0";

    [Fact]
    public async Task A_till_finds_the_main_counter_and_pairs_only_with_the_open_code()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // The beacon goes to a free UDP port on loopback, and the listener starts before the host
        // so it is already waiting when beacons go out.
        var beacon = new IPEndPoint(IPAddress.Loopback, FreeUdpPort());
        var listening = Discovery.ListenAsync(TimeSpan.FromSeconds(1.5), beacon);
        await using var host = Start(database, o => o with { Beacon = true, BeaconTarget = beacon });

        // Exactly one main counter must be heard within the 1.5 second listening window, carrying
        // the host's port and certificate fingerprint.
        var main = Assert.Single(await listening);
        Assert.Equal(host.Port, main.V2Port);
        Assert.Equal(host.Fingerprint, main.Fingerprint);
        var hello = await TillPairing.HelloAsync(main.Address, host.Port);
        // No window has been opened yet, so hello reports pairing as closed and a pair attempt
        // gets the not-waiting message.
        Assert.False(hello!.PairingOpen);
        var closed = await Assert.ThrowsAsync<MainCounterRefusedException>(() => Pair(host, "123456", "m-1"));
        Assert.Equal(PairingWindow.NotWaitingMessage, closed.Message);

        var (code, _) = host.Hub.Pairing.Open(host.Hub.Now);
        Assert.True((await TillPairing.HelloAsync(main.Address, host.Port))!.PairingOpen);
        // Picks a code that cannot match the open one: 222222 if the window's code happens to be
        // 111111, otherwise 111111.
        var wrong = await Assert.ThrowsAsync<MainCounterRefusedException>(() => Pair(host, code == "111111" ? "222222" : "111111", "m-1"));
        Assert.Equal(PairingWindow.WrongCodeMessage, wrong.Message);
        var paired = await Pair(host, code, "m-1");

        Assert.Equal(host.Fingerprint, paired.Fingerprint);
        // A successful pair registers the till as the single active counter, under the same id the
        // pairing returned.
        Assert.Equal(paired.CounterId, Assert.Single(database.Read(CounterRegistry.Active)).CounterId);
    }

    [Fact]
    public async Task A_sale_written_at_the_till_is_in_the_main_counters_database()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        await using var host = Start(database);
        var remoteCommits = 0;
        // The handler may run on a host thread, so it counts with Interlocked and the check reads
        // with Volatile.
        host.Hub.RemoteCommitted += (_, _) => Interlocked.Increment(ref remoteCommits);
        await using var till = new TillClient(await Paired(host, "m-1"));
        var session = await till.ConnectAsync();
        // This database runs its sessions over the TillClient rather than a local file, so its
        // writes land on the main counter.
        var tillDatabase = new AgroDatabase(till, new CounterIdentity(session.CounterId, session.Tag, session.Name));

        // Write is a synchronous call, so it runs on a pool thread instead of blocking the test's
        // async flow.
        await Task.Run(() => tillDatabase.Write(s => s.Execute(
            "INSERT INTO sales (invoice_number, sale_date, total, created_at) VALUES (@number, @at, 150, @at)",
            new { number = "INV-C1-1", at = "2025-01-02 10:00:00" })));

        Assert.Equal(150.0, database.Read(s => s.Scalar("SELECT total FROM sales WHERE invoice_number = 'INV-C1-1'")));
        Assert.Equal(1L, await Task.Run(() => tillDatabase.Read(s => s.Scalar("SELECT COUNT(*) FROM sales"))));
        // The host also records which counter made the commit, and RemoteCommitted fires once for
        // the one write.
        Assert.Equal(session.CounterId, database.Read(s => s.Scalar("SELECT counter_id FROM v2_counter_commits")));
        Assert.Equal(1, Volatile.Read(ref remoteCommits));
    }

    [Fact]
    public async Task The_main_counter_renames_and_revokes_a_till()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        await using var host = Start(database);
        var connection = await Paired(host, "m-1");
        await using var till = new TillClient(connection);
        var session = await till.ConnectAsync();

        // A new client on the same connection sees the new name and tag at connect; after Revoke
        // the same token is refused as not paired.
        host.Hub.Rename(session.CounterId, "Front desk", "F1");
        await using (var again = new TillClient(connection))
        {
            var renamed = await again.ConnectAsync();
            Assert.Equal(("Front desk", "F1"), (renamed.Name, renamed.Tag));
        }
        host.Hub.Revoke(session.CounterId);

        await using var revoked = new TillClient(connection);
        var refused = await Assert.ThrowsAsync<MainCounterRefusedException>(() => revoked.ConnectAsync());
        Assert.Equal(LanErrors.NotPaired, refused.Code);
    }

    [Fact]
    public async Task A_1x_till_is_served_on_the_legacy_listener_when_it_is_on()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // The legacy listener is switched on, and a pairing window is opened because the 1.x pair
        // request below needs its code.
        await using var host = Start(database, o => o with { Legacy = true });
        var (code, _) = host.Hub.Pairing.Open(host.Hub.Now);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, host.LegacyPort!.Value);
        using var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
        // Replies are read line by line, so each request is written as one JSON line ending in \n
        // and flushed at once.
        var writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // Sends one request line, reads one reply line, fails with the reply's JSON text unless ok
        // is true, and returns its result.
        async Task<JsonNode?> Ask(JsonObject request)
        {
            await writer.WriteLineAsync(request.ToJsonString());
            var reply = JsonNode.Parse((await reader.ReadLineAsync())!)!;
            Assert.True((bool)reply["ok"]!, reply.ToJsonString());
            return reply["result"];
        }

        // The 1.x order is pair for a token, handshake with that token, then insert, whose result
        // is the new row id that the query uses as its where argument.
        var token = (string)(await Ask(new() { ["id"] = "1", ["op"] = "pair", ["code"] = code, ["counter"] = "Old till" }))!["token"]!;
        await Ask(new() { ["id"] = "2", ["op"] = "handshake", ["protocol"] = 2, ["token"] = token });
        var id = (long)(await Ask(new()
        {
            ["id"] = "3", ["op"] = "insert", ["table"] = "sales",
            ["values"] = new JsonObject { ["invoice_number"] = "INV-T-1", ["sale_date"] = "2025-01-02", ["total"] = 90, ["created_at"] = "2025-01-02" },
        }))!;
        var rows = (await Ask(new()
        {
            ["id"] = "4", ["op"] = "query", ["table"] = "sales", ["columns"] = new JsonArray("invoice_number"),
            ["where"] = "id = ?", ["whereArgs"] = new JsonArray(id),
        }))!.AsArray();

        Assert.Equal("INV-T-1", (string)rows.Single()!["invoice_number"]!);
        Assert.True(host.LegacyEnabled);
        // The main counter tags the inserted row with its counter, and that counter is recorded
        // with the legacy protocol.
        Assert.Equal("legacy", database.Read(s => s.Scalar(
            "SELECT c.protocol FROM v2_counter_origin o JOIN v2_counters c ON c.counter_id = o.counter_id WHERE o.tbl = 'sales' AND o.row_id = @id", new { id })));
    }

    [Fact]
    public async Task A_till_fetches_an_update_from_the_main_counter()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // The installer is one chunk plus 1000 bytes, so the fetch needs more than one chunk to
        // get it all.
        var setup = RandomNumberGenerator.GetBytes(TillUpdateFetch.ChunkBytes + 1000);
        // The release JSON gives the installer's size and lowercase hex SHA-256, which the fetched
        // file is checked against below.
        var release = new JsonObject
        {
            ["product"] = "quavarix", ["version"] = "2.5.0", ["file"] = "QuavaRix-Setup-2.5.0.exe",
            ["size"] = setup.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(setup)),
        }.ToJsonString();
        await using var host = Start(database, updates: new Shelf(new MainCounterRelease("2.5.0", release, "Notes", setup.Length), setup));
        var folder = Directory.CreateTempSubdirectory("quavarix-update-").FullName;

        var fetched = await TillUpdateFetch.FetchAsync(await Paired(host, "m-1"), "2.5.0", folder);

        var signed = JsonNode.Parse(fetched.SignedReleaseJson)!;
        Assert.Equal(Path.Combine(folder, "QuavaRix-Setup-2.5.0.exe"), fetched.Path);
        Assert.Equal((long)signed["size"]!, new FileInfo(fetched.Path).Length);
        Assert.Equal((string)signed["sha256"]!, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(fetched.Path))));
        // The temporary download folder is removed with everything in it.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task A_till_on_another_version_is_told_which_side_to_update()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        await using var host = Start(database);
        var connection = await Paired(host, "m-1");

        // Only the app version differs from the paired connection; the till is told to update this
        // PC, and the host keeps the refusal in its Refused list.
        await using var older = new TillClient(connection with { AppVersion = "2.3.9" });
        var refused = await Assert.ThrowsAsync<MainCounterRefusedException>(() => older.ConnectAsync());

        Assert.Equal(LanErrors.UpdateThisPc, refused.Code);
        Assert.Equal(LanErrors.UpdateThisPc, Assert.Single(host.Hub.Refused).Code);
    }

    [Fact]
    public async Task A_sale_whose_answer_was_lost_is_asked_for_again_and_saved_once()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        await using var host = Start(database);
        // The till connects through the relay; the first remote commit cuts every relayed
        // connection once, so the sale's reply is lost and the till must ask again.
        using var line = new CuttableLine(host.Port);
        var cut = 0;
        host.Hub.RemoteCommitted += (_, _) => { if (Interlocked.Exchange(ref cut, 1) == 0) line.Cut(); };
        await using var till = new TillClient(await Paired(host, "m-1") with { Port = line.Port });
        var session = await till.ConnectAsync();
        var tillDatabase = new AgroDatabase(till, new CounterIdentity(session.CounterId, session.Tag, session.Name));

        await Task.Run(() => tillDatabase.Write(s => s.Execute(
            "INSERT INTO sales (invoice_number, sale_date, total, created_at) VALUES ('INV-C1-9', '2025-01-02', 80, '2025-01-02')")));

        // cut at 1 shows the line really was cut, and a single INV-C1-9 row shows the repeated
        // request did not save the sale twice.
        Assert.Equal(1, cut);
        Assert.Equal(1L, database.Read(s => s.Scalar("SELECT COUNT(*) FROM sales WHERE invoice_number = 'INV-C1-9'")));
    }

    [Fact]
    public async Task Tills_keep_to_the_seats_the_licence_includes()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // The lambda reads this variable on each check, so reassigning it later changes the
        // licence the running host sees.
        var licence = new CounterHostLicence("Test Shop", true, "quavarix", 2);
        await using var host = Start(database, licence: () => licence);
        var first = await Paired(host, "m-1");

        // With this licence a second till is refused at pairing with SeatLimitReached.
        var full = await Assert.ThrowsAsync<MainCounterRefusedException>(() => Paired(host, "m-2"));
        // Switching the product to the single-counter one makes even the already paired till's
        // connect fail.
        licence = licence with { Product = CounterHostLicence.SingleCounterProduct };
        await using var till = new TillClient(first);
        var single = await Assert.ThrowsAsync<MainCounterRefusedException>(() => till.ConnectAsync());

        Assert.Equal(LanErrors.SeatLimitReached, full.Code);
        Assert.Equal(LanErrors.SingleCounterLicence, single.Code);
    }

    [Fact]
    public async Task A_till_cannot_attach_a_file_on_the_main_counter()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        await using var host = Start(database);
        await using var till = new TillClient(await Paired(host, "m-1"));
        var session = await till.ConnectAsync();
        var tillDatabase = new AgroDatabase(till, new CounterIdentity(session.CounterId, session.Tag, session.Name));

        // ATTACH is refused at the main counter as main-counter-only, and the refusal surfaces
        // from the till's write.
        var refused = await Assert.ThrowsAsync<MainCounterRefusedException>(() => Task.Run(() =>
            tillDatabase.Write(s => s.Execute("ATTACH DATABASE 'elsewhere.db' AS elsewhere"))));

        Assert.Equal(LanErrors.MainCounterOnly, refused.Code);
    }

    [Fact]
    public async Task A_start_refused_on_a_busy_legacy_port_frees_the_counter_port()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // The busy listener holds a port, so a start whose legacy listener asks for that port
        // throws.
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var port = FreeTcpPort();

        Assert.Throws<SocketException>(() => Start(database,
            o => o with { Port = port, Legacy = true, LegacyPort = ((IPEndPoint)busy.LocalEndpoint).Port }));
        // Starting again on the same counter port works only if the failed start let go of it.
        await using var host = Start(database, o => o with { Port = port });

        Assert.Equal(port, host.Port);
    }

    [Fact]
    public async Task A_till_rides_out_a_main_counter_restart_and_reconnects()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        var certificate = Certificate();
        // The same certificate is kept for the restart so the fingerprint the till holds still
        // matches; this host is disposed by hand below, not by a using.
        var host = Start(database, certificate: certificate);
        var port = host.Port;
        await using var till = new TillClient(await Paired(host, "m-1"),
            new TillClientOptions { ReconnectInterval = TimeSpan.FromMilliseconds(50) });
        // Continuations run asynchronously so that completing the task from the Reconnected
        // handler does not run the rest of the test inside that handler.
        var reconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        till.Reconnected += (_, _) => reconnected.TrySetResult();
        await till.ConnectAsync();

        await host.DisposeAsync();
        // Several reconnect attempts meet the closed port while the main counter is down.
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        // The new host listens on the old port, which the till's reconnect attempts keep trying
        // every 50 ms.
        await using var restarted = Start(database, o => o with { Port = port }, certificate: certificate);

        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(till.IsConnected);
    }

    // ------------------------------------------------------------------ the rig

    private static MainCounterHost Start(AgroDatabase database,
        Func<MainCounterHostOptions, MainCounterHostOptions>? adjust = null, IMainCounterUpdates? updates = null,
        Func<CounterHostLicence?>? licence = null, X509Certificate2? certificate = null)
    {
        // Port 0 for both listeners lets the OS pick free ports, and the beacon stays off unless a
        // test turns it on.
        var options = new MainCounterHostOptions
        {
            Hub = new CounterHubOptions { AppVersion = Version, Updates = updates },
            ListenAddress = IPAddress.Loopback,
            Port = 0,
            LegacyPort = 0,
            Beacon = false,
        };
        // adjust changes the base options when given; without a licence the host gets one with 5
        // for its last value.
        return MainCounterHost.Start(database, certificate ?? Certificate(), adjust?.Invoke(options) ?? options,
            licence ?? (() => new CounterHostLicence("Test Shop", true, "quavarix", 5)));
    }

    /// <summary>The counter's identity, as its caller hands it over: a self-signed certificate.</summary>
    private static X509Certificate2 Certificate()
    {
        // A P-256 ECDSA key signs a certificate for the LAN server name, valid from a day before
        // now to a day after.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + LanProtocol.ServerName, key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Both the key and the made certificate are disposed on return, so the certificate is
        // exported as PFX and loaded back as one that carries its own private key.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Pairs as a till named Till with this test's app version and the schema's compat level.
    /// </summary>
    private static Task<PairingResult> Pair(MainCounterHost host, string code, string machineId) =>
        TillPairing.PairAsync("127.0.0.1", host.Port, pairingCode: code, machineId: machineId,
            tillName: "Till", appVersion: Version, schemaVersion: V2Schema.CompatLevel);

    /// <summary>A till paired through an open window, as the till keeps it.</summary>
    private static async Task<TillConnection> Paired(MainCounterHost host, string machineId)
    {
        // Each call opens a fresh pairing window and keeps the host's fingerprint and the issued
        // token, which is what a TillClient connects with.
        var (code, _) = host.Hub.Pairing.Open(host.Hub.Now);
        var paired = await Pair(host, code, machineId);
        return new TillConnection("127.0.0.1", host.Port, paired.Fingerprint, paired.Token, machineId, Version, V2Schema.CompatLevel);
    }

    private static int FreeTcpPort()
    {
        // Port 0 lets the OS pick, and the probe is closed on return so the port can be bound
        // again.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>The shop's network between a till and the main counter, which the test can cut.</summary>
    private sealed class CuttableLine : IDisposable
    {
        /// <summary>
        /// _open holds both ends of every relayed connection so that Cut can close them all at
        /// once.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _open = [];

        public CuttableLine(int mainPort)
        {
            _listener.Start();
            // Accepts tills until the listener is stopped, which ends the loop through the caught
            // exception.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient till;
                    try { till = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
                    var main = new TcpClient();
                    await main.ConnectAsync(IPAddress.Loopback, mainPort);
                    // Locked because Cut runs on another thread while new connections are being
                    // added.
                    lock (_open) _open.AddRange([till, main]);
                    // Copies run in both directions; when one direction ends, the other side's
                    // client is disposed, so closing either end closes the pair.
                    _ = till.GetStream().CopyToAsync(main.GetStream()).ContinueWith(_ => main.Dispose());
                    _ = main.GetStream().CopyToAsync(till.GetStream()).ContinueWith(_ => till.Dispose());
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Cut()
        {
            lock (_open) { _open.ForEach(c => c.Dispose()); _open.Clear(); }
        }

        public void Dispose()
        {
            // The listener stops first so no new connection is relayed after the cut.
            _listener.Stop();
            Cut();
        }
    }

    /// <summary>The installers on the main counter: one release.</summary>
    private sealed class Shelf(MainCounterRelease release, byte[] setup) : IMainCounterUpdates
    {
        /// <summary>
        /// Returns the release only for its exact version, otherwise null.
        /// </summary>
        public MainCounterRelease? Find(string? version) => version == release.Version ? release : null;
        /// <summary>
        /// Each call gets a new read-only stream over the same bytes, starting at the first byte.
        /// </summary>
        public Stream OpenSetup(string version) => new MemoryStream(setup, writable: false);
    }
}

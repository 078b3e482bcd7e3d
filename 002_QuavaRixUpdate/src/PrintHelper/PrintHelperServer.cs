using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaRix.Update.PrintHelper;

/// <summary>The bridge's listener and the only code that interprets network bytes. Bound to
/// IPv4 loopback explicitly — never "any", which on a computer with a DHCP range or a VPN is
/// the same as publishing the printer — with ExclusiveAddressUse so that no second process
/// can come to own the port the browser's pairing is keyed to.</summary>
public sealed class PrintHelperServer
{
    private readonly PrintHelperOptions _options;
    private readonly PrintHelperHandler _handler;
    private readonly IUpdateLog _log;
    private TcpListener? _listener;

    public PrintHelperServer(PrintHelperOptions options, PrintHelperHandler handler, IUpdateLog log)
    {
        _options = options;
        _handler = handler;
        _log = log;
    }

    /// <summary>The port actually bound, once Start succeeds.</summary>
    public int Port { get; private set; }

    public void Start(int? port = null)
    {
        // Passing port 0 lets the operating system choose a free port; Port below then reports the
        // real one.
        _listener = new TcpListener(IPAddress.Loopback, port ?? _options.Port);
        _listener.Server.ExclusiveAddressUse = true;
        _listener.Start(16);
        // Read back from the endpoint because the requested port may have been 0.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _handler.Port = Port;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = _listener ?? throw new InvalidOperationException("Start the print helper first.");
        using var slots = new SemaphoreSlim(_options.MaxConnections);
        using var stop = cancellationToken.Register(listener.Stop);
        var running = new List<Task>();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A slot is taken before the accept, not after it: the operating system's
                // own backlog is then the queue, and an idle browser cannot occupy a worker
                // by opening a connection. Losing the connection once the stop is requested
                // is deliberate — the service is going down anyway, and by what path the port
                // was released is no one's concern.
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                TcpClient client;
                // A failed accept gives its slot back before rethrowing, so the semaphore count
                // stays equal to live connections.
                try { client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false); }
                catch { slots.Release(); throw; }
                // Completed tasks are pruned on each accept so the list holds at most
                // MaxConnections unfinished entries.
                running.RemoveAll(t => t.IsCompleted);
                running.Add(Task.Run(async () =>
                {
                    try { await ServeAsync(client, cancellationToken).ConfigureAwait(false); }
                    finally { client.Dispose(); slots.Release(); }
                }, CancellationToken.None));
            }
        }
        catch (Exception ex) when ((ex is OperationCanceledException or ObjectDisposedException or SocketException)
                                   && cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            listener.Stop();
            // A connection that is still reading or writing when the process is told to go
            // must not be left to the runtime's mercy, so the accepted ones are waited out —
            // their cancellation is, after all, the same one that stopped the listener.
            await Task.WhenAll(running).ConfigureAwait(false);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers reading, handling's write and the drain together, so a slow client
        // is cut off after ReadTimeout in total.
        deadline.CancelAfter(_options.ReadTimeout);
        try
        {
            // The listener is bound to loopback, so this cannot be false — but the port is
            // reachable, and a handler that trusts its socket because "only local code can be
            // here" is one binding change away from exactly the problem we are solving.
            if (client.Client.RemoteEndPoint is not IPEndPoint { Address: var peer } || !IPAddress.IsLoopback(peer))
                return;
            var stream = client.GetStream();
            var (request, refusal) = await ReadAsync(stream, deadline.Token).ConfigureAwait(false);
            // The handler runs on the pool with CancellationToken.None: once a request is admitted
            // it is handled even if the deadline fires.
            var response = refusal ?? await Task.Run(() => _handler.Handle(request!), CancellationToken.None).ConfigureAwait(false);
            await WriteAsync(stream, response, deadline.Token).ConfigureAwait(false);
            // A refusal can leave request bytes this program never read. Disposing the socket
            // with those unread makes the operating system answer with a reset, which can cost
            // the client the reply it has not read yet. A bounded drain (one second, at most
            // twice the admitted body size) lets the connection close in order instead.
            if (refusal is not null)
            {
                // Our own FIN goes out before the drain, so a client mid-upload of a
                // declared-and-admitted body sees an orderly half-close rather than a
                // refused connection, and still receives the reply it is reading.
                client.Client.Shutdown(SocketShutdown.Send);
                using var linger = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                linger.CancelAfter(TimeSpan.FromSeconds(1));
                var sink = new byte[8192];
                var dropped = 0;
                // With the default 512 KB ceiling this stops after about 1 MB discarded, even if
                // the second's linger has not run out.
                while (dropped < _options.MaxBodyBytes * 2)
                {
                    var got = await stream.ReadAsync(sink, linger.Token).ConfigureAwait(false);
                    if (got == 0) break;
                    dropped += got;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A client that closed early, or a deadline. Nothing to answer.
        }
        catch (Exception ex)
        {
            _log.Info("A print helper request failed: " + ex.Message);
        }
        finally
        {
            deadline.Dispose();
        }
    }

    internal async Task<(HelperRequest? Request, HelperResponse? Refusal)> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[_options.MaxHeaderBytes];
        var filled = 0;
        var end = -1;
        while (end < 0)
        {
            // A full buffer with no blank line means the headers exceed MaxHeaderBytes; 431 is
            // returned without reading further.
            if (filled == buffer.Length) return (null, Plain(431, "Request headers too large"));
            var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            // A peer that closes before finishing its headers gets no answer; the IOException is
            // swallowed in ServeAsync.
            if (read == 0) throw new IOException("closed");
            filled += read;
            // The whole filled span is searched each time, so a terminator split across two reads
            // is still found.
            end = buffer.AsSpan(0, filled).IndexOf("\r\n\r\n"u8);
        }
        var text = Encoding.ASCII.GetString(buffer, 0, end);
        var lines = text.Split("\r\n");
        var line = lines[0].Split(' ');
        if (line.Length != 3
            || !line[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || line[0].Length is > 10 or 0
            || !line[1].StartsWith('/'))
        {
            return (null, Plain(400, "Bad request"));
        }
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in lines.Skip(1))
        {
            var colon = field.IndexOf(':');
            if (colon <= 0) return (null, Plain(400, "Bad header"));
            // Names are lowercased so repeats differing only in case are caught by the duplicate
            // check.
            var name = field[..colon].Trim().ToLowerInvariant();
            var value = field[(colon + 1)..].Trim();
            if (headers.ContainsKey(name))
            {
                // Repeating any of these yields one of two answers for one request — the
                // one a proxy keeps and the one this program keeps — and that ambiguity is
                // exactly what request smuggling is made of.
                if (name is "host" or "origin" or "content-length" or "authorization" or "transfer-encoding")
                    return (null, Plain(400, "Repeated header"));
                // Other repeated fields are joined with ", ", the HTTP list form.
                headers[name] += ", " + value;
            }
            else headers[name] = value;
        }
        // Any Transfer-Encoding is refused, whatever its value, so the body length comes only from
        // Content-Length.
        if (headers.ContainsKey("transfer-encoding"))
            return (null, Plain(501, "Chunked bodies are not accepted"));
        var length = 0;
        // NumberStyles.None rejects signs, spaces and separators; a value beyond int range fails
        // to parse and is a 400. No header means an empty body.
        if (headers.TryGetValue("content-length", out var declared)
            && (!int.TryParse(declared, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0))
            return (null, Plain(400, "Bad length"));
        // Refused before the body is read: 512 KB is far past anything a counter prints,
        // and a body we never admitted is memory we never owned.
        if (length > _options.MaxBodyBytes) return (null, Plain(413, "Request too large"));
        var body = new byte[length];
        // Body bytes that arrived with the headers are copied first; bytes beyond the declared
        // length are left unread in the buffer.
        var have = Math.Min(filled - (end + 4), length);
        Array.Copy(buffer, end + 4, body, 0, have);
        while (have < length)
        {
            var read = await stream.ReadAsync(body.AsMemory(have), cancellationToken).ConfigureAwait(false);
            if (read == 0) throw new IOException("closed");
            have += read;
        }
        return (new(line[0], line[1], headers, body), null);
    }

    private static async Task WriteAsync(Stream stream, HelperResponse response, CancellationToken cancellationToken)
    {
        var head = new StringBuilder();
        head.Append(CultureInfo.InvariantCulture, $"HTTP/1.1 {response.Status} {Reason(response.Status)}\r\n");
        foreach (var (name, value) in response.Headers) head.Append(name).Append(": ").Append(value).Append("\r\n");
        // Content-Length and Connection: close are always added here, so each connection carries
        // exactly one response.
        head.Append(CultureInfo.InvariantCulture, $"Content-Length: {response.Body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(response.Body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refusals share these headers so no browser or proxy caches an error reply.
    /// </summary>
    private static HelperResponse Plain(int status, string text) => new(
        status,
        [ new KeyValuePair<string, string>("Content-Type", "text/plain; charset=utf-8"),
          new KeyValuePair<string, string>("Cache-Control", "no-store") ],
        Encoding.UTF8.GetBytes(text));

    private static string Reason(int status) => status switch
    {
        200 => "OK", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized",
        403 => "Forbidden", 404 => "Not Found", 413 => "Content Too Large",
        415 => "Unsupported Media Type", 421 => "Misdirected Request", 429 => "Too Many Requests",
        431 => "Request Header Fields Too Large", 501 => "Not Implemented", 502 => "Bad Gateway",
        _ => "Status",
    };
}

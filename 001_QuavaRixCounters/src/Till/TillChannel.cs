/*
 * Holds one TLS connection from a till to the main counter and carries JSON requests, replies and
 * pushes over it. OpenAsync connects within a deadline, checks the server certificate against the
 * pin and starts a background read loop. RequestAsync gives each body a fresh id, parks a
 * completion source in _pending and writes the frame under the _write semaphore. The read loop
 * hands frames carrying "push" to the push callback and completes the waiter whose id matches.
 * Close is the shutdown path used by the loop, by failed or timed-out requests and by
 * DisposeAsync.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Counters.Wire;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Counters.Till;

/// <summary>
/// An open connection to the main counter, over TLS pinned to one certificate.
///
/// Frames are written one at a time, since writing a second frame while the first is still
/// travelling would mix the two. Replies are paired with their requests by id.
/// </summary>
internal sealed class TillChannel : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly SslStream _stream;
    /// <summary>
    /// Admits one writer at a time; RequestAsync holds it only while writing the frame, not while
    /// it waits for the reply.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by id. The read loop removes an entry when its reply
    /// arrives, RequestAsync removes it on write failure or timeout, and Close clears them all.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly Action<JsonElement> _onPush;
    private readonly Action<TillChannel, string> _onClosed;
    private long _nextId;
    /// <summary>
    /// 0 while open and 1 once Close has run; it is changed only through Interlocked.Exchange.
    /// </summary>
    private int _closed;
    private Task? _reading;

    private TillChannel(TcpClient client, SslStream stream, string fingerprint,
                        Action<JsonElement> onPush, Action<TillChannel, string> onClosed)
    {
        _client = client;
        _stream = stream;
        Fingerprint = fingerprint;
        _onPush = onPush;
        _onClosed = onClosed;
    }

    /// <summary>The fingerprint the main counter actually presented.</summary>
    public string Fingerprint { get; }

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>
    /// Connects and checks, before any secret leaves this machine, that what answered is the
    /// device that was paired.
    /// </summary>
    public static async Task<TillChannel> OpenAsync(
        string host, int port, string? pinnedFingerprint, TimeSpan connectTimeout,
        Action<JsonElement>? onPush = null, Action<TillChannel, string>? onClosed = null,
        CancellationToken ct = default)
    {
        var client = new TcpClient { NoDelay = true, ReceiveBufferSize = 64 * 1024, SendBufferSize = 64 * 1024 };
        // Set by ValidateServer during the handshake and read once the handshake succeeds, to
        // become Fingerprint.
        string? seen = null;
        SslStream stream;
        try
        {
            // The linked source fires on the caller's token or after connectTimeout and covers
            // both the TCP connect and the TLS handshake; either kind of cancellation is reported
            // as a timeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(connectTimeout);
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);

            stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,

                // The pin is the whole of the trust decision: the device's certificate is not
                // issued by anything, so asking what authority signed it could only ever
                // succeed or block setup.
                RemoteCertificateValidationCallback = ValidateServer
            }, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw new MainCounterUnavailableException(
                "Timed out reaching the main counter.", null);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        var channel = new TillChannel(client, stream, seen!,
            onPush ?? (_ => { }), onClosed ?? ((_, _) => { }));
        // The read loop starts before the channel is returned and is not awaited here;
        // DisposeAsync waits for it.
        channel._reading = channel.ReadLoopAsync();
        return channel;

        bool ValidateServer(object _, X509Certificate? certificate, X509Chain? __, SslPolicyErrors ___)
        {
            if (certificate is null) return false;
            seen = HostCertificate.Fingerprint(certificate);
            // With no pin, any presented certificate is accepted and its fingerprint recorded;
            // with a pin, the two must match ignoring case, or the handshake fails.
            return pinnedFingerprint is null
                || string.Equals(seen, pinnedFingerprint, StringComparison.OrdinalIgnoreCase);
        }
    }

    private async Task ReadLoopAsync()
    {
        var reason = "The main counter closed the connection.";
        try
        {
            // Every exit from the loop reaches Close below, which does nothing if the channel was
            // already closed elsewhere.
            while (!IsClosed)
            {
                using var document = await Frames.ReadAsync(_stream, CancellationToken.None).ConfigureAwait(false);
                // A null document is taken as the peer closing normally and keeps the default
                // reason.
                if (document is null) break;
                // Clone copies the root out of the document disposed at the end of each iteration,
                // so the element given to callbacks and waiters stays valid.
                var root = document.RootElement.Clone();

                if (root.TryGetProperty("push", out _))
                {
                    _onPush(root);
                    continue;
                }

                // Replies with no numeric id, or with an id no longer waited for (as after a
                // timeout), are dropped.
                if (root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                    && _pending.TryRemove(id.GetInt64(), out var waiter))
                    waiter.TrySetResult(root);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                                              or ObjectDisposedException or OperationCanceledException)
        {
            reason = "The connection to the main counter was lost.";
        }

        Close(reason);
    }

    public async Task<JsonElement> RequestAsync(string op, JsonObject body, TimeSpan timeout,
                                                CancellationToken ct = default)
    {
        if (IsClosed) throw new MainCounterUnavailableException("Not connected to the main counter.", null);

        var id = Interlocked.Increment(ref _nextId);
        body["id"] = id;
        body["op"] = op;

        // Keeps the caller's continuation off the read-loop thread, so a slow caller cannot stall
        // reading.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a reply arriving at once can still be paired.
        _pending[id] = waiter;

        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Frames.WriteAsync(_stream, body, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _pending.TryRemove(id, out _);
            // A failed write ends the whole channel, failing every other waiting request as well.
            Close("The connection to the main counter was lost.");
            throw new MainCounterUnavailableException("The connection to the main counter was lost.", ex);
        }
        finally
        {
            _write.Release();
        }

        // Task.Delay shares ct, so a cancelled call also wins WhenAny; then the waiter is dropped
        // and OperationCanceledException is thrown with the channel left open. Only a real timeout
        // closes it.
        if (await Task.WhenAny(waiter.Task, Task.Delay(timeout, ct)).ConfigureAwait(false) != waiter.Task)
        {
            _pending.TryRemove(id, out _);
            ct.ThrowIfCancellationRequested();
            // Late replies could not be paired any more, so the channel is discarded and the
            // caller asks again over a fresh one.
            Close("The main counter stopped answering.");
            throw new MainCounterUnavailableException(
                "The main counter did not answer in time. It may be busy or the network connection " +
                "may have dropped.", null);
        }

        // Already complete here; awaiting rethrows the exception Close set if the channel closed
        // in the meantime.
        var reply = await waiter.Task.ConfigureAwait(false);

        // Success needs ok to be the JSON literal true; a missing result returns a default
        // JsonElement, whose ValueKind is Undefined.
        if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return reply.TryGetProperty("result", out var result) ? result : default;

        throw Raise(reply);
    }

    internal static Exception Raise(JsonElement reply)
    {
        // Missing or null fields fall back to fixed text, so a bare error reply becomes a
        // MainCounterRefusedException with code database_error.
        var code    = reply.TryGetProperty("code",    out var c) ? c.GetString() ?? "database_error" : "database_error";
        var message = reply.TryGetProperty("message", out var m) ? m.GetString() ?? "The main counter reported an error." : "The main counter reported an error.";

        if (code == "sqlite")
        {
            // A SQLite error keeps its real type, so existing handling keeps working.
            var basic   = reply.TryGetProperty("sqlite",     out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt32() : 1;
            // Example: code sqlite with sqlite 19 and no sqlite_ext gives SqliteException(message,
            // 19, 19); with neither number present both codes are 1.
            var extended = reply.TryGetProperty("sqlite_ext", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : basic;
            return new SqliteException(message, basic, extended);
        }
        return new MainCounterRefusedException(code, message);
    }

    public void Close(string reason)
    {
        // Only the first caller gets past this, so concurrent calls from the read loop, requests
        // and DisposeAsync do not dispose twice or notify twice.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        foreach (var (_, waiter) in _pending)
            waiter.TrySetException(new MainCounterUnavailableException(reason, null));
        _pending.Clear();
        try { _stream.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        _client.Dispose();
        // Runs last, on whichever thread closed the channel, after waiters have failed and the
        // socket is disposed.
        _onClosed(this, reason);
    }

    public async ValueTask DisposeAsync()
    {
        Close("Disconnected.");
        // Close disposes the stream, which ends the pending read; awaiting the loop means no push
        // callback runs after this returns.
        if (_reading is not null) await _reading.ConfigureAwait(false);
    }
}

// Licence-server stand-in for QuavaRix: refuses every activation, ping, transfer, pairing and backup call.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaRix.Stubs.LicenceServer;

/// <summary>
/// A local HTTP stand-in for the licence server on 127.0.0.1. It never grants anything: each
/// endpoint LicenceApiClient calls is answered with a refusal the client reads (see
/// ActivationResult.FromError, PingResult.FromError, LicenceGate.TransferNotFoundForProductText,
/// ApiError.IsBackupSubscriptionExpired). The path prefix before the endpoint is ignored, so any
/// base address on this host (e.g. http://127.0.0.1:PORT/api/v1) reaches it.
/// </summary>
public sealed class LicenceServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    private LicenceServerStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The root address the stand-in answers on.</summary>
    public Uri BaseAddress { get; }

    /// <summary>Starts the stand-in on <paramref name="port"/>; 0 takes a free port.</summary>
    public static LicenceServerStandIn Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new LicenceServerStandIn(port);
    }

    /// <summary>The refusal for one request: status and JSON body.</summary>
    internal static (int Status, string Body) Answer(string path)
    {
        var p = path.TrimEnd('/');
        if (p.EndsWith("/activate", StringComparison.Ordinal))
            return (422, """{"error":"Invalid or expired license key."}""");
        if (p.EndsWith("/transfer-request", StringComparison.Ordinal))
            return (422, """{"error":"Invalid license key."}""");
        if (p.EndsWith("/ping", StringComparison.Ordinal)
            || p.EndsWith("/pairing-code", StringComparison.Ordinal)
            || p.EndsWith("/phones", StringComparison.Ordinal)
            || p.Contains("/phones/", StringComparison.Ordinal))
            return (403, """{"code":"license_suspended","message":"This licence is not active (licence-server stand-in)."}""");
        if (p.EndsWith("/backups", StringComparison.Ordinal) || p.Contains("/backups/", StringComparison.Ordinal))
            return (403, """{"code":"backup_subscription_expired","message":"The backup subscription has expired (licence-server stand-in)."}""");
        return (404, """{"error":"Not found."}""");
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            try
            {
                // The request body is read to its end so the client is never cut off mid-upload.
                await context.Request.InputStream.CopyToAsync(Stream.Null).ConfigureAwait(false);
                var (status, body) = Answer(context.Request.Url?.AbsolutePath ?? "/");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The client went away; the next request is served as usual.
            }
        }
    }

    public void Dispose() => _listener.Close();
}

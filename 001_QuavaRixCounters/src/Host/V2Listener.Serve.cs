/*
 * Serves one accepted TCP client: once the hub admits it, TLS is negotiated with the counter's
 * certificate under a time limit, and the connection becomes a V2Link that the hub tracks. Each
 * frame read updates the link's last-heard time, and object-shaped messages go to DispatchAsync
 * one at a time, so a slow dispatch holds up that till's next read. Reading stops on a null frame,
 * a read error, shutdown or the link closing, and the finally block then closes the link and
 * removes it.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using QuavaRix.Counters.Wire;

namespace QuavaRix.Counters.Host;

internal sealed partial class V2Listener
{
    /// <summary>One till's connection: TLS with this counter's certificate, then frames until it goes.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        if (_hub.Admit(client) is not { } address) return;
        // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the network
        // stream.
        var stream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            // A peer that never finishes the TLS greeting is dropped after the till's own connect time.
            using var greeting = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            greeting.CancelAfter(LanProtocol.ConnectTimeout);
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, greeting.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // A failed or timed-out handshake disposes both the stream and the client, and no link
            // is added to the hub.
            await stream.DisposeAsync().ConfigureAwait(false);
            client.Dispose();
            return;
        }

        var link = new V2Link(client, stream, address, _hub.Now);
        _hub.Add(link);
        try
        {
            while (!link.IsClosed)
            {
                JsonDocument? message;
                // Any of these read failures, including a malformed frame, ends the connection
                // rather than skipping the frame.
                try { message = await Frames.ReadAsync(stream, _stop.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                                               or OperationCanceledException or ObjectDisposedException) { break; }
                if (message is null) break;

                // Every frame counts as activity, including one that is skipped just below.
                link.Heard(_hub.Now);
                // A message whose root is not an object is disposed here and ignored.
                if (message.RootElement.ValueKind != JsonValueKind.Object) { message.Dispose(); continue; }
                await DispatchAsync(link, message).ConfigureAwait(false);
            }
        }
        finally
        {
            link.Close();
            _hub.Remove(link);
        }
    }
}

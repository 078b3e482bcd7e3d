namespace QuavaRix.Desktop.Services.WhatsApp;

using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using QuavaRix.Update.Pipe;
using QuavaRix.Update.WhatsApp;

/// <summary>
/// The desktop's view of the WhatsApp agent, asked over the same pipe the updater uses.
///
/// The agent's client is cached per port + token and rebuilt when a status reports a
/// different endpoint; any status that is not a running agent with a port and a token
/// drops it.
/// </summary>
public sealed class WhatsAppLink : IWhatsAppLink
{
    private readonly UpdatePipeClient _pipe;
    private readonly HttpClient _http;
    private WhatsAppAgentClient? _agent;
    private (int Port, string Token)? _endpoint;

    public WhatsAppLink(UpdatePipeClient pipe, HttpClient http)
    {
        _pipe = pipe;
        _http = http;
    }

    public WhatsAppAgentClient? Agent => _agent;

    public Task<WhatsAppStatus?> ServiceAsync(CancellationToken cancellationToken = default)
        => AskAsync(new PipeRequest { Op = "whatsapp-status" }, cancellationToken);

    public Task<WhatsAppStatus?> EnableAsync(string by, CancellationToken cancellationToken = default)
        => AskAsync(new PipeRequest { Op = "whatsapp-enable", By = by }, cancellationToken);

    public Task<WhatsAppStatus?> DisableAsync(CancellationToken cancellationToken = default)
        => AskAsync(new PipeRequest { Op = "whatsapp-disable" }, cancellationToken);

    public async Task<bool> CancelAsync(string id, CancellationToken cancellationToken = default)
    {
        // True only when the pipe answered Ok and the agent accepted; a null response counts as
        // false.
        PipeResponse? response = await _pipe.SendAsync(new PipeRequest { Op = "whatsapp-cancel", Id = id }, cancellationToken).ConfigureAwait(false);
        return response is { Ok: true, Accepted: true };
    }

    private async Task<WhatsAppStatus?> AskAsync(PipeRequest request, CancellationToken cancellationToken)
    {
        PipeResponse? response = await _pipe.SendAsync(request, cancellationToken).ConfigureAwait(false);
        WhatsAppStatus? status = response is { Ok: true } ? response.WhatsApp : null;
        // The cached client is kept only for a running agent that reports both a port and a token.
        if (status is { State: "running", Port: { } port, Token: { } token })
        {
            // Rebuilt when the port or token changes, so a restarted agent on a new endpoint is
            // not called with stale credentials.
            if (_endpoint is not { } known || known.Port != port || known.Token != token)
            {
                _endpoint = (port, token);
                _agent = new WhatsAppAgentClient(_http, port, token);
            }
        }
        else
        {
            // A failed pipe call, an error response or a stopped agent all clear the client, so
            // Agent is null until a later status reports it running.
            _endpoint = null;
            _agent = null;
        }

        return status;
    }
}

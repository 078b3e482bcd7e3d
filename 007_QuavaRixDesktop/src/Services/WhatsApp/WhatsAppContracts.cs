using QuavaRix.Domain.WhatsApp;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Desktop.Services.WhatsApp;

/// <summary>The WhatsApp agent as the pages see it (<see cref="WhatsAppLink"/>).</summary>
public interface IWhatsAppLink
{
    /// <summary>The running agent's own client; null while it is not running.</summary>
    WhatsAppAgentClient? Agent { get; }

    Task<WhatsAppStatus?> ServiceAsync(CancellationToken cancellationToken = default);

    Task<WhatsAppStatus?> EnableAsync(string by, CancellationToken cancellationToken = default);

    Task<WhatsAppStatus?> DisableAsync(CancellationToken cancellationToken = default);

    Task<bool> CancelAsync(string id, CancellationToken cancellationToken = default);
}

/// <summary>Builds the picture or PDF of a bill that goes with a message (<see cref="WhatsAppAttachments"/>).</summary>
public interface IWhatsAppAttachments
{
    Task<WhatsAppAttachment?> BuildAsync(WhatsAppMessage message, string content, IReadOnlyCollection<string> hidden, CancellationToken cancellationToken);
}

using QuavaRix.Domain.WhatsApp;

namespace QuavaRix.Desktop.ViewModels.WhatsApp;

/// <summary>
/// One row of the messages ledger.
/// </summary>
public sealed record WhatsAppLine(
    WhatsAppMessage Message,
    string Glyph,
    string Name,
    string Meta,
    string Detail,
    string Amount,
    string Chip,
    string ChipTone)
{
    /// <summary>
    /// Failed, skipped, cancelled and already-sent messages can be sent again; messages that are
    /// still waiting can only be cancelled.
    /// </summary>
    public bool CanResend => Message.Status is "failed" or "skipped" or "cancelled"
                             || WhatsAppStatuses.IsSent(Message.Status);

    public bool CanCancel => WhatsAppStatuses.IsWaiting(Message.Status);
}

/// <summary>One bar of the trend chart.</summary>
public sealed record WhatsAppDayBar(string Day, int Count, double Height, bool IsToday);

/// <summary>One row of the queue breakdown.</summary>
public sealed record WhatsAppEventCount(string Label, int Count, double Share);

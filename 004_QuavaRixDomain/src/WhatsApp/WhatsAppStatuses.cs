namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// The life of one outbox row, as the status text stored with it.
/// </summary>
public static class WhatsAppStatuses
{
    /// <summary>Not yet attempted; what a message is created as.</summary>
    public const string Queued = "queued";
    /// <summary>WhatsApp has been opened for it; that does not yet mean the message was sent.</summary>
    public const string Handed = "handed";
    /// <summary>Confirmed as sent.</summary>
    public const string Sent = "sent";
    /// <summary>Confirmed as delivered to the customer's phone.</summary>
    public const string Delivered = "delivered";
    /// <summary>Confirmed as read by the customer.</summary>
    public const string Read = "read";
    /// <summary>Tried and refused.</summary>
    public const string Failed = "failed";
    /// <summary>Left out without being refused.</summary>
    public const string Skipped = "skipped";
    /// <summary>No longer wanted.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>True while a row is still waiting its turn.</summary>
    public static bool IsWaiting(string status) => status is Queued or Handed;

    /// <summary>True once the message is confirmed sent, delivered or read.</summary>
    public static bool IsSent(string status) => status is Sent or Delivered or Read;
}

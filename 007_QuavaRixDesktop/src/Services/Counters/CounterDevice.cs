using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// What this PC is, which is not what the database says, so it does not live in the database: the database arrived from the Main Counter,
/// and on a Till that file is a copy of someone else's.
/// </summary>
public sealed record CounterDevice
{
    /// <summary>The role this PC plays now; null while it has not been decided.</summary>
    public CounterRole? Role { get; init; }

    /// <summary>
    /// Free text kept as read and written; nothing shown here checks its value.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>When the role was decided; null while the PC is still undecided.</summary>
    public DateTimeOffset? DecidedAt { get; init; }

    /// <summary>The link this PC is paired on.</summary>
    public TillLink? Till { get; init; }

    /// <summary>The link this PC was paired on before; it keeps no port, fingerprint or token.</summary>
    public TillLink? FormerTill { get; init; }

    /// <summary>
    /// The legacy fields and MainName round-trip through the file as plain strings and times; a
    /// missing or non-string entry reads back as null.
    /// </summary>
    public string? LegacyMainHost { get; init; }

    public string? LegacyCounterName { get; init; }

    public string? MainName { get; init; }

    /// <summary>
    /// Read back as true only when the file holds a JSON true; any other value or a missing key
    /// gives false.
    /// </summary>
    public bool LegacyMode { get; init; }

    public DateTimeOffset? LegacyModeSince { get; init; }

    public DateTimeOffset? LegacyLastSeen { get; init; }

    /// <summary>The queue receipts are printed on.</summary>
    public string? ReceiptPrinter { get; init; }
}

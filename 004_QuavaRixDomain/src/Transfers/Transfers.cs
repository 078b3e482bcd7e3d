using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Transfers;

/// <summary>Lifecycle of an inter-branch transfer.</summary>
public static class TransferStatus
{
    public const string Draft = "draft";
    public const string InTransit = "in_transit";
    public const string Received = "received";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The screen lists statuses in this order: draft, in transit, received, cancelled.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Draft, InTransit, Received, Cancelled];

    /// <summary>
    /// An unknown status comes back as its own text, so a value outside All still shows rather than
    /// failing.
    /// </summary>
    public static string Label(string status) => status switch
    {
        Draft => "Draft",
        InTransit => "In transit",
        Received => "Received",
        Cancelled => "Cancelled",
        _ => status,
    };
}

/// <summary>A line to send: a product, how many, and optionally which batch it comes from.</summary>
public sealed record TransferLine(long ProductId, decimal Quantity, long? BatchId = null);

/// <summary>What the destination counted on receipt.</summary>
public sealed record ReceiveLine(long ItemId, decimal Received, string? Note = null);

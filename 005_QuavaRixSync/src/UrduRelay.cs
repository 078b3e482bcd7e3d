/*
 * Immutable records carry payment details, key usage counts, a run's limits, and batches of items,
 * plus a generic result pairing a value with an error and a transient flag.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace QuavaRix.Sync;

public sealed record UrduPaymentInfo(
    decimal Price, string Currency, int Uses,
    string AccountTitle, string AccountNumber, string BankName, string WhatsApp);

public sealed record UrduKeyInfo(int UsesTotal, int UsesLeft, string? Hint);

public sealed record UrduRun(
    string Id, int UsesLeft, int MaxStrings, int BatchSize, DateTimeOffset? ExpiresAt);

public sealed record UrduItem(string Kind, string Text, string? Urdu = null);

public sealed record UrduBatch(IReadOnlyList<UrduItem> Items, int UsesLeft);

public sealed record UrduResult<T>(T? Value, ApiError Error, bool IsTransient)
{
    /// <summary>
    /// Needs both no error and a non-null value, so a result built with a null value still reports
    /// false.
    /// </summary>
    public bool IsOk => Error is null && Value! is not null;

    public static UrduResult<T> Ok(T value) => new(value, null, false);
}

/*
 * Pulls feed pages from an IFeedSource and applies them to the local database, carrying totals
 * across pages. Each pull starts at the stored feed cursor and hands each non-empty page to
 * PcApplier.Apply. It moves the cursor to the applier's result and stops when a page is empty,
 * says no more, fails or maxPages is reached. Each page also refreshes the public Doorbell ticket
 * and Head, which the doorbell loop reads. A semaphore lets only one pull run at a time.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>What one feed pull achieved.</summary>
public sealed record FeedPullResult(int Entries, long Cursor,
    int Matched, int Held, bool UpToDate,
    IReadOnlyList<FeedEntry> Answered, SyncProblem? Problem = null);

/// <summary>
/// Pull-to-PC: this puller parses a feed page, hands it to PcApplier,
/// advances the cursor and paginates while more entries wait.
/// The doorbell drives it the same way.
/// </summary>
public sealed class FeedPuller
{
    private readonly AgroDatabase db;
    private readonly IFeedSource source;
    private readonly int pageSize;
    private readonly int maxPages;

    /// <summary>
    /// A single slot, so concurrent PullAsync calls wait their turn and never read the same cursor
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FeedPuller(AgroDatabase db, IFeedSource source,
        int pageSize = 200, int maxPages = 50)
    {
        this.db = db;
        this.source = source;
        this.pageSize = pageSize;
        this.maxPages = maxPages;
    }

    /// <summary>The last doorbell ticket the cloud handed out; null before the first feed pull.</summary>
    public DoorbellTicket? Doorbell { get; private set; }

    /// <summary>The cloud's log head at the last pull.</summary>
    public long Head { get; private set; }

    public async Task<FeedPullResult> PullAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entries = 0;
            var matched = 0;
            var held = 0;
            var answered = new List<FeedEntry>();
            var cursor = await db.ReadAsync(TwoWayState.FeedCursor).ConfigureAwait(false);

            // With the defaults of 200 and 50, one call applies at most 50 pages of up to 200
            // entries before it returns.
            for (var page = 0; page < maxPages; page++)
            {
                var (read, error) = await source.ReadAsync(cursor, pageSize, ct)
                    .ConfigureAwait(false);
                // A failed read keeps the totals gathered so far and uses generic network wording
                // when the source gave no error.
                if (read is null)
                    return new FeedPullResult(entries, cursor, matched, held, false,
                        answered, new SyncProblem(
                            error?.Code ?? "network.unreachable",
                            error?.Message ?? "QuavaRix Cloud could not be reached.",
                            db.Clock.Now, null));

                // A page without a ticket keeps the last one, so Doorbell only turns null again if
                // no page ever carried one.
                Doorbell = read.Doorbell ?? Doorbell;
                Head = read.Head;
                // An empty page means the cursor has reached the head, so UpToDate is true.
                if (read.Entries.Count == 0)
                    return new FeedPullResult(entries, cursor, matched, held, true,
                        answered, null);

                // Applying runs on the thread pool; the token only stops it from starting.
                var applied = await Task.Run(
                        () => PcApplier.Apply(db, read.Entries), ct)
                    .ConfigureAwait(false);
                entries += applied.Entries;
                matched += applied.Matched;
                held += applied.Held;
                answered.AddRange(applied.Answered);
                cursor = applied.Cursor;

                if (!read.More)
                    return new FeedPullResult(entries, cursor, matched, held, true,
                        answered, null);
            }

            // Hitting maxPages while More is still true ends the pull with UpToDate false, leaving
            // the rest for the next pull.
            return new FeedPullResult(entries, cursor, matched, held, false,
                answered, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Parse a cloud/sync/feed answer body.</summary>
    public static bool TryParse(JsonElement body, out FeedPage page)
    {
        // The empty page is set first so the out value is defined when false is returned.
        page = new FeedPage(Array.Empty<FeedEntry>(), 0, false, null);
        try
        {
            if (!body.TryGetProperty("entries", out var entries) ||
                entries.ValueKind != JsonValueKind.Array) return false;

            DoorbellTicket? ticket = null;
            // The ticket is built only when url, ticket and shop are all present; a JSON null in
            // any of them becomes an empty string.
            if (body.TryGetProperty("doorbell", out var bell) &&
                bell.ValueKind == JsonValueKind.Object &&
                bell.TryGetProperty("url", out var url) &&
                bell.TryGetProperty("ticket", out var token) &&
                bell.TryGetProperty("shop", out var shop))
                ticket = new DoorbellTicket(url.GetString() ?? "",
                    shop.GetString() ?? "", token.GetString() ?? "");

            // A missing or non-integer head becomes 0, and more counts only when it is literally
            // true.
            page = new FeedPage(
                entries.EnumerateArray().Select(FeedEntry.Parse).ToList(),
                body.TryGetProperty("head", out var head) && head.ValueKind == JsonValueKind.Number && head.TryGetInt64(out var h)
                    ? h : 0,
                body.TryGetProperty("more", out var more) &&
                    more.ValueKind == JsonValueKind.True,
                ticket);
            return true;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException
            or FormatException)
        {
            // Only these exception types count as a bad shape; any other exception propagates to
            // the caller.
            return false;
        }
    }
}

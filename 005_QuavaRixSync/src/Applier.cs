/*
 * Reads one feed page from the cloud for FeedPuller, which passes a cursor and a page size. It
 * loads the device credential, posts the cursor and limit to sync/feed with its token, and hands
 * the reply body to FeedPuller.TryParse. Each failure returns a null page and an ApiError instead
 * of throwing.
 */
using System.Text.Json;

namespace QuavaRix.Sync;

public sealed record FeedPage(
    IReadOnlyList<QuavaRix.Data.Replication.FeedEntry> Entries,
    long Head,
    bool More,
    DoorbellTicket? Doorbell);

public sealed record DoorbellTicket(string Url, string Shop, string Ticket);

/// <summary>
/// The production <see cref="IFeedSource"/> reading cloud/sync/feed.
/// A device that is not enrolled yet gets the sync.not_enrolled problem.
/// </summary>
public sealed class CloudFeedSource : IFeedSource
{
    private readonly SyncApiClient api;
    private readonly IDeviceCredentialStore store;

    public CloudFeedSource(SyncApiClient api, IDeviceCredentialStore store)
    {
        this.api = api;
        this.store = store;
    }

    public async Task<(FeedPage? Page, ApiError? Error)> ReadAsync(
        long cursor, int limit, CancellationToken ct)
    {
        var credential = store.Load();
        // No stored credential means the request is never sent.
        if (credential is null)
            return (null, new ApiError("sync.not_enrolled",
                "This PC is not signed in to the shop's cloud yet.", null, null));

        var request = new { cursor, limit };
        var reply = await api.PostAsync("sync/feed",
            JsonSerializer.SerializeToUtf8Bytes(request), credential.Token, ct)
            .ConfigureAwait(false);
        // A failed call passes the client's own error through unchanged.
        if (!reply.IsSuccess) return (null, reply.Error);
        // A body that TryParse rejects, such as one without an entries array, becomes
        // network.unexpected_answer.
        return FeedPuller.TryParse(reply.Body, out var page)
            ? (page, null)
            : (null, new ApiError("network.unexpected_answer",
                "The feed answer of QuavaRix Cloud had an unexpected shape.",
                null, null));
    }
}

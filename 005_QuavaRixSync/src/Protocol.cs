using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>
/// One event off the cloud's /events feed: <see cref="Payload"/> is parsed on each read and
/// cloned, so it outlives the document that produced it.
/// </summary>
public sealed record PulledEvent(
    long ServerSeq,
    string EventId,
    string DeviceId,
    long Seq,
    string Type,
    string AggregateType,
    string AggregateUuid,
    string OccurredAt,
    string OccurredAtUtc,
    int SchemaVersion,
    string PayloadJson)
{
    /// <summary>
    /// Every read parses again and clones, so the returned element has no disposable document
    /// behind it, at the cost of a full parse per access.
    /// </summary>
    public JsonElement Payload => JsonDocument.Parse(PayloadJson).RootElement.Clone();
}

/// <summary>
/// The null object for pulled events: every event is answered <see cref="ApplyOutcome.Deferred"/>,
/// so downloads stay pending and the cursor holds.
/// </summary>
public sealed class DeferringSyncEventApplier : ISyncEventApplier
{
    /// <summary>
    /// Holds no state, so one shared instance can serve every caller.
    /// </summary>
    public static readonly DeferringSyncEventApplier Instance = new();

    public ApplyOutcome Apply(DbSession session, PulledEvent pulled) => ApplyOutcome.Deferred;
}

/// <summary>Seam double: records what it was given, answers the outcome it was built with (or <see cref="Decide"/>'s).</summary>
public sealed class RecordingSyncEventApplier : ISyncEventApplier
{
    private ApplyOutcome _outcome;
    private readonly List<PulledEvent> _seen = new();
    private readonly Lock _lock = new();

    public RecordingSyncEventApplier(ApplyOutcome outcome = ApplyOutcome.Applied) => _outcome = outcome;

    public Func<PulledEvent, ApplyOutcome>? Decide { get; set; }

    public IReadOnlyList<PulledEvent> Seen
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Apply keeps
        // adding.
        get { lock (_lock) return _seen.ToList(); }
    }

    public ApplyOutcome Apply(DbSession session, PulledEvent pulled)
    {
        // Decide, when set, takes precedence over the fixed outcome; the pulled event is recorded
        // whichever supplies the answer.
        ApplyOutcome outcome = Decide?.Invoke(pulled) ?? _outcome;
        lock (_lock) _seen.Add(pulled);
        return outcome;
    }
}

/// <summary>
/// Settings for <see cref="HomeSyncWorker"/> and the transport. Everything has a sensible default;
/// nothing in here is secret.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>
    /// Volatile so that a flip from the UI thread reaches the worker thread without a lock.
    /// </summary>
    private volatile bool _enabled;

    /// <summary>The default cloud address.</summary>
    public static readonly string DefaultBaseUrl = QuavaRix.Core.CloudAddress.ApiV2;

    /// <summary>
    /// Off by default. Volatile, so the worker's next round sees the flip.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>Events asked per pull page; null leaves it to the cloud.</summary>
    public int? PullPageSize { get; set; }

    /// <summary>Base of the cloud HTTP API, no trailing slash (e.g. https://sync.example/api/v2).</summary>
    public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>Events per push. The cloud accepts up to 500 per call; this caps the client's ask.</summary>
    public int MaxBatchEvents { get; set; } = 500;

    /// <summary>The cloud's per-call batch ceiling (2 MiB); keeps every frame under it.</summary>
    public int MaxBatchBytes { get; set; } = 2 * 1024 * 1024;

    /// <summary>Pull pages chained in one round (pagination is internal - the app sees one "pull").</summary>
    public int MaxPullPagesPerRound { get; set; } = 20;

    /// <summary>A bound on how many push frames one round may chain (the rest waits for the next round).</summary>
    public int MaxPushBatchesPerRound { get; set; } = 200;

    /// <summary>Backoff = min(Cap, Base*2^(attempts-1)) + jitter in [0, 0.25*that].</summary>
    public TimeSpan BackoffBase { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>The backoff ceiling; a stuck upload still retries at least every five minutes.</summary>
    public TimeSpan BackoffCap { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Per attempt, push and pull both: a stall is a timeout, never a hang.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>TCP+TLS connect ceiling, on top of the per-request total.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>How often the periodic round runs while enabled.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>How often an UNPAIRED loop re-reads its setting when not poked: low.</summary>
    public TimeSpan PausedRecheckInterval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Local seq -> cloud server_seq entries retained for the seq map.</summary>
    public int SeqMapRetention { get; set; } = 2000;

    /// <summary>The User-Agent on both legs - cloud access logs show which kit speaks.</summary>
    public string UserAgent { get; set; } = "QuavaRix/2.0 (sync)";

    // ------------------------------------------------------------ mirror snapshots

    /// <summary>
    /// The DIRECTORY the mirror snapshots are exported into. Null -> the default folder.
    /// </summary>
    public string? SnapshotFolder { get; set; }

    /// <summary>The inline-snapshot download ceiling per chunk (4 MiB).</summary>
    public int MaxSnapshotChunkBytes { get; set; } = 4 * 1024 * 1024;

    /// <summary>Chunks fetched per round (the rest, and any unfinished snapshot, wait for the next round).</summary>
    public int SnapshotChunksPerRound { get; set; } = 2;

    /// <summary>A transfer abandoned quietly this long ago restarts on the next round.</summary>
    public TimeSpan SnapshotChunkTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>The pace of snapshot polling, so a cursor that did not move does not hammer the cloud.</summary>
    public TimeSpan SnapshotPollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Slashes are trimmed on both sides, so a base with or without a trailing slash and a path
    /// with or without a leading slash always join with exactly one.
    /// </summary>
    internal Uri Endpoint(string path) => new(BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
}

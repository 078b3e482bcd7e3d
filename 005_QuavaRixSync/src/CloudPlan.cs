using QuavaRix.Core;
using QuavaRix.Data;
using System.Globalization;
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>
/// What the plan looks like <b>right now</b>, taking the dates against the wall clock
/// rather than whatever the last answer said — a long-running till must notice the end
/// of the grace week without being retold it. Nothing here reads the clock.
/// </summary>
public static class CloudPlan
{
    /// <summary>How close to the paid-until date counts as due soon.</summary>
    public static readonly TimeSpan DueWindow = TimeSpan.FromDays(7);

    public const string Trial = "trial";
    public const string Active = "active";
    public const string Grace = "grace";
    public const string Lapsed = "lapsed";
    public const string Cancelled = "cancelled";

    public static CloudPlanState Evaluate(CloudPlanAnswer? answer, DateTimeOffset now)
    {
        if (answer is null) return CloudPlanState.Unknown;

        var plan = answer.Subscription;
        // An answer without a subscription is still a known state, carrying the cloud permission
        // but no status or banner.
        if (plan is null)
            return new CloudPlanState(
                Known: true,
                CloudAllowed: answer.CloudAllowed,
                Status: null,
                Banner: CloudPlanBanner.None,
                LocksLicence: false,
                PaidUntil: null,
                GraceUntil: null,
                DaysLeft: 0,
                RenewUrl: answer.RenewUrl,
                ReadAt: answer.ReadAt);

        var status = plan.Status;

        // The dates can only move the status further along than the last answer said —
        // they never turn an expired period back into permission. A cancellation is
        // taken as the answer states it.
        var now_status = StatusNow(plan, now);
        var cloudAllowed = answer.CloudAllowed;
        // Permission is withdrawn only when the dates newly carry the plan into lapsed; a status
        // the answer already marked lapsed or beyond keeps whatever permission it stated.
        if (cloudAllowed && Rank(status) < Rank(Lapsed) && now_status == Lapsed) cloudAllowed = false;

        // Statuses past grace, or missing dates, show 0 days left.
        var daysUntilWhateverIsNext = now_status switch
        {
            Trial or Active => plan.PaidUntil is { } paid ? DaysUntil(paid, now) : 0,
            Grace => plan.GraceUntil is { } grace ? DaysUntil(grace, now) : 0,
            _ => 0,
        };
        var daysLeft = daysUntilWhateverIsNext;
        // The server's count is only trusted while its status still matches, and only to shorten
        // the figure; e.g. dates give 6 and the server says 4, so 4 is shown, but a server 9
        // leaves 6.
        if (now_status == status && plan.DaysLeft is { } server and >= 0 && server < daysLeft) daysLeft = server;

        // The server's due-soon flag counts only while the stated status is itself active; the
        // date test fires once paid-until is within DueWindow, including when it is exactly 7 days
        // away.
        var dueSoon = now_status == Active &&
            ((plan.PaidUntil is { } n && n - now <= DueWindow) || (status == Active && plan.DueSoon));

        var banner = now_status switch
        {
            Active when dueSoon => CloudPlanBanner.DueSoon,
            Grace => CloudPlanBanner.Grace,
            Lapsed when !plan.LocksLicence => CloudPlanBanner.BackToOffline,
            _ => CloudPlanBanner.None,
        };

        return new CloudPlanState(
            Known: true,
            CloudAllowed: cloudAllowed,
            Status: now_status,
            Banner: banner,
            LocksLicence: plan.LocksLicence,
            PaidUntil: plan.PaidUntil,
            GraceUntil: plan.GraceUntil,
            DaysLeft: daysLeft,
            RenewUrl: answer.RenewUrl,
            ReadAt: answer.ReadAt);
    }

    public static int DaysUntil(DateTimeOffset target, DateTimeOffset now)
    {
        var offset = LegacyDates.PakistanOffset;
        // Both sides are cut to calendar dates in the same offset, so this counts midnights
        // crossed rather than 24-hour spans: 23:00 today to 01:00 tomorrow is 1 day. Past targets
        // give 0, never a negative.
        return Math.Max(0, (target.ToOffset(offset).Date - now.ToOffset(offset).Date).Days);
    }

    private static string StatusNow(CloudSubscriptionInfo plan, DateTimeOffset now)
    {
        // A cancellation, a status outside the ranked set, or a missing paid-until date is
        // returned exactly as the answer stated it, since the dates have nothing to measure
        // against.
        if (plan.Status is Cancelled || Rank(plan.Status) < 0 || plan.PaidUntil is not { } paid)
            return plan.Status;
        // A grace date that is absent or not after paid-until collapses grace to nothing, so the
        // plan goes straight from active to lapsed at paid-until.
        var graceEnd = plan.GraceUntil is { } g && g > paid ? g : paid;
        var fromDates = now < paid ? plan.Status is Trial ? Trial : Active
            : now < graceEnd ? Grace
            : Lapsed;
        // Taking the further-along of stated and dated status means the clock can only advance the
        // plan: a stated "grace" stays grace even if the dates still read active.
        return Rank(plan.Status) > Rank(fromDates) ? plan.Status : fromDates;
    }

    private static int Rank(string status) => status switch
    {
        Trial or Active => 0,
        Grace => 1,
        Lapsed => 2,
        _ => -1,
    };
}

/// <summary>Outcome of reading the plan — always one of these, never an exception across the boundary.</summary>
public sealed record SubscriptionReadResult(
    SubscriptionReadOutcome Outcome,
    string Code,
    string Message,
    CloudPlanAnswer? Answer = null,
    ApiError? Error = null,
    TimeSpan? RetryAfter = null)
{
    public bool IsRead => Outcome is SubscriptionReadOutcome.Read;

    /// <summary>The cloud could not answer right now — the cached answer still stands.</summary>
    public bool IsTransient => Outcome is SubscriptionReadOutcome.Unavailable or SubscriptionReadOutcome.RateLimited;
}

/// <summary>
/// Reads the licence's plan. Read-only, and quiet: a plan is a bill, not a condition.
/// The answer is cached in the sync state, and the till only ever uses what was cached —
/// a lost reply leaves the last read standing, because a passing cloud outage must never
/// cost a paid-up till its plan or turn an expired period into a paid one.
/// </summary>
public sealed class CloudSubscriptionClient
{
    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;

    public CloudSubscriptionClient(AgroDatabase db, SyncApiClient api)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public async Task<SubscriptionReadResult> ReadAsync(LegacyActivation activation, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(activation);

        // The oldest stored device row wins, and an empty machine id falls back to the
        // activation's own.
        var stored = await _db.ReadAsync(s => s.Scalar("SELECT machine_id FROM v2_device ORDER BY created_at ASC NULLS FIRST LIMIT 1") as string).ConfigureAwait(false);
        var machineId = stored is { Length: > 0 } ? stored : activation.MachineId;
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(activation.LicenseKey) || string.IsNullOrWhiteSpace(activation.LegacyToken))
            return new SubscriptionReadResult(SubscriptionReadOutcome.NotActivated, "sync.not_activated", "This PC is not activated with a licence key.");

        var request = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["license_key"] = activation.LicenseKey,
            ["machine_id"] = machineId,
            ["legacy_token"] = activation.LegacyToken,
        });

        var response = await _api.PostAsync("subscription", request, ct: ct).ConfigureAwait(false);
        if (!response.IsSuccess) return Failure(response);

        // The till reads its own clock once and stamps the answer with it — “5 days left”
        // and “5 days left as of when” are the same fact.
        var readAt = _db.Clock.Now;
        CloudPlanAnswer answer;
        try { answer = CloudPlanAnswer.Parse(response.Body, readAt); }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        { return new SubscriptionReadResult(SubscriptionReadOutcome.Unavailable, "network.unexpected_answer", "QuavaRix Cloud answered about the plan in an unexpected shape."); }

        // The raw answer is what gets cached — the parse is derived from it.
        var raw = response.Body.GetRawText();
        // The answer and its read time are written in one call, so a cached answer is never paired
        // with another read's time.
        await SyncState.WriteAsync(_db, s =>
        {
            SyncState.Set(s, "sync.subscription.answer", raw);
            SyncState.SetTime(s, "sync.subscription.read_at", readAt);
        }).ConfigureAwait(false);
        return new SubscriptionReadResult(SubscriptionReadOutcome.Read, "read", $"Edition: {answer.Edition}.", answer);
    }

    /// <summary>The last cached answer, re-parsed with the time it was read — never a network call. Null = nothing cached.</summary>
    public static CloudPlanAnswer? Cached(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        var (raw, readAt) = db.Read(s =>
            (SyncState.Get(s, "sync.subscription.answer"), SyncState.GetTime(s, "sync.subscription.read_at")));
        // Either half missing means nothing cached; a stored answer that no longer parses is also
        // treated as absent rather than thrown.
        if (string.IsNullOrEmpty(raw) || readAt is not { } at) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return CloudPlanAnswer.Parse(doc.RootElement, at);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    private static SubscriptionReadResult Failure(ApiResponse response)
    {
        var error = response.Error ?? new ApiError("http." + response.Status.ToString(CultureInfo.InvariantCulture), "The plan could not be read.", null, null);
        // Specific error codes are checked before status, so a 429 carrying one of those codes is
        // reported as that code, not as rate limiting.
        var outcome = error.Code switch
        {
            "subscription.licence_unknown" => SubscriptionReadOutcome.LicenceUnknown,
            "subscription.machine_not_activated" => SubscriptionReadOutcome.MachineNotActivated,
            "subscription.token_mismatch" => SubscriptionReadOutcome.TokenMismatch,
            "validation.failed" => SubscriptionReadOutcome.InvalidRequest,
            _ when response.Status == 429 => SubscriptionReadOutcome.RateLimited,
            _ when response.IsTransient => SubscriptionReadOutcome.Unavailable,
            _ => SubscriptionReadOutcome.Refused,
        };
        return new SubscriptionReadResult(outcome, error.Code, error.Message, Error: error, RetryAfter: response.RetryAfter);
    }
}

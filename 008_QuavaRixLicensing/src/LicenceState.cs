using System.Globalization;
using System.Text;

namespace QuavaRix.Licensing;

/// <summary>
/// The licence/trial state, parsed out of the evidence envelope, with the
/// transitions that move it between activated, locked and empty.
/// </summary>
/// <remarks>
/// This is a value, not a tracker: each transition returns a new state, so the
/// caller cannot read the fields in a stale combination.
/// </remarks>
public sealed record LicenceState
{
    /// <inheritdoc cref="LicenceEvidence.Token"/>
    public string? Token { get; init; }

    /// <inheritdoc cref="LicenceEvidence.CustomerId"/>
    public long CustomerId { get; init; }

    /// <inheritdoc cref="LicenceEvidence.LicenceKey"/>
    public string LicenceKey { get; init; } = string.Empty;

    /// <inheritdoc cref="LicenceEvidence.ShopName"/>
    public string ShopName { get; init; } = string.Empty;

    /// <inheritdoc cref="LicenceEvidence.MachineId"/>
    public string MachineId { get; init; } = string.Empty;

    /// <inheritdoc cref="LicenceEvidence.ExpiresAt"/>
    public string ExpiresAt { get; init; } = string.Empty;

    /// <summary>Whether the grant was a trial rather than a paid licence.</summary>
    public bool IsTrial { get; init; }

    /// <summary>The high-water clock mark the envelope asserts.</summary>
    public DateTimeOffset? SeenMaxDate { get; init; }

    /// <inheritdoc cref="LicenceEvidence.OfflineGraceDays"/>
    public int OfflineGraceDays { get; init; }

    /// <inheritdoc cref="LicenceEvidence.Product"/>
    public string Product { get; init; } = string.Empty;

    /// <inheritdoc cref="LicenceEvidence.SeatLimit"/>
    public int? SeatLimit { get; init; }

    /// <inheritdoc cref="LicenceEvidence.KeptLock"/>
    public LockReason? KeptLock { get; init; }

    /// <inheritdoc cref="LicenceEvidence.IsActivated"/>
    public bool IsActivated => !string.IsNullOrEmpty(Token);

    /// <inheritdoc cref="LicenceEvidence.HasKeptKey"/>
    public bool HasKeptKey => !IsActivated && KeptLock is not null && LicenceKey.Length > 0;

    /// <summary>The expiry instant, when the stored text parses.</summary>
    public DateTimeOffset? ExpiryInstant => LicenceDates.TryParseInstant(ExpiresAt);

    /// <summary>The empty, never-activated state.</summary>
    public static readonly LicenceState Empty = new();

    /// <summary>
    /// Transition: the state once the supporting document has been removed
    /// (operator reset). The box returns to <see cref="Empty"/> entirely — the
    /// SAME state a device that was NEVER activated sits in — except that the
    /// time high-water mark survives: the evidence of the clock having been
    /// wound back must not be erased by removing the document that recorded it.
    /// Mechanism #2 of the redesign (T-100, `redesign/09-remote-assistance.md`).
    /// </summary>
    /// <remarks>
    /// "Removed" means <i>reset to empty</i> rather than "deleted". The kept key
    /// is cleared too, so a fresh download cannot resurrect the seats of a device
    /// whose document was destroyed.
    /// </remarks>
    public LicenceState WithActivationCleared() => Empty with { SeenMaxDate = SeenMaxDate };

    /// <summary>
    /// Transition: the activation removed for a <b>definite, named</b> reason —
    /// an administrator (Stage 5, T-97) — KEEPING the licence key beside the
    /// reason. The key is the one credential the Activation dialog's existing
    /// first screen is built to prefill, so "Unlock device" starts with its
    /// beginning already typed. No grant is consulted: the grant is already gone.
    /// </summary>
    public LicenceState WithActivationLocked(LockReason reason) => Empty with
    {
        SeenMaxDate = SeenMaxDate,
        LicenceKey = LicenceKey,
        ShopName = ShopName,
        MachineId = MachineId,
        CustomerId = CustomerId,
        Product = Product,
        KeptLock = LicenceKey.Length > 0 ? reason : null,
    };

    /// <summary>
    /// Transition: the activation removed because <b>nothing is known</b> — a
    /// transfer whose response was never delivered. Like an administrator's
    /// removal this KEEPS the shop name (the one thing known for certain: the
    /// record on the server named this shop until the transfer it never answered)
    /// beside the reason, so the lock copy names the shop; it differs in keeping
    /// NO licence key — that copy's second paragraph directs the recipient to the
    /// administrator's invite, and a key left here would prefill a sentence that
    /// is no longer true. The timeout says only "we don't know": the record never
    /// said THIS device had been transferred away, so the app misstates nothing
    /// it knows (NON-NEGOTIABLE #9).
    /// </summary>
    public LicenceState WithActivationTransferred() =>
        Empty with { SeenMaxDate = SeenMaxDate, ShopName = ShopName, KeptLock = LockReason.MachineTransferred };

    /// <summary>
    /// Transition: an accepted activation grant, applied over the current state
    /// (so the time high-water mark survives).
    /// </summary>
    /// <param name="grant">The parsed, normalised grant from <see cref="LicenceApiClient.TryActivate"/>.</param>
    /// <param name="licenceKey">What the operator typed; retained so the app can re-activate without prompting again.</param>
    /// <param name="shopName">The shop name; whitespace-trimmed.</param>
    /// <param name="machineId">The stable device id used for seat-binding.</param>
    public LicenceState WithActivation(
        ActivationGrant grant,
        string licenceKey,
        string shopName,
        string machineId) => this with
        {
            Token = grant.Token,
            CustomerId = grant.CustomerId,
            LicenceKey = LicenceApiClient.NormaliseKey(licenceKey),
            ShopName = (shopName ?? string.Empty).Trim(),
            MachineId = machineId,
            ExpiresAt = grant.ExpiresAt,
            IsTrial = grant.IsTrial,
            Product = string.IsNullOrWhiteSpace(grant.Product) ? Product : grant.Product,
            SeatLimit = grant.SeatLimit ?? SeatLimit,
            KeptLock = null,
        };

    /// <summary>
    /// Transition: fresh server-confirmed facts from a ping or status read,
    /// applied over the current envelope without touching its proof. Every
    /// setting the server speaks for is overwritten when it sends one; the
    /// offline grace is clamped to <paramref name="maxGraceDays"/> on the way in.
    /// </summary>
    public LicenceState WithPingFacts(PingFacts facts, int maxGraceDays)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // An empty key means neither an activation nor a kept lock holds a key, so there is no
        // licence for server facts to describe and the state comes back unchanged.
        if (LicenceKey.Length == 0) return this; // nothing to apply facts to

        // Three cases for expiry: a non-empty value from the server replaces the stored one, an
        // explicit null clears it to empty, and an absent field keeps what is stored.
        var expiresAt = ExpiresAt;
        if (!string.IsNullOrEmpty(facts.ExpiresAt)) expiresAt = facts.ExpiresAt;
        else if (facts is { ExpiresAtPresent: true, ExpiresAt: null }) expiresAt = string.Empty;

        // Unsent settings keep their current value, except the offline grace: a missing value
        // becomes 0, so a ping without it removes offline tolerance. With maxGraceDays 14, a sent
        // 30 becomes 14 and a sent -3 becomes 0.
        return this with
        {
            IsTrial = facts.IsTrial ?? IsTrial,
            ExpiresAt = expiresAt,
            OfflineGraceDays = Math.Clamp(facts.OfflineGraceDays ?? 0, 0, Math.Max(0, maxGraceDays)),
            SeatLimit = facts.SeatLimit ?? SeatLimit,
        };
    }

    /// <summary>
    /// Prints the state with the token redacted and the licence key masked to
    /// its last four characters, so the record is safe to log.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Only the last four characters survive. A 20-character key prints as 16 asterisks then
        // its tail, and a key of four characters or fewer is all asterisks, so a short key is
        // never shown in full.
        var maskedKey = LicenceKey.Length > 4
            ? new string('*', LicenceKey.Length - 4) + LicenceKey[^4..]
            : new string('*', LicenceKey.Length);

        // The token is never printed, only whether one exists. Any new property must be added here
        // by hand, or it will be missing from the logged form of the record.
        builder.Append("Token = ").Append(IsActivated ? "<redacted>" : "<none>")
            .Append(", CustomerId = ").Append(CustomerId)
            .Append(", LicenceKey = ").Append(maskedKey)
            .Append(", ShopName = ").Append(ShopName)
            .Append(", MachineId = ").Append(MachineId)
            .Append(", ExpiresAt = ").Append(ExpiresAt)
            .Append(", IsTrial = ").Append(IsTrial)
            .Append(", SeenMaxDate = ").Append(SeenMaxDate?.ToString("O", CultureInfo.InvariantCulture))
            .Append(", OfflineGraceDays = ").Append(OfflineGraceDays)
            .Append(", Product = ").Append(Product)
            .Append(", SeatLimit = ").Append((object?)SeatLimit)
            .Append(", KeptLock = ").Append((object?)KeptLock);
        // Returning true tells the generated ToString that members were written, so it keeps the
        // trailing space before the closing brace.
        return true;
    }
}

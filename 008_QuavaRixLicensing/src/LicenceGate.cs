using System.Collections.Concurrent;
using QuavaRix.Core;

namespace QuavaRix.Licensing;

/// <summary>
/// The QuavaRix licence state machine. <see cref="RunAsync"/> decides whether the shop may
/// launch: a local decision first, then a ping to the licence server. Server facts and
/// server locks are committed to the local store.
/// </summary>
public sealed class LicenceGate
{
    /// <summary>
    /// The shop name sent on a re-activation when the saved state holds none.
    /// </summary>
    public const string UnknownShopName = "Unknown Shop";

    /// <summary>
    /// The error code of the HTTP 422 that a transfer request receives for a serial the
    /// licence server does not match to the queried product.
    /// </summary>
    public const string TransferNotFoundForProductText = "Invalid license key.";

    private readonly LicenceApiClient _api;
    private readonly ILicenceStore _store;
    private readonly IMachineIdentity _machine;
    private readonly IClock _clock;

    /// <summary>
    /// Products the server has confirmed for a serial during this process's lifetime,
    /// learned from activation answers.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _confirmedProducts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a gate over the I/O-free API/store abstractions.
    /// </summary>
    /// <param name="api">The licence-server API client.</param>
    /// <param name="store">The licence-bundle store.</param>
    /// <param name="machine">The machine-id seam.</param>
    /// <param name="clock">The wall-clock seam (drives the trusted-time anchor).</param>
    public LicenceGate(LicenceApiClient api, ILicenceStore store, IMachineIdentity machine, IClock clock)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    private LicenceServerOptions Options => _api.Options;

    /// <summary>
    /// The launch-time entry point: local decision first, then one online verification
    /// when locally unlocked.
    /// <para>
    /// <see cref="CheckLocalAsync"/> terminal outcomes short-circuit; a local unlock falls
    /// through to <see cref="VerifyOnlineAsync"/>.
    /// </para>
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task<LicenceGateResult> RunAsync(CancellationToken ct = default)
    {
        var local = await CheckLocalAsync(ct).ConfigureAwait(false);
        if (!local.IsUnlocked)
        {
            return local;
        }

        return await VerifyOnlineAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Step 1 of a launch: the purely local decision, no network.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task<LicenceGateResult> CheckLocalAsync(CancellationToken ct = default)
    {
        var (state, check) = await LoadAndCheckAsync(ct).ConfigureAwait(false);

        switch (check.Status)
        {
            // A kept key, or a seat transferred away from this machine, outranks a
            // local unlock.
            case LicenceStatus.Activated:
                // A transferred seat locks only when the state is also not activated. Once an
                // activation is present, it decides the outcome instead.
                return state.HasKeptKey
                    || state is { IsActivated: false, KeptLock: LockReason.MachineTransferred }
                    ? new LicenceGateResult(LaunchDecision.Locked, check,
                        OnlineOutcome.NotAttempted, state.KeptLock)
                    : new LicenceGateResult(LaunchDecision.Unlocked, check,
                        OnlineOutcome.NotAttempted);

            case LicenceStatus.NotActivated:
            case LicenceStatus.TrialExpired:
            {
                var reason = LocalLockReason(check.Status);
                // The lock is saved before returning, so it is still there on the next launch even
                // if the clock is later moved.
                await _store.SaveAsync(state.WithActivationLocked(reason), ct).ConfigureAwait(false);
                return new LicenceGateResult(LaunchDecision.Locked, check,
                    OnlineOutcome.NotAttempted, reason);
            }

            default:
                // Nothing is persisted here, so a clock swing alone can neither burn nor
                // commit anything.
                return new LicenceGateResult(LaunchDecision.Locked, check,
                    OnlineOutcome.NotAttempted);
        }
    }

    /// <summary>
    /// Step 2 of a launch: verify with the server and commit facts or locks. A machine that
    /// is not activated is not checked online.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task<LicenceGateResult> VerifyOnlineAsync(CancellationToken ct = default)
    {
        var (state, local) = await LoadAndCheckAsync(ct).ConfigureAwait(false);
        if (!state.IsActivated)
        {
            return new LicenceGateResult(LaunchDecision.NotActivated, local,
                OnlineOutcome.NotAttempted);
        }

        // The token is non-null here only because the activation check above returned early for
        // every non-activated state.
        var ping = await _api.PingAsync(state.Token!, ct).ConfigureAwait(false);

        TimeSpan? serverNowDelta = null;
        if (ping.Facts is { } facts)
        {
            // The grace-day cap from options is applied while folding the facts in, so the saved
            // offline window never exceeds the configured maximum.
            state = state.WithPingFacts(facts, Options.MaxOfflineGraceDays);
            await _store.SaveAsync(state, ct).ConfigureAwait(false);

            // Re-evaluate with the fresh facts.
            local = LicenceRules.Check(state, local.TrustedNow);
            if (facts.ServerTime is { } serverNow)
            {
                // A positive delta means the server is ahead of the local clock. For example, a
                // server reading of 10:05 against a local 10:00 gives +5 minutes.
                serverNowDelta = serverNow - _clock.Now;
            }
        }

        // The drift only warns and never locks. Its sign is dropped, so a clock that is 3 minutes
        // fast or 3 minutes slow is judged the same way.
        bool clockWarning = serverNowDelta is { } d
            && d.Duration() > Options.ClockDriftWarning;

        switch (ping.Outcome)
        {
            case PingOutcome.Ok:
                return new LicenceGateResult(LaunchDecision.Unlocked, local,
                    OnlineOutcome.Verified, Ping: ping, ClockDrift: serverNowDelta,
                    ClockDriftWarning: clockWarning);

            // A lock without a reason is saved as LicenceExpired, so the saved state always
            // carries some reason.
            case PingOutcome.Locked:
                // Server-declared lock — persist it and stop like any other Locked outcome.
                await _store.SaveAsync(
                        state.WithActivationLocked(ping.Lock ?? LockReason.LicenceExpired), ct)
                    .ConfigureAwait(false);
                return new LicenceGateResult(LaunchDecision.Locked, local,
                    OnlineOutcome.Locked, ping.Lock, Message: ping.Message, Ping: ping);

            case PingOutcome.TokenExpired:
                // Re-activate with the kept key.
                return await ReactivateAfter401Async(state, local, ping, ct).ConfigureAwait(false);

            // Any other outcome keeps the local unlock, so the shop stays usable while the server
            // cannot be reached.
            default: // Unreachable — the local decision stands.
                return new LicenceGateResult(LaunchDecision.Unlocked, local,
                    OnlineOutcome.Offline, Ping: ping, ClockDrift: serverNowDelta,
                    ClockDriftWarning: clockWarning);
        }
    }

    /// <summary>
    /// Re-activates with the kept key. A confirmed seat unlocks in place; anything else
    /// keeps the kept lock.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task<LicenceGateResult> ReopenAsync(CancellationToken ct = default)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (!state.HasKeptKey)
        {
            return await CheckLocalAsync(ct).ConfigureAwait(false);
        }

        // An empty saved name is replaced because a re-activation always sends some shop name.
        var shopName = state.ShopName.Length > 0 ? state.ShopName : UnknownShopName;

        // The reactivate deadline — reopen must feel responsive.
        var result = await ActivateCoreAsync(
                state.LicenceKey, shopName, Options.ReactivateTimeout, ct)
            .ConfigureAwait(false);

        // The state is read again after the attempt, because a successful activation has already
        // saved the new seat.
        var (current, check) = await LoadAndCheckAsync(ct).ConfigureAwait(false);
        // Success from the server is not enough on its own. The re-read local check must also show
        // the machine as activated before it unlocks.
        if (result.IsSuccess && check.IsActivated)
        {
            return new LicenceGateResult(LaunchDecision.Unlocked, check,
                OnlineOutcome.Reactivated, Reactivation: result);
        }

        if (result.Outcome == ActivationOutcome.MachineTransferred)
        {
            // The server reports a transfer — record it in the saved state too, so the
            // next CheckLocalAsync names MachineTransferred.
            await _store.SaveAsync(current.WithActivationTransferred(), ct).ConfigureAwait(false);
            return new LicenceGateResult(LaunchDecision.Locked, check,
                OnlineOutcome.ReactivationFailed, Lock: LockReason.MachineTransferred,
                Message: result.Message, Reactivation: result);
        }

        // A transport failure or an unreadable answer counts as unreachable, and its message is
        // dropped because it is not a server verdict.
        var offline = result.Outcome is ActivationOutcome.NoInternet
            or ActivationOutcome.ServerError;
        return new LicenceGateResult(LaunchDecision.Locked, check,
            offline ? OnlineOutcome.Offline : OnlineOutcome.ReactivationFailed,
            Lock: (await _store.LoadAsync(ct).ConfigureAwait(false)).KeptLock
                ?? state.KeptLock,
            Message: offline ? null : result.Message,
            Reactivation: result);
    }

    /// <summary>
    /// An explicit (re-)activation: saves on success.
    /// </summary>
    /// <param name="licenceKey">The licence key to activate.</param>
    /// <param name="shopName">The shop name to bind to the seat.</param>
    /// <param name="ct">Cancellation.</param>
    public Task<ActivationResult> ActivateAsync(
        string licenceKey,
        string shopName,
        CancellationToken ct = default) =>
        ActivateCoreAsync(licenceKey, shopName, null, ct);

    /// <summary>
    /// Asks the server to move the licence to a new shop name. A product-blind request
    /// rejected for the product is retried once with the other product.
    /// </summary>
    /// <param name="newShopName">The shop name the licence should move to.</param>
    /// <param name="licenceKey">The serial to transfer; the saved key when empty.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<ApiResult<TransferReceipt>> RequestTransferAsync(
        string newShopName,
        string? licenceKey = null,
        CancellationToken ct = default)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        var key = LicenceApiClient.NormaliseKey(
            string.IsNullOrWhiteSpace(licenceKey) ? state.LicenceKey : licenceKey);
        // A product already known for the key skips the guessing. The fallback retry runs only
        // when the product came from configuration.
        var confirmed = KnownProduct(state, key);
        var first = confirmed ?? Options.ProductSlug;
        var machineId = _machine.GetMachineId();

        var reply = await _api.RequestTransferAsync(key, machineId, newShopName, first, ct)
            .ConfigureAwait(false);
        if (confirmed is null
            && reply.Error is { StatusCode: 422 } error
            && error.Code == TransferNotFoundForProductText)
        {
            var retry = await _api.RequestTransferAsync(
                    key, machineId, newShopName, LicenceProducts.Other(first), ct)
                .ConfigureAwait(false);
            // The retry's answer replaces the first only when it is not the same product
            // rejection. If both are rejected, the first reply is returned.
            if (!(retry.Error is { StatusCode: 422 } retryError
                && retryError.Code == TransferNotFoundForProductText))
            {
                return retry;
            }
        }

        return reply;
    }

    /// <summary>
    /// Core activation. A known product is sent as is; a product-blind call that the
    /// server rejects for the product is retried once with the other product.
    /// </summary>
    /// <param name="licenceKey">The serial to activate.</param>
    /// <param name="shopName">The shop name to bind to the seat.</param>
    /// <param name="timeout">Per-call override; null keeps
    /// <see cref="LicenceServerOptions.ActivationTimeout"/>.</param>
    /// <param name="ct">Cancellation.</param>
    private async Task<ActivationResult> ActivateCoreAsync(
        string licenceKey,
        string shopName,
        TimeSpan? timeout,
        CancellationToken ct)
    {
        var machineId = _machine.GetMachineId();
        // The key is normalised only for lookups and the cache. The server and the store still
        // receive the key exactly as the caller gave it.
        var key = LicenceApiClient.NormaliseKey(licenceKey);

        // A product already known for this serial skips the product-blind probe.
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        var confirmed = KnownProduct(state, key);

        var first = confirmed
            ?? Options.ProductSlug;

        // The retry's answer replaces the first only when it is not the same rejection.
        var result = await _api.ActivateAsync(
                licenceKey, machineId, shopName, first, ct, timeout)
            .ConfigureAwait(false);
        if (confirmed is null && result.IsNotFoundForProduct)
        {
            var retry = await _api.ActivateAsync(
                    licenceKey, machineId, shopName,
                    LicenceProducts.Other(first), ct, timeout)
                .ConfigureAwait(false);
            if (!retry.IsNotFoundForProduct)
            {
                result = retry;
            }
        }

        var product = result.ProductSlug;
        // These outcomes each mean the server matched the serial to a product, so that product is
        // remembered for later calls in this process.
        if (product is not null && result.Outcome
            is ActivationOutcome.Success or ActivationOutcome.MachineLimitReached)
        {
            _confirmedProducts[key] = product;
        }

        if (result.IsSuccess)
        {
            // When the grant does not name a product, the product from the activation answer is
            // filled in, so the saved state can later skip the product probe.
            var grant = string.IsNullOrWhiteSpace(result.Grant.Product)
                ? result.Grant with { Product = product }
                : result.Grant;
            var current = await _store.LoadAsync(ct).ConfigureAwait(false);
            await _store.SaveAsync(
                    current.WithActivation(grant, licenceKey,
                        shopName, machineId) with
                    {
                        // Remembered server facts follow the key: kept only across a
                        // reactivation of the same serial.
                        OfflineGraceDays = string.Equals(
                            current.LicenceKey, key, StringComparison.Ordinal)
                            ? current.OfflineGraceDays
                            : 0,
                    },
                    ct)
                .ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// The product known for a serial: the saved state's own for the same key, else one
    /// the server confirmed during this process.
    /// </summary>
    private string? KnownProduct(LicenceState state, string key)
    {
        // The saved product counts only when it belongs to the same key. Otherwise a product from
        // another serial would be sent.
        if (string.Equals(state.LicenceKey, key, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(state.Product))
        {
            return state.Product;
        }

        return _confirmedProducts.TryGetValue(key, out var product) ? product : null;
    }

    /// <summary>
    /// Adopts a seat that a cloud transfer granted for this POS, saving the grant with the
    /// serial and the shop name it was applied with.
    /// </summary>
    /// <param name="grant">The signed grant.</param>
    /// <param name="licenceKey">The serial that just transferred.</param>
    /// <param name="shopName">The shop name the transfer was applied with.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task AdoptCloudSeatAsync(
        ActivationGrant grant, string licenceKey, string shopName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(grant);
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        await _store.SaveAsync(
                state.WithActivation(grant, licenceKey, shopName, _machine.GetMachineId()), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Pure local operation — drops what this POS is activated as. Frees no server seat.
    /// </summary>
    /// <param name="ct">Cancellation.</param>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        await _store.SaveAsync(state.WithActivationCleared(), ct).ConfigureAwait(false);
    }

    /// <summary>Days remaining (for the main-page banner) from the current local state.</summary>
    /// <param name="ct">Cancellation.</param>
    public async Task<int?> DaysRemainingAsync(CancellationToken ct = default)
    {
        var (_, check) = await LoadAndCheckAsync(ct).ConfigureAwait(false);
        return check.DaysRemaining;
    }

    // ------------------------------------------------------------------
    // internals
    // ------------------------------------------------------------------

    /// <summary>
    /// Handling for a 401 on an authenticated ping: re-activate with the kept full key;
    /// if that fails, decide from the re-read local state.
    /// </summary>
    private async Task<LicenceGateResult> ReactivateAfter401Async(
        LicenceState state,
        LicenceCheck local,
        PingResult ping,
        CancellationToken ct)
    {
        ActivationResult? reactivation = null;
        // With no saved key there is nothing to re-activate with, so the method falls straight
        // through to the local recheck.
        if (state.LicenceKey.Length > 0)
        {
            var shopName = state.ShopName.Length > 0 ? state.ShopName : UnknownShopName;
            reactivation = await ActivateCoreAsync(
                    state.LicenceKey, shopName, Options.ReactivateTimeout, ct)
                .ConfigureAwait(false);
            // On success the earlier local check is returned as it was, not a fresh one taken
            // after the new seat was saved.
            if (reactivation.IsSuccess)
            {
                return new LicenceGateResult(LaunchDecision.Unlocked, local,
                    OnlineOutcome.Reactivated, Ping: ping, Reactivation: reactivation);
            }
        }

        var (current, recheck) = await LoadAndCheckAsync(ct).ConfigureAwait(false);
        if (reactivation?.Outcome == ActivationOutcome.MachineTransferred)
        {
            await _store.SaveAsync(current.WithActivationTransferred(), ct).ConfigureAwait(false);
            return new LicenceGateResult(LaunchDecision.Locked,
                LicenceRules.Check(current.WithActivationTransferred(), recheck.TrustedNow),
                OnlineOutcome.ReactivationFailed,
                Lock: LockReason.MachineTransferred,
                Message: reactivation.Message, Ping: ping, Reactivation: reactivation);
        }
        // The saved activation still stands here, so a failed re-activation does not lock the
        // shop.
        if (recheck.IsActivated)
        {
            return new LicenceGateResult(LaunchDecision.Unlocked, recheck,
                OnlineOutcome.ReactivationFailed,
                Reactivation: reactivation,
                Message: reactivation?.Message,
                Ping: ping);
        }

        // Not activated after the attempt — commit the lock from the new local reading.
        var lockReason = LocalLockReason(recheck.Status);
        await _store.SaveAsync(current.WithActivationLocked(lockReason), ct).ConfigureAwait(false);
        return new LicenceGateResult(LaunchDecision.Locked, recheck,
            OnlineOutcome.ReactivationFailed,
            Lock: lockReason,
            Message: reactivation?.Message,
            Ping: ping,
            Reactivation: reactivation);
    }

    /// <summary>
    /// The single load point: advances the trusted-time anchor and persists the advanced
    /// state when it changed.
    /// </summary>
    private async Task<(LicenceState State, LicenceCheck Check)> LoadAndCheckAsync(
        CancellationToken ct)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        var (now, advanced) = TrustedClock.Advance(state, _clock.Now);
        // The state is saved only when the anchor actually moved, which is detected by reference
        // identity. This avoids a store write on every read.
        if (!ReferenceEquals(advanced, state))
        {
            await _store.SaveAsync(advanced, ct).ConfigureAwait(false);
        }

        return (advanced, LicenceRules.Check(advanced, now));
    }

    /// <summary>
    /// Every status other than TrialExpired maps to LicenceExpired, including NeverActivated.
    /// </summary>
    private static LockReason LocalLockReason(LicenceStatus status) =>
        status == LicenceStatus.TrialExpired ? LockReason.TrialExpired : LockReason.LicenceExpired;
}

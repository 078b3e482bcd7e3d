using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// When the app covers the screen with its lock. Input resets the clock; leaving the seat — signing
/// out, or going back to QuavaRix Offline, which signs out — puts the running clock away and the next
/// sign-in starts a fresh one. Locking a signed-out app would ask for a name nobody has entered.
/// </summary>
public sealed partial class IdleLock : ObservableObject
{
    public const int DefaultMinutes = 15;

    /// <summary>
    /// The warning arrives this long before the cover — long enough to read, short enough that a
    /// notice left running cannot pass the deadline.
    /// </summary>
    public static readonly TimeSpan WarningLead = TimeSpan.FromSeconds(30);

    /// <summary>Whether the cover is up right now.</summary>
    [ObservableProperty]
    private bool _isLocked;

    public int Minutes { get; private set; } = DefaultMinutes;

    private readonly Func<DateTimeOffset> _now;
    private readonly Func<bool> _isSignedIn;
    private DateTimeOffset _lastInput;

    public IdleLock(Func<DateTimeOffset> now, Func<bool> isSignedIn)
    {
        _now = now;
        _isSignedIn = isSignedIn;
        _lastInput = now();
    }

    /// <summary>A value of zero is the setting meaning Never: no clock, no cover.</summary>
    public bool IsEnabled => Minutes > 0;

    /// <summary>Time left before the cover, or null when there is nothing running — off, locked, or no seat.</summary>
    public TimeSpan? Remaining => IsEnabled && !IsLocked
        ? _lastInput + TimeSpan.FromMinutes(Minutes) - _now()
        : null;

    /// <summary>Whether the countdown notice should be up — inside the lead before the deadline, but only while signed in.</summary>
    public bool WarningDue => Remaining is { } r && r > TimeSpan.Zero && r <= WarningLead && _isSignedIn();

    /// <summary>Applies the setting; zero turns the lock off, and any change starts a fresh count.</summary>
    public void Configure(int minutes)
    {
        // Negative minutes clamp to zero, which is Never; the fresh start stops an old last-input
        // time from locking at once under a shorter setting.
        Minutes = Math.Max(0, minutes);
        _lastInput = _now();
    }

    /// <summary>Input resets the count; nothing counts while it is disabled or under the cover.</summary>
    public void Touch()
    {
        // Input under the cover must not move the clock; only Unlock restarts it.
        if (IsLocked || !IsEnabled)
        {
            return;
        }

        _lastInput = _now();
    }

    /// <summary>
    /// One heartbeat: raises the cover once the limit passes. Signed out, the clock restarts instead,
    /// so the cover waits for the next sign-in.
    /// </summary>
    /// <returns>True when the heartbeat just raised the cover itself.</returns>
    public bool Tick()
    {
        if (IsLocked || !IsEnabled)
        {
            return false;
        }

        // Example: with 15 minutes and last input at 10:00, every tick before 10:15 returns false.
        if (_now() - _lastInput < TimeSpan.FromMinutes(Minutes))
        {
            return false;
        }

        // Signed out, the clock restarts on each lapse, so after sign-in the full period runs
        // again instead of locking at once.
        if (!_isSignedIn())
        {
            _lastInput = _now();
            return false;
        }

        IsLocked = true;
        return true;
    }

    /// <summary>Puts the cover down — a fresh sign-in of the same seat, or going back to QuavaRix Offline.</summary>
    public void Unlock()
    {
        IsLocked = false;
        // Touch runs after IsLocked is cleared, because it ignores calls while locked; in the
        // other order the stale time would lock again on the next tick.
        Touch();
    }
}

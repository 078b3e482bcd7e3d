namespace QuavaRix.Core;

/// <summary>The time source the whole product dates from, so tests and restores can pin it.</summary>
public interface IClock
{
    /// <summary>The current instant.</summary>
    DateTimeOffset Now { get; }

    /// <summary>The current wall-clock time of this machine, as the legacy app stored it.</summary>
    DateTime LocalNow { get; }

    /// <summary>This machine's calendar day.</summary>
    DateOnly Today { get; }
}

/// <summary>The machine's own clock.</summary>
public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();

    private SystemClock()
    {
    }

    public DateTimeOffset Now => DateTimeOffset.Now;

    public DateTime LocalNow => DateTime.Now;

    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}

/// <summary>A clock held at one instant, so every timestamp a job writes is the same.</summary>
public sealed class FixedClock(DateTimeOffset now) : IClock
{
    public DateTimeOffset Now => now;

    public DateTime LocalNow => now.LocalDateTime;

    public DateOnly Today => DateOnly.FromDateTime(now.LocalDateTime);
}

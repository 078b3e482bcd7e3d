using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Bookings;

/// <summary>
/// A booking's lifecycle, as build 7's BookingStatus.cs stored it.
/// </summary>
public static class BookingStatus
{
    /// <summary>
    /// Stored status words; existing booking rows are compared against these exact strings.
    /// </summary>
    public const string Open = "Open";

    public const string Completed = "Completed";

    public const string Cancelled = "Cancelled";
}

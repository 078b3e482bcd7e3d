/*
 * Checks that ISO text round-trips: a local time prints microseconds with no offset, and text with
 * an offset parses to UTC and prints milliseconds with Z. Parsing rolls an out-of-range field
 * forward, so month 13 becomes January of the next year, and gives null for other layouts or null.
 */
using QuavaRix.Core;

namespace QuavaRix.Tests.Core;

public class LegacyDatesTests
{
    [Fact]
    public void Iso_text_reads_back_to_the_same_time()
    {
        var local = new DateTime(2024, 3, 5, 14, 7, 9, 120, DateTimeKind.Local).AddTicks(4500);
        Assert.Equal("2024-03-05T14:07:09.120450", local.ToIso());
        Assert.Equal(local, LegacyDates.TryParse(local.ToIso()));

        var utc = LegacyDates.TryParse("2024-03-05 10:00:00+05:00")!.Value;
        Assert.Equal(DateTimeKind.Utc, utc.Kind);
        Assert.Equal("2024-03-05T05:00:00.000Z", utc.ToIso());
    }

    [Fact]
    public void Parse_rolls_fields_over_and_refuses_other_text()
    {
        Assert.Equal(new DateTime(2025, 1, 1), LegacyDates.TryParse("2024-13-01"));
        Assert.Null(LegacyDates.TryParse("05/03/2024"));
        Assert.Null(LegacyDates.TryParse(null));
    }
}

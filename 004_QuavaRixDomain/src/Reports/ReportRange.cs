namespace QuavaRix.Domain.Reports;

/// <summary>
/// A report period: one day, a named month, or a span picked on the calendar.
/// The inclusive instants a report is allowed to read from.
/// </summary>
public sealed record ReportRange(DateTime From, DateTime To, string? Preset = null);

/// <summary>The toolbar's presets, as ranges.</summary>
public static class ReportPeriods
{
    /// <summary>
    /// These ids must equal the Preset keys below, or a chip maps to null.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> Chips =
    [
        ("today", "Today"),
        ("month", "This Month"),
        ("lastMonth", "Last Month"),
        ("year", "This Year"),
    ];

    /// <summary>The inspector's tabs, in Tab order.</summary>
    public static readonly IReadOnlyList<string> Tabs =
    [
        "Profit & Loss",
        "Sales Report",
        "Top Products",
        "Expenses",
        "Recovery",
    ];

    /// <summary>
    /// Keys shared by the toolbar chips and the inspector's quick actions.
    /// </summary>
    public const string Today = "today";
    public const string Month = "month";
    /// <summary>
    /// Only the toolbar offers this key; InspectorQuick returns null for it.
    /// </summary>
    public const string LastMonth = "lastMonth";
    public const string Year = "year";

    /// <summary>Last 30 days, shown the instant the report opens.</summary>
    public const string Last30 = "last30";

    /// <summary>
    /// Keeps the time of day: opening at 10:00 starts the range at 10:00 thirty days earlier, not
    /// at midnight.
    /// </summary>
    public static ReportRange Initial(DateTime now) => new(now.AddDays(-30), now, Last30);

    /// <summary>
    /// Maps a quick-range button to a range; null for a key we do not recognise.
    /// </summary>
    public static ReportRange? Preset(string key, DateTime now) => key switch
    {
        Today => new ReportRange(now.Date, now, Today),
        Month => new ReportRange(new DateTime(now.Year, now.Month, 1), now, Month),
        LastMonth => LastMonthRange(now),
        Year => new ReportRange(new DateTime(now.Year, 1, 1), now, Year),
        _ => null,
    };

    /// <summary>
    /// Unlike the other presets, this one ends at the last millisecond of the prior month rather
    /// than at now, since that month is complete.
    /// </summary>
    private static ReportRange LastMonthRange(DateTime now)
    {
        // Going through the first of the current month avoids asking for a day number the prior
        // month lacks. For example, 31 March minus one month would need 31 February.
        var firstOfThis = new DateTime(now.Year, now.Month, 1);
        // One day before the 1st is always the prior month's last day, whatever its length; in
        // January it lands on 31 December of the previous year.
        var lastOfPrior = firstOfThis.AddDays(-1);
        return new ReportRange(
            new DateTime(lastOfPrior.Year, lastOfPrior.Month, 1),
            new DateTime(lastOfPrior.Year, lastOfPrior.Month, lastOfPrior.Day, 23, 59, 59, 999),
            LastMonth);
    }

    /// <summary>
    /// From the calendar — the day picked was the whole day, so "to" runs to its last
    /// millisecond.
    /// </summary>
    public static ReportRange Picked(DateTime start, DateTime end) => new(
        start.Date,
        new DateTime(end.Year, end.Month, end.Day, 23, 59, 59, 999));

    /// <summary>The read-out under the quick ranges: "from — to".</summary>
    public static string RangeLabel(DateTime from, DateTime to) => ReportText.Date(from) + " — " + ReportText.Date(to);

    /// <summary>
    /// The P&amp;L read-out: the same range as RangeLabel with a wider-spaced dash.
    /// </summary>
    public static string ProfitLossLabel(DateTime from, DateTime to) =>
        ReportText.Date(from) + "  —  " + ReportText.Date(to);

    /// <summary>
    /// The inclusive bounds every report filters by, as ISO text. The end runs to the last
    /// second of its day so sales made during the last day are included.
    /// </summary>
    public static (string Start, string End) WholeDays(DateTime from, DateTime to) => (
        QuavaRix.Core.LegacyDates.ToIso(from.Date),
        QuavaRix.Core.LegacyDates.ToIso(new DateTime(to.Year, to.Month, to.Day, 23, 59, 59)));

    /// <summary>Whether one day is both ends — today's reports word themselves differently.</summary>
    public static bool SameDay(DateTime a, DateTime b) => a.Date == b.Date;

    /// <summary>
    /// The Recovery tab's title: one date when both ends fall on the same day, both ends
    /// otherwise.
    /// </summary>
    public static string RecoveredTabLabel(DateTime from, DateTime to) =>
        "Recovered  ·  " + ReportText.Date(from) + (SameDay(from, to) ? "" : " — " + ReportText.Date(to));

    /// <summary>
    /// The inspector's period does not ride in from the register's range: it opens to the
    /// current month and its own toolbar decides what follows.
    /// </summary>
    public static ReportRange InspectorInitial(DateTime now) => new(new DateTime(now.Year, now.Month, 1), now, Month);

    /// <summary>The toolbar's three quick actions.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> InspectorQuickActions =
    [
        ("today", "Today"),
        ("month", "This Month"),
        ("year", "This Year"),
    ];

    /// <summary>
    /// Maps a quick action to its range; null for a key we do not recognise.
    /// </summary>
    public static ReportRange? InspectorQuick(string key, DateTime now) => key switch
    {
        Today => new ReportRange(now.Date, now, Today),
        Month => new ReportRange(new DateTime(now.Year, now.Month, 1), now, Month),
        Year => new ReportRange(new DateTime(now.Year, 1, 1), now, Year),
        _ => null,
    };

    /// <summary>From the inspector's own day calendar: that day, from its first instant.</summary>
    public static DateTime InspectorPickedFrom(DateTime picked) => picked.Date;

    /// <summary>To the same day, up to its last millisecond.</summary>
    public static DateTime InspectorPickedTo(DateTime picked) =>
        new(picked.Year, picked.Month, picked.Day, 23, 59, 59, 999);

    /// <summary>
    /// The last moment the calendar offers: one day past now.
    /// </summary>
    public static DateTime InspectorLastPickable(DateTime now) => now.AddDays(1);

    /// <summary>The number of days a range covers, both ends counted.</summary>
    public static string InspectorDays(DateTime from, DateTime to) =>
        $"{(to - from).Days + 1} days";

    /// <summary>
    /// The oldest day the month calendar offers.
    /// </summary>
    public static readonly DateTime FirstPickableDay = new(2020, 1, 1);

    /// <summary>
    /// The read-out text for a quick range: the label, a colon, then the date.
    /// </summary>
    public static string InspectorChip(string label, DateTime date) => $"{label}: {ReportText.Date(date)}";
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>One range of register activity, with everything a day page hangs off its
/// tabs: the three entry-backed streams, the settlements granted the entries, and
/// the cheque notes keyed onto them.</summary>
/// <param name="From">First day of the fetched range.</param>
/// <param name="To">Last day of the fetched range.</param>
public sealed record RegisterDay(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DailyEntry> CreditSales,
    IReadOnlyList<DailyEntry> Received,
    IReadOnlyList<DailyEntry> PaidOut,
    IReadOnlyList<DailyEntry> Settlements,
    IReadOnlyDictionary<ChequeKey, ChequeNote> Cheques)
{
    /// <summary>The entries a tab's table walks. Any tab other than credit sales,
    /// received and paid-out gets the settlements.</summary>
    public IReadOnlyList<DailyEntry> Entries(RegisterTab tab) => tab switch
    {
        RegisterTab.CreditSales => CreditSales,
        RegisterTab.Received => Received,
        RegisterTab.PaidOut => PaidOut,
        _ => Settlements
    };

    /// <summary>The cheque note behind an entry, or null when none is keyed onto it.</summary>
    public ChequeNote? ChequeFor(DailyEntry entry)
    {
        // A null entry throws ArgumentNullException rather than reading as "no cheque", so a null
        // result always means a real entry with no note keyed onto it.
        ArgumentNullException.ThrowIfNull(entry);
        // TryGetValue keeps a missing key from throwing; an entry without a note returns null, and
        // callers must handle that for every tab. The match rests on the key ChequeKey.Of derives
        // from the entry, so two entries yielding the same key share one note.
        return Cheques.TryGetValue(ChequeKey.Of(entry), out var note) ? note : null;
    }
}

/// <summary>
/// Map-shaping helpers shared by the daily-entry call sites, plus the date → key encoder.
/// </summary>
internal static class DailyEntryRows
{
    /// <summary>Maps a result set of ledger rows to entries.</summary>
    public static IReadOnlyList<DailyEntry> Map(IEnumerable<QuavaRix.Data.DbRow> rows) =>
        rows.Select(DailyEntry.FromRow).ToList();

    /// <summary>The date's <c>yyyy-MM-dd</c> key.</summary>
    public static string Key(DateOnly d) =>
        $"{d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)}-{d.Month:00}-{d.Day:00}";
}

namespace QuavaRix.Domain.DailyRegister;

/// <summary>Pure helpers behind the cash-up register screens.</summary>
public static class DailyRegisterRules
{
    /// <summary>The earliest day anyone can pick — a single-date picker lists nothing before it.</summary>
    public static readonly DateOnly FirstPickableDay = new(2020, 1, 1);

    /// <summary>The register's opening line when it shows today alone.</summary>
    public const string TodaySubtitle = "Everything that happened today, entry by entry";

    /// <summary>Whether a range is today alone — the one view that follows the live current day.</summary>
    public static bool IsToday(DateOnly from, DateOnly to, DateOnly today) => from == today && to == today;

    /// <summary>
    /// The furthest forward a picker may go from <paramref name="today"/>: one day.
    /// </summary>
    public static DateOnly LastPickableDay(DateOnly today) => today.AddDays(1);

    /// <summary>
    /// Any tab not named here, Settlements included, falls to the default arm, so a new enum member
    /// would be labelled as Settlements.
    /// </summary>
    public static string TabLabel(RegisterTab tab, int count) => tab switch
    {
        RegisterTab.CreditSales => $"Credit Sales ({count})",
        RegisterTab.Received => $"Received ({count})",
        RegisterTab.PaidOut => $"Paid Out ({count})",
        _ => $"Settlements ({count})",
    };

    /// <summary>
    /// As in TabLabel, the default arm catches Settlements and any tab not listed.
    /// </summary>
    public static string Title(RegisterTab tab) => tab switch
    {
        RegisterTab.CreditSales => "Credit Sales",
        RegisterTab.Received => "Money Received",
        RegisterTab.PaidOut => "Payments Made",
        _ => "Party Settlements",
    };

    /// <summary>
    /// The message for a tab with nothing in it. Deliberately says why, not just
    /// that it is empty — "no data" teaches nothing.
    /// </summary>
    public static (string Title, string Subtitle) EmptyState(RegisterTab tab) => tab switch
    {
        RegisterTab.CreditSales => ("No goods went out on udhaar",
            "A fully paid bill is a receipt, not a credit sale — look on the Received tab."),

        RegisterTab.Received => ("No money came in",
            "Bills paid in full at the counter are not shown here — nothing was owed, so nothing "
            + "was recovered. See the Day Book for cash sales. Bills settled from an advance are "
            + "left out too: that money was counted on the booking day."),

        RegisterTab.PaidOut => ("No money went out",
            "Supplier payments, purchases, expenses and cash loans appear here."),

        _ => ("No settlements today",
            "When a customer pays one of your suppliers directly, both khatas move but no cash "
            + "reaches the shop — so it is recorded here, not with receipts."),
    };

    /// <summary>The summary cards for one tab, computed from the rows it shows.</summary>
    public static IReadOnlyList<RegisterStat> Summary(RegisterTab tab, IReadOnlyList<DailyEntry> rows) => tab switch
    {
        RegisterTab.CreditSales => CreditSummary(rows),
        RegisterTab.Settlements => SettlementSummary(rows),
        _ => MoneySummary(rows),
    };

    public static IReadOnlyList<RegisterStat> CreditSummary(IReadOnlyList<DailyEntry> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Only rows with channel exactly "retail" or "wholesale" are counted, so the two bill
        // counts can add up to less than the number of rows.
        return
        [
            new RegisterStat("On udhaar", Amount: rows.Sum(e => e.Amount)),
            new RegisterStat("Parties", Count: Parties(rows)),
            new RegisterStat("Retail bills", Count: rows.Count(e => e.Channel == "retail")),
            new RegisterStat("Wholesale bills", Count: rows.Count(e => e.Channel == "wholesale")),
        ];
    }

    /// <summary>Total, then the cash / bank / cheque split.</summary>
    public static IReadOnlyList<RegisterStat> MoneySummary(IReadOnlyList<DailyEntry> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // A row marked both cash and cheque would be counted in both sums, and Total would count
        // it twice.
        var cash = rows.Where(e => e.IsCash).Sum(e => e.Amount);
        var cheque = rows.Where(e => e.IsCheque).Sum(e => e.Amount);
        // Advance-paid rows fall into none of the three buckets, so they never reach Total. That
        // money was counted on the booking day. Example: cash 500, cheque 200, bank 300, advance
        // 400 gives a Total of 1000.
        var bank = rows.Where(e => !e.IsCash && !e.IsCheque && !e.IsFromAdvance).Sum(e => e.Amount);

        return
        [
            new RegisterStat("Total", Amount: cash + cheque + bank),
            new RegisterStat("Cash", Amount: cash),
            new RegisterStat("Bank / wallet", Amount: bank),
            new RegisterStat("Cheques", Amount: cheque),
        ];
    }

    /// <summary>
    /// Settlements move khatas, not the till — so the cards show what changed
    /// rather than a total of money.
    /// </summary>
    public static IReadOnlyList<RegisterStat> SettlementSummary(IReadOnlyList<DailyEntry> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // One settlement lowers both khatas by the same sum, so a single total feeds all three
        // amount cards.
        var total = rows.Sum(e => e.Amount);

        return
        [
            new RegisterStat("Settled", Amount: total),
            new RegisterStat("Customers owe less", Amount: total),
            new RegisterStat("You owe suppliers less", Amount: total),
            new RegisterStat("Parties", Count: Parties(rows)),
        ];
    }

    /// <summary>
    /// The text of an entry's chip — the cheque number for a cheque, so it can be
    /// followed up, otherwise the mode and, where known, the name of the account
    /// the money went into.
    /// </summary>
    public static string ChipLabel(DailyEntry entry, ChequeNote? cheque)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The cheque chip shows only when the entry is a cheque and its note was found. Otherwise
        // it falls back to the mode label.
        if (entry.IsCheque && cheque is not null)
            return "Cheque " + cheque.Number + (cheque.DueDate is not null ? " · due " + cheque.DueDate : string.Empty);

        // A null or empty account name leaves just the mode label, with no trailing separator.
        return string.IsNullOrEmpty(entry.AccountName)
            ? entry.ModeLabel
            : entry.ModeLabel + " · " + entry.AccountName;
    }

    /// <summary>Whether the amount shown is a part-payment against a larger bill.</summary>
    public static bool ShowsBillTotal(DailyEntry entry) =>
        entry?.BillTotal is { } total && total > entry.Amount;

    /// <summary>The absolute value, for a balance shown under the party's name.</summary>
    public static decimal? ShownBalance(DailyEntry entry) => entry?.PartyBalance is { } b ? Math.Abs(b) : null;

    /// <summary>
    /// Rows with no party are grouped under one "—" key, so they count as one party together. Names
    /// are compared ordinally, so "Ram" and "ram" count as two parties.
    /// </summary>
    private static int Parties(IReadOnlyList<DailyEntry> rows) =>
        rows.Select(e => e.Party ?? "—").Distinct(StringComparer.Ordinal).Count();
}

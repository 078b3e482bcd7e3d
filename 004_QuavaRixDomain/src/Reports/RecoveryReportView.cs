/*
 * Builds the recovery report from the pending-customer rows, the rows recovered in the period and
 * the amount owed by shops. The balances and recovered amounts are summed into totals starting at
 * zero, which feed the cards. The shop amount appears as a hint when the report is empty and as a
 * card otherwise. The recovered and pending lists each get their own empty text.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Domain.Reports;

/// <summary>What the recovery report shows — the cards, the hints, and the
/// two column lists (recovered this period + still pending).</summary>
public sealed record RecoveryReportView(
    bool IsEmpty,
    string? EmptyText,
    string? ShopsHint,
    IReadOnlyList<ReportCard> Cards,
    string RecoveredTab,
    string PendingTab,
    string? RecoveredEmpty,
    IReadOnlyList<RecoveryListRow> RecoveredRows,
    string? PendingEmpty,
    IReadOnlyList<RecoveryListRow> PendingRows)
{
    /// <summary>The table header rows of the two lists.</summary>
    public static readonly IReadOnlyList<string> RecoveredColumns = ["Customer", "Village", "Payments", "Recovered"];
    /// <summary>
    /// Pending rows are built with null Payments, so this header has no Payments column.
    /// </summary>
    public static readonly IReadOnlyList<string> PendingColumns = ["Customer", "Village", "Balance"];

    /// <summary>The recovery report — empty when there are neither pending
    /// customers nor recoveries; shopsPending 0 → the Shops card is dropped.</summary>
    public static RecoveryReportView For(
        IReadOnlyList<PendingCustomerRow> customers,
        IReadOnlyList<RecoveredRow> recovered,
        DateTime from,
        DateTime to,
        decimal shopsPending)
    {
        // Null lists throw here, before any totals are summed.
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(recovered);
        // An empty list sums to 0.
        var pending = customers.Aggregate(0d, (s, c) => s + c.Balance.ToReal());
        var collected = recovered.Aggregate(0d, (s, r) => s + r.Amount.ToReal());
        var shops = shopsPending.ToReal();
        // Only a positive shop amount gives a hint; zero or negative gives null.
        var shopsHint = shops > 0
            ? ReportText.Currency(shops) + " is owed by shops — see Shop Khata."
            : null;
        // Empty only when both lists are empty; if just one is empty, the full view is built and
        // that list gets its own empty text instead.
        if (customers.Count == 0 && recovered.Count == 0)
        {
            // This is the only branch that passes the shop hint through; both tab labels are empty
            // strings.
            return new RecoveryReportView(
                true,
                "No customer recoveries pending",
                shopsHint,
                Array.Empty<ReportCard>(),
                string.Empty,
                string.Empty,
                null,
                Array.Empty<RecoveryListRow>(),
                null,
                Array.Empty<RecoveryListRow>());
        }

        // The cards keep this fixed order: Recovered, Total Pending, Customers.
        var cards = new List<ReportCard>
        {
            new("Recovered", ReportText.Currency(collected), "success"),
            new("Total Pending", ReportText.Currency(pending), "danger"),
            new("Customers", customers.Count.ToString(CultureInfo.InvariantCulture), "warning"),
        };
        // Uses the same positive test as the hint, so the shop figure shows as either the hint or
        // this card, never both.
        if (shops > 0)
        {
            cards.Add(new ReportCard("Owed by Shops", ReportText.Currency(shops), "info"));
        }

        // Example: no recoveries and two pending customers give RecoveredEmpty text, a null
        // PendingEmpty and a Customers card of 2.
        return new RecoveryReportView(
            false,
            null,
            null,
            cards,
            ReportPeriods.RecoveredTabLabel(from, to),
            "Still Pending",
            recovered.Count == 0 ? "Nothing was collected in this period" : null,
            recovered
                .Select(r => new RecoveryListRow(Initial(r.Name), r.Name, r.Village, r.Payments, ReportText.Currency(r.Amount)))
                .ToList(),
            customers.Count == 0 ? "No customer recoveries pending" : null,
            customers
                .Select(c => new RecoveryListRow(Initial(c.Name), c.Name, c.Village, null, ReportText.Currency(c.Balance)))
                .ToList());
    }

    /// <summary>The name avatar — the first letter, uppercased.</summary>
    public static string Initial(string name) =>
        name.Length > 0 ? name[..1].ToUpperInvariant() : string.Empty;
}

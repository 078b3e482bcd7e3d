using QuavaRix.Domain.Ledger;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>The window's own terms for what Print and Excel carry.</summary>
public static class StatementExports
{
    /// <summary>The note printed under both exports.</summary>
    public const string CoversAll = "Print and Excel cover every date";

    /// <summary>The ledger entries behind the statement's lines.</summary>
    public static IReadOnlyList<LedgerEntry> Entries(IEnumerable<StatementLine> lines)
        => StatementExportData.Entries(lines);

    /// <summary>The rows the customer ledger's two money cards read, spelled out.</summary>
    public static IReadOnlyDictionary<string, decimal> Totals(CustomerSaleTotals totals)
        => StatementExportData.Totals(totals);

    /// <summary>The rows the supplier ledger's two money cards read, spelled out.</summary>
    public static IReadOnlyDictionary<string, decimal> Totals(PurchaseTotals totals)
        => StatementExportData.Totals(totals);

    /// <summary>Every bill's own wording, for both exports.</summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> ItemsBySale(IEnumerable<StatementLine> lines)
        => StatementExportData.ItemsBySale(lines);
}

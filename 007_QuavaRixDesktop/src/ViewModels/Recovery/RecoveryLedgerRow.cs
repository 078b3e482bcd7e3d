/*
 * Wraps one ledger entry and its running balance as a bindable row, formatting date, time, amounts
 * and balance as text and matching them against a search query. A positive amount shows as credit
 * given, and a zero or negative amount shows as payment received. Rows that reference a sale can
 * expand. The first expansion calls the supplied loader and keeps the formatted item lines for
 * later toggles.
 */
using System.Globalization;
using System.Linq;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>
/// One ledger line in the Recovery page, with its running balance.
/// </summary>
public sealed partial class RecoveryLedgerRow : ObservableObject
{
    private readonly ChainedEntry chained;
    /// <summary>
    /// Called with the entry's reference id; a null result produces an empty item list rather than
    /// an error.
    /// </summary>
    private readonly Func<long, Sale?> loadSale;

    [ObservableProperty] private bool _isExpanded;
    /// <summary>
    /// Null means not yet loaded; once set it stays cached even after the row collapses again.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SaleItemLine>? _items;

    public RecoveryLedgerRow(ChainedEntry chained, Func<long, Sale?> loadSale)
    {
        this.chained = chained;
        this.loadSale = loadSale;
        Entry = chained.Entry;
    }

    public LedgerEntry Entry { get; }

    /// <summary>
    /// Falls back to the stored raw date string when no parsed date value exists.
    /// </summary>
    public string DateText => Entry.TransactionDateValue is { } d ? Fmt.Date(d) : Entry.TransactionDate;

    public string TimeText => Entry.TransactionDateValue is { } d
        ? d.ToString("h:mm tt", CultureInfo.InvariantCulture)
        : string.Empty;

    public bool IsCredit => Entry.Amount > 0m;
    public string Type => Entry.TransactionType;
    public string Details => string.IsNullOrEmpty(Entry.Description) ? "—" : Entry.Description!;
    public string CreditGiven => Entry.Amount > 0m ? Fmt.Money(Entry.Amount) : "—";
    /// <summary>
    /// A zero amount lands here, so it shows as a payment of 0 rather than "—".
    /// </summary>
    public string PaymentReceived => Entry.Amount <= 0m ? Fmt.Money(Math.Abs(Entry.Amount)) : "—";
    public string BalanceText => Fmt.Money(chained.Balance);
    /// <summary>True when there is still money outstanding.</summary>
    public bool BalanceOwed => chained.Balance > 0m;

    /// <summary>Matches the row against the page's free-text search.</summary>
    public bool Matches(string query) =>
        Type.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        Details.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        DateText.Contains(query, StringComparison.Ordinal) ||
        CreditGiven.Contains(query, StringComparison.Ordinal) ||
        PaymentReceived.Contains(query, StringComparison.Ordinal);

    /// <summary>
    /// True only after loading found no items; false while Items is still null.
    /// </summary>
    public bool HasNoItems => Items is { Count: 0 };

    /// <summary>Only a row that points at a sale opens onto its items.</summary>
    public bool CanExpand => Entry.ReferenceId is not null && Entry.ReferenceType == "sale";

    [RelayCommand]
    private void Toggle()
    {
        if (!CanExpand)
        {
            return;
        }

        IsExpanded = !IsExpanded;
        if (IsExpanded && Items is null)
        {
            var sale = loadSale(Entry.ReferenceId!.Value);
            // Whole quantities drop decimals, e.g. 3 with "kg" gives "3 kg" and 2.5 gives "2.50
            // kg"; Trim removes the trailing space when the unit type is empty.
            Items = (sale?.Items ?? Array.Empty<SaleItem>()).Select(i => new SaleItemLine(
                i.ProductName,
                $"{(i.Quantity == Math.Floor(i.Quantity) ? i.Quantity.ToString("0", CultureInfo.InvariantCulture) : i.Quantity.ToString("0.00", CultureInfo.InvariantCulture))} {i.UnitType}".Trim(),
                Fmt.Money(i.SalePrice),
                Fmt.Money(i.Total))).ToList();
            // HasNoItems is computed from Items, so its change must be raised by hand.
            OnPropertyChanged(nameof(HasNoItems));
        }
    }
}

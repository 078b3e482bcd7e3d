/*
 * Row view model for the sale history list. Headline texts are formatted straight from the summary
 * Sale, while the detail view waits for Load to supply the full bill and its returns. Until Load
 * runs, Items is null, so neither HasItems nor NoItems is true. Load builds display lines for the
 * items, adding returned and net columns only when the bill has returns, then raises a change
 * notice for every property.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>
/// Live history sale row: a headline, an expanded detail with the bill's line
/// items, and its returns.
/// </summary>
public sealed partial class SaleHistoryRow : ObservableObject
{
    [ObservableProperty] private bool _isExpanded;

    /// <summary>
    /// Null until Load runs. After Load, an empty list means the bill has no line items.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<HistoryItemLine>? _items;

    /// <summary>The bill's recorded returns (empty when it has none).</summary>
    public BillReturns Returns { get; private set; } = BillReturns.None;

    public SaleHistoryRow(Sale sale, bool showsDelete, bool showsReturnsList) {
        Sale = sale;
        ShowsDelete = showsDelete;
        ShowsReturnsList = showsReturnsList;
    }

    public Sale Sale { get; }

    public bool ShowsAdjust { get; init; }

    public Sale? Bill { get; internal set; }

    public string InvoiceNumber => Sale.InvoiceNumber;
    public string DateText => Sale.SaleDateValue is { } d ? Fmt.Date(d) : Sale.SaleDate;
    public string TimeText => Sale.SaleDateValue is { } d ? TimeOf(d) : string.Empty;
    public string CustomerText => string.IsNullOrEmpty(Sale.CustomerName) ? "Walk-in" : Sale.CustomerName;
    public bool IsWholesale => Sale.IsWholesale;
    public string ItemCountText => Sale.ItemCount <= 0 ? "—" : Sale.ItemCount.ToString(CultureInfo.InvariantCulture);
    public string? ItemQtyText => Sale.ItemQty > 0 ? QtyOf(Sale.ItemQty) + " qty" : null;
    public string SaleType => Sale.SaleType;
    public string TypeTone => ToneOf(Sale.SaleType);
    public string TotalText => Fmt.Money(Sale.Total);
    public string PaidText => Fmt.Money(Sale.PaidAmount);
    public bool HasBalance => Sale.Balance > 0;
    public string BalanceText => Sale.Balance > 0 ? Fmt.Money(Sale.Balance) : "—";
    public bool ShowsDelete { get; }
    public bool ShowsReturnsList { get; }
    public string DeleteTip => "Delete sale (reverses stock and balance)";
    public string ReturnTip => "Customer Return / Refund";

    /// <summary>
    /// Shown is the full bill once loaded, else the summary sale. Payment mode, account label and
    /// notes are read from it, while every money figure is still read from the summary Sale.
    /// </summary>
    private Sale Shown => Bill ?? Sale;

    public string? PaidByText => Sale.PaidAmount > 0 ? "Paid by " + Shown.PaymentMode : null;
    public string? AccountText =>
        Sale.PaidAmount > 0 && !string.IsNullOrEmpty(Shown.AccountLabel) ? Shown.AccountLabel : null;

    public bool HasItems => Items is { Count: > 0 };
    public bool NoItems => Items is { Count: 0 };
    public string? NotesText => string.IsNullOrWhiteSpace(Shown.Notes) ? null : Shown.Notes;
    public bool HasDiscount => Sale.Discount > 0;
    public string DiscountTotalText => "Discount: " + Fmt.Money(Sale.Discount);
    public string GrandTotalText => "Grand Total: " + Fmt.Money(Sale.Total);
    public string PaidTotalText => "Paid: " + Fmt.Money(Sale.PaidAmount);
    public string BalanceTotalText => "Balance: " + Fmt.Money(Sale.Balance);

    public bool HasReturns => Returns.Any;

    /// <summary>
    /// Builds a new list on each read, with one line per recorded return and its total shown as a
    /// negative amount.
    /// </summary>
    public IReadOnlyList<HistoryReturnLine> ReturnLines =>
        Returns.Returns.Select(r => new HistoryReturnLine(
            r.ReturnNumber,
            r.ReturnDateValue is { } d ? Fmt.Date(d) : r.ReturnDate,
            r.Settled,
            "- " + Fmt.Money(r.Total))).ToList();

    public string ReturnedTotalText => "Returned: - " + Fmt.Money(Returns.Returned);
    public string NetTotalText => "Net: " + Fmt.Money(Returns.NetTotal(Sale));

    internal void Load(Sale? bill, BillReturns? returns = null) {
        Bill = bill;
        Returns = returns ?? BillReturns.None;
        // A null bill gives an empty list. With no returns, Returned and Net stay null and Total
        // is the plain line total. With returns, Total shows the net amount, and lines with
        // nothing returned get a bare "-".
        Items = (bill?.Items ?? []).Select(i => {
            var ret = Returns.Line(i);
            string unit = string.IsNullOrEmpty(i.UnitType) ? string.Empty : " " + i.UnitType;
            return new HistoryItemLine(
                i.ProductName,
                QtyOf(i.DisplayQuantity) + unit,
                Fmt.Money(i.SalePrice),
                i.Discount > 0 ? Fmt.Money(i.Discount) : "—",
                i.Discount > 0,
                Fmt.Money(Returns.Any ? ret.NetAmount : i.Total),
                Returns.Any ? ret.HasReturn ? "-" + QtyOf(ret.ReturnedDisplay) : "-" : null,
                Returns.Any ? QtyOf(ret.NetDisplay) + unit : null);
        }).ToList();
        // An empty property name tells listeners that every property may have changed, since the
        // derived texts read Bill, Returns and Items.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Whole quantities print with no decimals, so 3.00 shows as "3". Fractional quantities go to
    /// ToStringAsFixed with 2.
    /// </summary>
    public static string QtyOf(decimal q) =>
        q == decimal.Truncate(q)
            ? decimal.Truncate(q).ToString(CultureInfo.InvariantCulture)
            : q.ToStringAsFixed(2);

    /// <summary>
    /// Uses a 12-hour clock: hour 0 shows as 12 AM and hour 13 as 1 PM. Minutes are zero-padded, so
    /// 13:05 gives "1:05 PM".
    /// </summary>
    public static string TimeOf(System.DateTime d) {
        int h12 = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
        return $"{h12}:{d.Minute:00} {(d.Hour < 12 ? "AM" : "PM")}";
    }

    /// <summary>
    /// Any sale type that is not listed falls back to the brand tone.
    /// </summary>
    public static string ToneOf(string saleType) => saleType switch {
        "Cash" => "success",
        "Credit" => "warning",
        "Partial" => "info",
        _ => "brand",
    };
}

public sealed record HistoryItemLine(
    string Product,
    string Qty,
    string Price,
    string Discount,
    bool HasDiscount,
    string Total,
    string? Returned = null,
    string? Net = null)
{
    /// <summary>
    /// A length above 1 rules out the bare "-" that Load writes for lines with nothing returned.
    /// </summary>
    public bool HasReturn => Returned is { Length: > 1 };
}

public sealed record HistoryReturnLine(string Number, string Date, string Settled, string Amount);

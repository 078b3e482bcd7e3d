using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Core;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Printing.Receipts;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>A bill's line, laid out like the printed column grid.
/// Returned/net are set only when the bill has returns — the plain
/// receipt keeps the old three columns.</summary>
public sealed record ReceiptItemLine(
    string Name, string Unit, string Discount, string Qty, string Price, string Total,
    string Returned = null, string Net = null);

/// <summary>One row of the right-hand totals card.</summary>
public sealed record ReceiptTotalRow(string Label, string Amount, string Tone = "neutral", bool Bold = false);

/// <summary>
/// A finished sale's bill, the dialog edition: the bill column leads and the detail card
/// follows it.  It declares the printer keys through <see cref="Print"/>, and
/// <see cref="Done"/> closes to where its launcher continues.
/// </summary>
public sealed partial class ReceiptDialog : PosDialog<bool>
{
    /// <summary>
    /// Builds every display string once, so the bill text does not follow later changes to
    /// settings. A null print throws at once; a null sale or settings fails on first use.
    /// </summary>
    public ReceiptDialog(Sale sale, ReceiptBalances balances, bool reprint,
        ShopSettings settings, ReceiptPrint print, IReadOnlyList<string> notes = null)
    {
        Sale = sale;
        Balances = balances;
        IsReprint = reprint;
        // Print must be non-null: the P/A/S keys and the return lines both read from it.
        Print = print ?? throw new ArgumentNullException(nameof(print));
        Notes = notes ?? Array.Empty<string>();

        var shopSettings = settings;
        ShopName = shopSettings.ShopName.ToUpperInvariant();
        // An empty address or phone becomes null rather than "", so a binding can hide the row
        // instead of showing a blank one.
        ShopAddress = string.IsNullOrEmpty(shopSettings.ShopAddress) ? null : shopSettings.ShopAddress;
        ShopPhone = string.IsNullOrEmpty(shopSettings.ShopPhone) ? null : "Ph: " + shopSettings.ShopPhone;
        Footer = shopSettings.InvoiceFooter;
        Symbol = shopSettings.CurrencySymbol;
        // A missing or unparsable tax_percent counts as 0 and gives the plain "Tax" label; 17.5
        // would show as "GST/Tax (18%)" with no decimals.
        var tax = TillNumbers.TryParseDouble(shopSettings.Get("tax_percent", "")) ?? 0;
        TaxLabel = tax > 0
            ? "GST/Tax (" + DartText.ToStringAsFixed(tax, 0) + "%)"
            : "Tax";
        // Taken from print so the grid, the return rows and the printed copy share one return
        // record.
        Returns = print.Returns;
        Items = sale.Items.Select(i =>
        {
            // With no returns every lookup is unused: the Total column keeps the line total and
            // the Returned/Net columns stay null.
            var line = Returns.Line(i);
            return new ReceiptItemLine(i.ProductName, i.IsLoose ? "Kg" : (string.IsNullOrEmpty(i.UnitType) ? null : i.UnitType),
                i.Discount > 0 ? $"Disc: {Symbol} {DartText.ToStringAsFixed(i.Discount, 0)}/unit" : null,
                LegacyFormatters.Qty(i.DisplayQuantity), DartText.ToStringAsFixed(i.SalePrice, 0),
                DartText.ToStringAsFixed(Returns.Any ? line.NetAmount : i.Total, 0),
                Returns.Any ? (line.HasReturn ? "-" + LegacyFormatters.Qty(line.ReturnedDisplay) : "-") : null,
                Returns.Any ? LegacyFormatters.Qty(line.NetDisplay) : null);
        }).ToList();
    }

    /// <summary>Goods the customer brought back against this bill.  Empty on a bill
    /// that has none.</summary>
    public BillReturns Returns { get; }
    public bool HasReturns => Returns.Any;

    /// <summary>What the return cost the customer, one row per return.</summary>
    public IReadOnlyList<ReceiptTotalRow> ReturnRows =>
        Returns.Returns.Select(r => new ReceiptTotalRow(SaleReceipt.ReturnLabel(r), "- " + Paper(r.Total), "danger")).ToList();

    /// <summary>What the customer actually paid — the plain total less what they were refunded.</summary>
    public string NetTotalText => Paper(Returns.NetTotal(Sale));

    public Sale Sale { get; }
    public ReceiptBalances Balances { get; }
    public bool IsReprint { get; }
    /// <summary>P / A / S and printer health — the tap buttons below are the same actions.</summary>
    public ReceiptPrint Print { get; }
    public IReadOnlyList<string> Notes { get; }

    /// <summary>True only when there are notes worth a band above the items.</summary>
    public bool HasNotes => Notes.Count > 0;

    public override string Title => IsReprint ? "Reprint Invoice" : "Sale Completed!";

    public override string Subtitle => !IsReprint
        ? "Invoice: " + Sale.InvoiceNumber
        : "Invoice: " + Sale.InvoiceNumber + " · " + DateText;

    public override string Icon => !IsReprint ? "circle-check" : "printer";

    public override string Tone => !IsReprint ? "success" : "info";

    public override double Width => 600;

    public string Symbol { get; }

    /// <summary>"Cash Sale" / "Credit Sale" / "Partial Payment" by type.</summary>
    public string TypeLabel => Sale.SaleType switch
    {
        "Cash" => "Cash Sale",
        "Credit" => "Credit Sale",
        _ => "Partial Payment",
    };

    /// <summary>The pill tone: Credit warns, Partial only informs, Cash is a success.</summary>
    public string TypeTone => Sale.SaleType switch
    {
        "Credit" => "warning",
        "Partial" => "info",
        _ => "success",
    };

    // Shop.
    public string ShopName { get; }
    public string ShopAddress { get; }
    public string ShopPhone { get; }
    public string Footer { get; }

    // Bill details.
    public string InvoiceNumber => Sale.InvoiceNumber;
    /// <summary>
    /// When the sale's date does not parse, the stored text is shown as it is and the time stays
    /// blank.
    /// </summary>
    public string DateText => Sale.SaleDateValue is { } d ? Fmt.Date(d) : Sale.SaleDate;
    public string TimeText => Sale.SaleDateValue is { } t ? Fmt.Time(t) : string.Empty;
    public string SaleType => Sale.SaleType;
    public string CustomerText => Sale.CustomerName ?? "Walk-in Customer";
    public string PhoneText => string.IsNullOrEmpty(Sale.CustomerPhone) ? null : Sale.CustomerPhone;
    public string PaymentText => Sale.PaymentMode;
    public string AccountText => string.IsNullOrEmpty(Sale.AccountLabel) ? null : Sale.AccountLabel;

    /// <summary>Line grid.</summary>
    public IReadOnlyList<ReceiptItemLine> Items { get; }

    public string TaxLabel { get; }

    /// <summary>The right card's totals: subtotal / (discount) / tax.</summary>
    public IReadOnlyList<ReceiptTotalRow> Totals
    {
        get
        {
            var rows = new List<ReceiptTotalRow>
            {
                new("Subtotal", Paper(Sale.Subtotal)),
            };
            // Only a positive discount gets a row; it is shown negated, so 50 reads as "- 50"
            // after the symbol.
            if (Sale.Discount > 0)
            {
                rows.Add(new ReceiptTotalRow("Discount", Paper(-Sale.Discount), "warning"));
            }

            // The tax row is always present, even at zero, so the card keeps the same height.
            rows.Add(new ReceiptTotalRow(TaxLabel, Paper(Sale.Tax), "muted"));
            return rows;
        }
    }

    public string GrandTotalText => Symbol + " " + DartText.ToStringAsFixed(Sale.Total, 0);

    /// <summary>Amount paid / this bill's balance / change.</summary>
    public IReadOnlyList<ReceiptTotalRow> Payment
    {
        get
        {
            var rows = new List<ReceiptTotalRow>
            {
                new("Amount Paid", Paper(Sale.PaidAmount), "success"),
            };
            // Only an unpaid remainder shows; an overpaid bill has no balance row.
            if (Sale.Balance > 0)
            {
                rows.Add(new ReceiptTotalRow("This Bill Balance", Paper(Sale.Balance), "danger"));
            }

            // Change shows only on overpayment of a bill above zero. Paid 1000 on a 940 total
            // gives Change 60.
            if (Sale.PaidAmount > Sale.Total && Sale.Total > 0)
            {
                rows.Add(new ReceiptTotalRow("Change", Paper(Sale.PaidAmount - Sale.Total), "info"));
            }

            return rows;
        }
    }

    /// <summary>
    /// Without balances the previous/current texts are empty, not zero, so the card can hide.
    /// </summary>
    public bool HasBalances => Balances is not null;
    public string PreviousText => Balances is { } b ? Paper(b.Previous) : string.Empty;
    public string ThisBillText => Paper(Sale.Balance);
    public string CurrentText => Balances is { } b ? Paper(b.Current) : string.Empty;

    public string Hint => !IsReprint
        ? "Enter or Esc: new bill  ·  P: 80mm  ·  A: A4  ·  S: share PDF"
        : "Enter or Esc: close  ·  P: 80mm  ·  A: A4  ·  S: share PDF";

    public string CloseLabel => !IsReprint ? "New Bill" : "Close";

    /// <summary>
    /// Amounts are rounded to whole units for display, so 99.6 shows as 100.
    /// </summary>
    private string Paper(decimal amount) => Symbol + " " + DartText.ToStringAsFixed(amount, 0);

    [RelayCommand]
    public void Done() => Complete(true);

    /// <summary>
    /// Esc and the close button also finish with true, so the launcher goes on the same way (a new
    /// bill or the history) however the dialog was closed.
    /// </summary>
    public override void Cancel() => Complete(true);

    /// <summary>
    /// Keys held with any modifier fall through unhandled. Enter always closes; every other key
    /// goes to the print mapping, which decides whether it was used.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText) =>
        modifiers == ModifierKeys.None && key switch
        {
            Key.Enter => Close(),
            // One key per printer status, the page's mapping — so P/A/S print the
            // bill that is on screen.
            _ => PrintKeys.Handle(Print, key),
        };

    private bool Close()
    {
        Done();
        return true;
    }
}

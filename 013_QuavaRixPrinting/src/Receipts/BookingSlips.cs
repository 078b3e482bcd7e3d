using QuavaRix.Core;
using QuavaRix.Domain.Bookings;

namespace QuavaRix.Printing.Receipts;

/// <summary>
/// One gate-pass line. Built from the sale's items after lifting: the OUT
/// column is what THIS pass took and LEFT is what remains on the booking.
/// </summary>
/// <param name="LooseKgPerBag">
/// When the line was lifted in Kg its OUT prints in Kg.
/// </param>
public sealed record GatePassLine(
    string Name, decimal Quantity, decimal Remaining,
    decimal? LooseKgPerBag = null)
{
    /// <summary>Whether the OUT quantity is recorded in Kg.</summary>
    public bool IsLoose
        => Domain.Parchoon.LooseLine.IsLoose(LooseKgPerBag);

    /// <summary>The OUT column, in the unit the line is displayed in.
    /// <see cref="Remaining"/> is deliberately never converted — it is
    /// the balance actually left on the booking.</summary>
    public string OutText => IsLoose
        ? DocText.Qty(Domain.Parchoon.LooseLine.DisplayQuantity(Quantity, LooseKgPerBag))
            + " Kg"
        : DocText.Qty(Quantity);
}

public static class BookingSlips
{
    /// <summary>The job name every gate pass prints under.</summary>
    public const string GatePassJobName = "Gate Pass";

    /// <summary>
    /// The gate pass: every line issued, so the storekeeper can re-check
    /// what cannot be lifted twice. Remaining is the booking's balance.
    /// </summary>
    public static ReceiptDocument GatePass(
        Booking booking, long liftingNumber, DateTime date,
        IReadOnlyList<GatePassLine> lines,
        string receivedBy, ShopProfile shop)
    {
        ArgumentNullException.ThrowIfNull(booking);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(shop);

        var blocks = ShopHead(shop);
        blocks.Add(new SpaceBlock(6));
        // Visually distinct, framed banner.
        blocks.Add(new BannerBlock("GATE PASS", 10.5, false, 1.2, false));
        blocks.Add(new SpaceBlock(6));
        blocks.Add(Kv("Booking", booking.BookingNumber, bold: true));
        blocks.Add(Kv("Collection", $"#{liftingNumber}"));
        blocks.Add(Kv("Date", DocText.Date(date)));
        // Customer and collector rows are skipped when empty, so a walk-in pass shows only
        // booking, collection number and date.
        if (!string.IsNullOrEmpty(booking.CustomerName))
            blocks.Add(Kv("Customer", booking.CustomerName, bold: true));
        if (!string.IsNullOrEmpty(receivedBy))
            blocks.Add(Kv("Collected by", receivedBy));

        blocks.Add(Dash());
        blocks.Add(new TableBlock(
            [
                new ReceiptColumn("ITEM", ReceiptAlign.Left),
                new ReceiptColumn("OUT", ReceiptAlign.Right, Width: 40),
                new ReceiptColumn("LEFT", ReceiptAlign.Right, Width: 40),
            ],
            HeaderSize: 8.5,
            Rows: lines.Select(line => new ReceiptRow(
            [
                new ReceiptCell(line.Name, 8.5, false, 2),
                new ReceiptCell(line.OutText, 8.5, Bold: true),
                new ReceiptCell(DocText.Qty(line.Remaining), 8.5),
            ], [])).ToList())
        {
            // Rows are centred vertically because an item name may wrap, while the fixed 40-wide
            // OUT and LEFT cells stay on one line.
            HeaderGap = 3, RowPadBottom = 2, CenterRowsVertically = true,
        });
        blocks.Add(Dash());
        blocks.Add(new TextBlock(
            "Already paid for. This is not a bill.", 8.5, Bold: true,
            ReceiptAlign.Center));
        blocks.Add(new SpaceBlock(10));
        blocks.Add(new SignatureBlock(
            "Storekeeper", "Received by", SignatureStyle.Wide));

        return new ReceiptDocument(GatePassJobName, blocks);
    }

    /// <summary>
    /// A sale's lines as the gate pass needs them. <paramref name="sale"/>
    /// — the SAVED lifting the pass describes — contributes each line's
    /// loose-in-Kg rate; it is optional because the pass is also built
    /// from other callers' in-memory lines.
    /// </summary>
    public static IReadOnlyList<GatePassLine> Lines(
        IEnumerable<(string Name, decimal Quantity, decimal Remaining)> lines,
        QuavaRix.Domain.Sales.Sale? sale = null) =>
        lines.Select((l, i) => new GatePassLine(l.Name, l.Quantity, l.Remaining,
            sale is not null && i < sale.Items.Count
                ? sale.Items[i].LooseKgPerBag : null)).ToList();

    /// <summary>The advance receipt shown when a booking is saved: what was
    /// taken, the rates locked, and what was paid now.</summary>
    public static ReceiptDocument AdvanceReceipt(
        Booking booking, decimal amount, string paymentMethod, ShopProfile shop)
    {
        ArgumentNullException.ThrowIfNull(booking);
        ArgumentNullException.ThrowIfNull(shop);
        var sym = shop.CurrencySymbol;

        var blocks = ShopHead(shop);
        blocks.Add(new SpaceBlock(6));
        blocks.Add(new BannerBlock("ADVANCE RECEIPT", 10.5, false, 1.2, false));
        blocks.Add(new SpaceBlock(6));
        blocks.Add(Kv("Booking", booking.BookingNumber, bold: true));
        // If the stored booking date cannot be parsed, it prints exactly as stored instead of
        // failing the receipt.
        blocks.Add(Kv("Date", LegacyDates.TryParse(booking.BookingDate) is { } d
            ? DocText.Date(d) : booking.BookingDate));
        if (!string.IsNullOrEmpty(booking.CustomerName))
            blocks.Add(Kv("Customer", booking.CustomerName, bold: true));
        if (!string.IsNullOrEmpty(booking.CustomerPhone))
            blocks.Add(Kv("Phone", booking.CustomerPhone));

        blocks.Add(Dash());
        blocks.Add(new TextBlock("BOOKED AT THESE RATES", 8.5, true,
            ReceiptAlign.Left));
        blocks.Add(new SpaceBlock(3));
        // Every booked item prints on one row, quantity × locked rate, with the name allowed to
        // take the spare width. When a booking has no items, only the heading and the dashes show.
        foreach (var it in booking.Items)
            blocks.Add(new PairBlock(it.ProductName,
                DocText.Qty(it.Quantity) + " × " + DocText.Currency(it.Rate, sym),
                8.5, 8.5)
            {
                Layout = PairLayout.ExpandLabel,
                PadBottom = 2,
                // A pair with a wrapped product name grows to two lines;
                // centre the amounts against both.
                CenterVertically = true,
            });
        blocks.Add(Dash());
        blocks.Add(Kv("Booking value", DocText.Currency(booking.TotalValue, sym)));
        blocks.Add(new PairBlock("RECEIVED", DocText.Currency(amount, sym), 10, 11)
        {
            LabelBold = true, ValueBold = true,
            Layout = PairLayout.ExpandLabel, LabelMaxLines = 1, PadTop = 4,
            CenterVertically = true,
        });
        if (!string.IsNullOrEmpty(paymentMethod))
            blocks.Add(new TextBlock(
                "Paid by " + paymentMethod, 8, false, ReceiptAlign.Left));
        // The balance line prints only when the amount left exceeds 0.009. A payment equal to or
        // above the booking value prints no balance, and an overpayment never shows a negative
        // balance.
        if (booking.TotalValue - amount > 0.009m)
        {
            blocks.Add(new SpaceBlock(3));
            blocks.Add(new TextBlock(
                "Balance " + DocText.Currency(booking.TotalValue - amount, sym)
                + " payable as goods are collected", 8, false, ReceiptAlign.Left));
        }
        blocks.Add(new SpaceBlock(8));
        blocks.Add(new TextBlock(
            "Goods may be collected against this booking at the rates shown above.",
            8.5, false, ReceiptAlign.Center));
        return new ReceiptDocument("Advance Receipt", blocks);
    }

    /// <summary>
    /// This header is shared by gate passes and advance receipts. It shows only the first phone
    /// number, unlike the payment receipt, which shows both.
    /// </summary>
    internal static List<ReceiptBlock> ShopHead(ShopProfile shop)
    {
        var blocks = new List<ReceiptBlock>
        {
            new TextBlock(shop.Name.ToUpperInvariant(), 11.5, true, ReceiptAlign.Center),
        };
        if (shop.BranchName is { Length: > 0 } branch)
            blocks.Add(new TextBlock(branch, 9, true, ReceiptAlign.Center));
        if (shop.Address.Length > 0)
            blocks.Add(new TextBlock(shop.Address, 8.5, false, ReceiptAlign.Center));
        if (shop.Phone.Length > 0)
            blocks.Add(new TextBlock("Ph: " + shop.Phone, 8.5, false, ReceiptAlign.Center));
        return blocks;
    }

    // Kv is a label-column pair row; Dash() is the dashed separator.
    internal static PairBlock Kv(string k, string v, bool bold = false) => new(
        k, v, 8, 8.5) { ValueBold = bold, Layout = PairLayout.LabelColumn,
        LabelWidth = 54, ValueMaxLines = 2, PadBottom = 1.5,
        CenterVertically = true };

    internal static RuleBlock Dash() => new(0.5, 4);
}

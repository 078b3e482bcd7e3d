/*
 * Builds a transfer note in two forms: a tape slip made of receipt blocks, and an A4 register
 * document with one table section. Both check whether Status equals "received" exactly, and only
 * then add received-quantity columns. Both read stored dates through Day, which returns null for
 * values LegacyDates cannot parse, so callers either substitute text or drop that line. The slip
 * reuses the BookingSlips shop head, key-value and dash helpers, while the A4 copy formats money
 * with the "Rs." prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Domain.Reports;
using QuavaRix.Domain.Transfers;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Transfer note paper renditions. Tape is the booking-slip shop head plus an
/// item table, totals and two signature lines; A4 is the shop register frame.
/// </summary>
public static class TransferNotes
{
    /// <summary>Print job name.</summary>
    public const string JobName = "Transfer Note";

    public const string Signatures = "Sent by: ____________________" +
                                     "          Received by: ____________________" +
                                     "          Date: ____________";

    public static ReceiptDocument Slip(Transfer transfer, ShopProfile shop, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(shop);

        // The list ShopHead returns becomes the document's block list, and every later block is
        // appended to it in print order.
        var blocks = BookingSlips.ShopHead(shop);
        blocks.Add(new SpaceBlock(6));
        blocks.Add(new BannerBlock("TRANSFER NOTE", 10.5, false, 1.2, false));
        blocks.Add(new SpaceBlock(6));
        blocks.Add(BookingSlips.Kv("Number", transfer.Display, true));
        blocks.Add(BookingSlips.Kv("Status", transfer.StatusLabel, false));
        blocks.Add(BookingSlips.Kv("From", transfer.FromBranchName, true));
        blocks.Add(BookingSlips.Kv("To", transfer.ToBranchName, true));
        // An unparseable or missing SentAt prints "Not sent yet", but a missing ReceivedAt drops
        // the Received line entirely.
        blocks.Add(BookingSlips.Kv("Sent", Day(transfer.SentAt) ?? "Not sent yet", false));
        var received = Day(transfer.ReceivedAt);
        if (received is not null)
        {
            blocks.Add(BookingSlips.Kv("Received", received, false));
        }

        blocks.Add(BookingSlips.Kv("Printed", DocText.DateTime(now), false));
        blocks.Add(BookingSlips.Dash());

        // A received transfer gets an extra received column.
        var isReceived = transfer.Status == "received";
        // The received layout uses two right-aligned quantity columns of width 38 where the
        // pending layout uses a single one of width 44.
        IReadOnlyList<ReceiptColumn> columns = isReceived
            ? [new ReceiptColumn("ITEM"), new ReceiptColumn("SENT", ReceiptAlign.Right, 38),
                new ReceiptColumn("RCVD", ReceiptAlign.Right, 38)]
            : [new ReceiptColumn("ITEM"), new ReceiptColumn("QTY", ReceiptAlign.Right, 44)];
        blocks.Add(new TableBlock(columns, 8.5, transfer.Items.Select(i =>
        {
            var cells = new List<ReceiptCell>
            {
                new(i.ProductName, 8.5, false, 2),
                new(DocText.Qty(i.QtySent), 8.5, true),
            };
            if (isReceived)
            {
                // A line on a received transfer that has no QtyReceived shows "-" rather than
                // zero.
                cells.Add(new(i.QtyReceived is { } got ? DocText.Qty(got) : "-", 8.5));
            }

            // Every row gets one 7.5-size sub-line, even when BatchText comes back empty because
            // neither batch nor expiry is known.
            return new ReceiptRow(cells, [new(BatchText(i), 7.5)]);
        }).ToList()) { HeaderGap = 3, RowPadBottom = 2, CenterRowsVertically = true });

        blocks.Add(BookingSlips.Dash());
        // Lines counts item rows, not units, and Total sent takes transfer.QtySent as stored
        // rather than summing the rows.
        blocks.Add(BookingSlips.Kv("Lines", transfer.Items.Count.ToString(CultureInfo.InvariantCulture), false));
        blocks.Add(BookingSlips.Kv("Total sent", DocText.Qty(transfer.QtySent), true));
        if (!string.IsNullOrWhiteSpace(transfer.Notes))
        {
            blocks.Add(BookingSlips.Kv("Note", transfer.Notes!, false));
        }

        blocks.Add(new SpaceBlock(10));
        blocks.Add(new SignatureBlock("Sent by", "Received by", SignatureStyle.Wide));
        return new ReceiptDocument(JobName, blocks);
    }

    /// <summary>
    /// A4 register copy — summary boxes and a Total row — with received and
    /// shortage columns for a received transfer, shortages in red.
    /// </summary>
    public static RegisterDocument A4(Transfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        var isReceived = transfer.Status == "received";
        // Each row's cell count must match these headers: six base cells, plus two when received,
        // plus value gives 9 or 7, and the Total row follows the same widths.
        var headers = isReceived
            ? new[] { "#", "Product", "Batch", "Expiry", "Unit cost", "Sent", "Received", "Shortage", "Value sent" }
            : new[] { "#", "Product", "Batch", "Expiry", "Unit cost", "Sent", "Value sent" };
        var rows = transfer.Items.Select((i, n) =>
        {
            var cells = new List<RegisterCell>
            {
                (n + 1).ToString(CultureInfo.InvariantCulture),
                i.ProductName,
                i.BatchNumber ?? "-",
                Day(i.ExpiryDate) ?? "-",
                LegacyFormatters.Currency(i.UnitCost, "Rs."),
                DocText.Qty(i.QtySent),
            };
            if (isReceived)
            {
                cells.Add(i.QtyReceived is { } got ? DocText.Qty(got) : "-");
                // The shortage cell turns red only when Shortage is positive, and zero or negative
                // shows "-".
                cells.Add(new RegisterCell(i.Shortage > 0 ? DocText.Qty(i.Shortage) : "-",
                    i.Shortage > 0 ? "red" : null));
            }

            // Line value is based on the sent quantity, not the received one: a unit cost of 12.50
            // with 4 sent gives 50.00.
            cells.Add(LegacyFormatters.Currency(i.UnitCost * i.QtySent, "Rs."));
            return new RegisterRow(cells, null);
        }).ToList();
        // The received total treats a missing QtyReceived as 0, while the sent and value totals
        // come from the transfer's own fields.
        var total = isReceived
            ? new[] { string.Empty, "Total", string.Empty, string.Empty, string.Empty,
                DocText.Qty(transfer.QtySent),
                DocText.Qty(transfer.Items.Sum(i => i.QtyReceived ?? 0)),
                DocText.Qty(transfer.Items.Sum(i => i.Shortage)),
                LegacyFormatters.Currency(transfer.ValueSent, "Rs.") }
            : new[] { string.Empty, "Total", string.Empty, string.Empty, string.Empty,
                DocText.Qty(transfer.QtySent), LegacyFormatters.Currency(transfer.ValueSent, "Rs.") };
        // The Received box is spread in only when ReceivedAt parses, so the facts hold four or
        // five boxes.
        IReadOnlyList<SummaryBox> facts =
        [
            new("From", transfer.FromBranchName),
            new("To", transfer.ToBranchName),
            new("Status", transfer.StatusLabel),
            new("Sent", Day(transfer.SentAt) ?? "Not sent yet"),
            .. Day(transfer.ReceivedAt) is { } receivedDay ? new[] { new SummaryBox("Received", receivedDay) } : [],
        ];
        // A blank or whitespace Notes is passed as null.
        return new RegisterDocument(
            "TRANSFER NOTE " + transfer.Display,
            null,
            string.IsNullOrWhiteSpace(transfer.Notes) ? null : transfer.Notes,
            facts,
            [new RegisterSection(null, null, null, headers, rows, total)],
            true,
            null);
    }

    /// <summary>
    /// BatchText joins only the parts that are present, using two spaces, so a batch "B7" with a
    /// parsed expiry gives "Batch B7  Exp " plus the formatted date, and OfType drops the nulls.
    /// </summary>
    private static string BatchText(TransferItem i) => string.Join("  ",
        new[]
        {
            string.IsNullOrEmpty(i.BatchNumber) ? null : "Batch " + i.BatchNumber,
            Day(i.ExpiryDate) is { } expiry ? "Exp " + expiry : null,
        }.OfType<string>());

    /// <summary>
    /// Day returns the DocText date form of a stored string, or null when LegacyDates cannot read
    /// it.
    /// </summary>
    private static string? Day(string? stored)
    {
        return LegacyDates.TryParse(stored) is { } date ? DocText.Date(date) : null;
    }
}

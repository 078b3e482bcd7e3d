/*
 * Builds a payment receipt as an ordered list of receipt blocks: shop header, title, date and
 * method, the party, the due arithmetic, optional received-by and note, signatures, footer and a
 * final paper feed. Build works out the balance left after the payment and picks a label from its
 * sign. JobName names the print job by stripping the party name with the generated regex. Pair and
 * Rule give every row and separator in the receipt the same style.
 */
using System.Text.RegularExpressions;
using QuavaRix.Core;

namespace QuavaRix.Printing.Receipts;

/// <summary>Payment Receipt: a customer paying into or out of khata.</summary>
public static partial class PaymentReceipt
{
    public static ReceiptDocument Build(
        PaymentSlip slip, ShopProfile shop, DateTime paidOn)
    {
        // A null slip or shop throws before any block is built.
        ArgumentNullException.ThrowIfNull(slip);
        ArgumentNullException.ThrowIfNull(shop);
        var sym = shop.CurrencySymbol;
        string Money(decimal v) => DocText.Currency(v, sym);
        // This is the balance after the payment: positive means the customer still owes, negative
        // means they have paid ahead. For example, 500 due, 600 paid and 0 written off gives -100,
        // which prints as "Advance with us" 100.
        var after = slip.PreviousDue - slip.PaidNow - slip.WrittenOff;

        var blocks = new List<ReceiptBlock>
        {
            new TextBlock(shop.Name.ToUpperInvariant(), 11.5, true, ReceiptAlign.Center),
        };
        if (shop.BranchName is { Length: > 0 } branch)
            blocks.Add(new TextBlock(branch, 9.5, true, ReceiptAlign.Center));
        if (shop.Address.Length > 0)
        {
            blocks.Add(new SpaceBlock(2));
            blocks.Add(new TextBlock(shop.Address, 9, false, ReceiptAlign.Center));
        }
        // Both numbers, on one line.
        if (shop.Phone.Length > 0 || shop.Phone2.Length > 0)
        {
            blocks.Add(new SpaceBlock(1));
            // Empty numbers are filtered out, so a shop with one phone prints no stray separator.
            blocks.Add(new TextBlock(
                string.Join("  |  ", new[] { shop.Phone, shop.Phone2 }
                    .Where(p => p.Length > 0)), 9, false, ReceiptAlign.Center));
        }

        blocks.Add(Rule(0.8));
        blocks.Add(new TextBlock("PAYMENT RECEIPT", 10.5, true, ReceiptAlign.Center));
        blocks.Add(new SpaceBlock(1));
        blocks.Add(new TextBlock("Added to khata", 8.5, false, ReceiptAlign.Center));
        blocks.Add(Rule(0.6));
        blocks.Add(Pair("Date", DocText.DateTime(paidOn), size: 9));
        if (!string.IsNullOrEmpty(slip.Reference))
            blocks.Add(Pair("Method", slip.Reference, size: 9));

        blocks.Add(new SpaceBlock(2));
        blocks.Add(new TextBlock(slip.PartyName, 10.5, true, ReceiptAlign.Left));
        if (!string.IsNullOrEmpty(slip.PartyDetail))
            blocks.Add(new TextBlock(slip.PartyDetail, 8.5, false, ReceiptAlign.Left));

        blocks.Add(Rule(0.6));
        blocks.Add(Pair("Previous due", Money(slip.PreviousDue)));
        blocks.Add(Pair("Paid now", Money(slip.PaidNow), bold: true, size: 11));
        // The write-off row prints only above 0.005, so zero or rounding dust stays off the
        // receipt.
        if (slip.WrittenOff > 0.005m)
            blocks.Add(Pair("Written off", Money(slip.WrittenOff)));
        blocks.Add(Rule(0.8));
        // Anything within 0.005 of zero counts as settled. The amount prints as an absolute value
        // because the label already carries the direction.
        var afterLabel = Math.Abs(after) < 0.005m ? "Khata clear"
            : after > 0 ? "Net due" : "Advance with us";
        blocks.Add(Pair(afterLabel, Money(Math.Abs(after)), bold: true, size: 12));

        // A blank received-by or note is skipped entirely, and printed values are trimmed first.
        if (!DartText.IsBlank(slip.ReceivedBy))
        {
            blocks.Add(new SpaceBlock(4));
            blocks.Add(Pair("Received by", DartText.Trim(slip.ReceivedBy), size: 9));
        }
        if (!DartText.IsBlank(slip.Note))
        {
            blocks.Add(new SpaceBlock(3));
            blocks.Add(new TextBlock(DartText.Trim(slip.Note), 8.5, false, ReceiptAlign.Left));
        }
        blocks.Add(Rule(0.6));
        blocks.Add(new SpaceBlock(10));
        blocks.Add(new SignatureBlock("Received by", "Customer", SignatureStyle.Short));
        blocks.Add(new SpaceBlock(6));
        blocks.Add(new TextBlock(shop.Footer, 8.5, false, ReceiptAlign.Center));
        // Twelve mm of feed after the last line.
        blocks.Add(new SpaceBlock(QuavaRix.Printing.Layout.Units.Mm(12)));

        // The party name becomes the job name, so each customer's receipt is named apart.
        return new ReceiptDocument(JobName(slip.PartyName), blocks);
    }

    /// <summary>The job name a payment receipt prints under: the customer,
    /// reduced to ASCII letters and digits.</summary>
    public static string JobName(string partyName) =>
        "Payment-" + NotAlphanumeric().Replace(partyName ?? string.Empty, string.Empty);

    /// <summary>Matches anything outside ASCII <c>[A-Za-z0-9]</c>.</summary>
    [GeneratedRegex("[^A-Za-z0-9]")]
    private static partial Regex NotAlphanumeric();

    /// <summary>
    /// The bold flag styles label and value together, and both use one font size.
    /// </summary>
    internal static PairBlock Pair(string k, string v, bool bold = false, double size = 9.5)
        => new(k, v, size, size) { LabelBold = bold, ValueBold = bold, PadTop = 0.6, PadBottom = 0.6 };

    /// <summary>
    /// Callers pass 0.8 for the rules framing the title and the final total, and 0.6 for the inner
    /// separators.
    /// </summary>
    internal static RuleBlock Rule(double thickness = 0.6) => new(thickness, 4);
}

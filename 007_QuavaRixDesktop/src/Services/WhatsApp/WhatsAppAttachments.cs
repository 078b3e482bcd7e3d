namespace QuavaRix.Desktop.Services.WhatsApp;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.WhatsApp;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Render;

/// <summary>
/// The automatic message's picture or PDF, built from the same print data the bills and
/// payment receipts use, with the fields named in <c>hidden</c> left off the card.
/// Rendering the picture is WPF's, so it runs inside <see cref="Sta"/>; the PDF is encoded
/// on a pool thread.
/// </summary>
public sealed class WhatsAppAttachments : IWhatsAppAttachments
{
    private readonly AgroDatabase? _database;

    /// <summary>The resolution the picture attachment is rendered at.</summary>
    public const double PictureDpi = 216;

    public WhatsAppAttachments(AgroDatabase? database) => _database = database;

    public async Task<WhatsAppAttachment?> BuildAsync(WhatsAppMessage message, string content, IReadOnlyCollection<string> hidden, CancellationToken cancellationToken)
    {
        (QuavaRix.Printing.Layout.PrintDocument Document, string Stem)? built = await Task.Run(
            () => Card(message, new WhatsAppCardOptions(hidden)), cancellationToken).ConfigureAwait(false);
        // Null when the card cannot be built, so no attachment is sent.
        if (built is not { } card)
        {
            return null;
        }

        (QuavaRix.Printing.Layout.PrintDocument document, string stem) = card;

        // Any content other than "pdf" falls through to the picture.
        if (content == "pdf")
        {
            return new WhatsAppAttachment(
                await Task.Run(() => PdfRenderer.Render(document), cancellationToken).ConfigureAwait(false),
                stem + ".pdf",
                "pdf");
        }

        // The picture is the card's first page.
        return new WhatsAppAttachment(
            await Sta.RunAsync(() => WpfRenderer.Png(document.Pages[0], PictureDpi)).ConfigureAwait(false),
            stem + ".png",
            "image");
    }

    /// <summary>
    /// The message's card from its document's own id: a bill for sales and wholesale sales,
    /// a payment card for receipts. Null when the row is gone or the event has no card.
    /// </summary>
    internal (QuavaRix.Printing.Layout.PrintDocument Document, string Stem)? Card(WhatsAppMessage message, WhatsAppCardOptions options)
    {
        // Requires a database; with a null one this line throws before any event is checked.
        PrintDataReader reader = new(_database!);

        switch (message.Event)
        {
            case "sale":
            case "wholesale":
                // A sale message without a document id breaks out and ends at the final null.
                if (message.DocId is not { } saleId)
                {
                    break;
                }

                // The event decides which table the id is looked up in, so a wholesale id is never
                // read as a retail sale.
                QuavaRix.Domain.Sales.Sale? sale = _database!.Read(s => message.Event == "wholesale"
                    ? QuavaRix.Domain.Sales.SaleRepository.GetWholesaleById(s, saleId)
                    : QuavaRix.Domain.Sales.SaleRepository.GetById(s, saleId));
                SaleForPrint? receipt = sale is not null ? reader.Sale(sale) : null;
                if (receipt is null)
                {
                    return null;
                }

                // The shop profile is chosen per sale rather than the general one used for
                // receipts.
                QuavaRix.Printing.ShopProfile shop = reader.ShopFor(sale!.Id);
                return (WhatsAppCards.Bill(receipt.Sale, receipt.Balances, shop, DocumentLogo.Load(shop.LogoPath), _database!.Clock.LocalNow, receipt.Returns, options), "Bill-" + Safe(sale.InvoiceNumber));

            case "shop_receipt":
            case "receipt":
                if (message.DocId is not { } ledgerId)
                {
                    break;
                }

                // The ledger id is passed as a parameter, not spliced into the SQL.
                DbRow? entry = _database!.Read(s => s.QuerySingleOrDefault("SELECT * FROM ledgers WHERE id = @ledgerId", new { ledgerId }));
                if (entry is null)
                {
                    return null;
                }

                QuavaRix.Printing.ShopProfile profile = reader.Shop();
                // An unreadable or missing transaction date falls back to the current local time,
                // which then also names the file.
                DateTime date = LegacyDates.TryParse(entry.Text("transaction_date")) ?? _database!.Clock.LocalNow;
                PaymentCardData data = new(
                    message.ToName ?? "Customer",
                    message.ToNumber.Length == 12 ? "+" + message.ToNumber : null, // the E.164 join form a bill shows
                    Math.Abs(entry.Dec("amount")),
                    entry.Dec("balance_after"),
                    Method(entry.Text("description")),
                    date,
                    null);
                // The stem is minute-precise, so two receipts in the same minute share a file
                // name.
                return (WhatsAppCards.Payment(data, profile, DocumentLogo.Load(profile.LogoPath), options), "Receipt-" + date.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture));
        }

        return null;
    }

    /// <summary>The payment method a description names, or none.</summary>
    private static string? Method(string? description)
    {
        // Checked in order and the first match wins, so "Bank" is reported when a description
        // names both Bank and Online.
        foreach (string m in new[] { "Cash", "Bank", "JazzCash", "Easypaisa", "Cheque", "Online" })
        {
            if (description?.Contains(m, StringComparison.OrdinalIgnoreCase) == true)
            {
                return m;
            }
        }

        return null;
    }

    /// <summary>The invoice number as a file-safe stem.</summary>
    private static string Safe(string? text)
        => new((text is { Length: > 0 } ? text : "bill").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
}

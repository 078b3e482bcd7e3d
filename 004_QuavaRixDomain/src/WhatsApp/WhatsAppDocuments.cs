/*
 * Builds the placeholder-to-text map a WhatsApp template is filled from, for one outbox message.
 * It starts with the customer, shop, shop phone and date. When the message names an existing table
 * and id, it reads that row once, and the event decides which of its figures are added or
 * overwrite the defaults. Reminders count their days due through WhatsAppReminders. The account
 * balance becomes "khata" only when no receipt row supplied it. The database overload only opens a
 * read session and delegates.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// The single place that turns one outbox message into the plain values a WhatsApp template refers to.
/// The message carries the event and the document id, so the sentence is rebuilt from the saved record
/// rather than from a second copy kept alongside the message.
/// </summary>
public static class WhatsAppDocuments
{
    public static Dictionary<string, string> Values(AgroDatabase database, WhatsAppMessage message) =>
        database.Read(session => Values(session, message));

    public static Dictionary<string, string> Values(DbSession session, WhatsAppMessage message)
    {
        // The ordinal comparer means keys match template placeholders exactly, case included. A
        // blank name falls back to "Customer", an empty or missing shop_name to "our shop", and a
        // missing phone to an empty string.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["customer"] = string.IsNullOrWhiteSpace(message.ToName) ? "Customer" : message.ToName.Trim(),
            ["shop"] = SettingsRepository.Get(session, "shop_name") is { Length: > 0 } shop ? shop.Trim() : "our shop",
            ["shop_phone"] = SettingsRepository.Get(session, "shop_phone")?.Trim() ?? string.Empty,
            ["date"] = Day(message.CreatedAt),
        };
        if (message.Amount is { } amount)
        {
            // The message amount fills both "amount" and "total", so a sale whose row is gone
            // still has a total. When the row is found, the event cases below replace these
            // values.
            values["amount"] = WhatsAppTemplates.Money(amount);
            values["total"] = WhatsAppTemplates.Money(amount);
        }

        // The row is read only when a table, an id and the table itself all exist. Otherwise
        // document stays null and every event case keeps the defaults.
        var document = message.DocTable is not null && message.DocId is { } id && session.TableExists(message.DocTable)
            ? session.QuerySingleOrDefault($"SELECT * FROM {message.DocTable} WHERE id = @id", new { id })
            : null;

        switch (message.Event)
        {
            case "sale":
            case "wholesale":
                if (document is not null)
                {
                    values["invoice"] = document.TextOrEmpty("invoice_number");
                    values["total"] = WhatsAppTemplates.Money(document.Dec("total"));
                    values["paid"] = WhatsAppTemplates.Money(document.Dec("paid_amount"));
                    values["balance"] = WhatsAppTemplates.Money(document.Dec("balance"));
                    // The sale's own date wins over the message's creation date. If neither
                    // parses, the value is an empty string.
                    values["date"] = Day(document.Text("sale_date") ?? message.CreatedAt);
                }
                break;
            case "receipt":
            case "shop_receipt":
                if (document is not null)
                {
                    // Always a positive figure, in either direction
                    values["amount"] = WhatsAppTemplates.Money(Math.Abs(document.Dec("amount")));
                    // Setting "khata" here skips the account-balance lookup at the end.
                    values["khata"] = WhatsAppTemplates.Money(document.Dec("balance_after"));
                    values["date"] = Day(document.Text("transaction_date") ?? message.CreatedAt);
                }
                break;
            case "sale_return":
            case "wholesale_return":
                if (document is not null)
                {
                    values["return_no"] = document.TextOrEmpty("return_number");
                    values["amount"] = WhatsAppTemplates.Money(document.Dec("total"));
                    // A return points at its sale through sale_id, in the table that matches the
                    // event. A missing id or a non-string result leaves "invoice" empty.
                    var table = message.Event == "sale_return" ? "sales" : "wholesale_sales";
                    values["invoice"] = document.NullableLong("sale_id") is { } saleId
                        ? session.Scalar($"SELECT invoice_number FROM {table} WHERE id = @saleId", new { saleId }) as string ?? string.Empty
                        : string.Empty;
                }
                break;
            case "booking":
                if (document is not null)
                {
                    values["booking_no"] = document.TextOrEmpty("booking_number");
                    values["total"] = WhatsAppTemplates.Money(document.Dec("total_value"));
                    values["advance"] = WhatsAppTemplates.Money(document.Dec("advance_held"));
                }
                break;
            case "reminder":
                if (message.PartyId is { } due)
                {
                    // PartyId is taken as the customer id. The day count is written with invariant
                    // digits.
                    values["days"] = WhatsAppReminders.DaysDue(session, due, session.Database.Clock.Now).ToString(CultureInfo.InvariantCulture);
                }
                break;
        }

        // Where no other document already carries it, the figure owed on the account itself
        if (!values.ContainsKey("khata") && message.PartyTable is "customers" or "shops" or "suppliers" && message.PartyId is { } party)
        {
            var balance = session.Scalar($"SELECT balance FROM {message.PartyTable} WHERE id = @partyId", new { partyId = party });
            if (balance is not null) values["khata"] = WhatsAppTemplates.Money(Dec.FromDbOrZero(balance));
        }

        return values;
    }

    /// <summary>
    /// Writes the day without a leading zero, the abbreviated month and the four-digit year. Null
    /// or unparsable text gives an empty string.
    /// </summary>
    static string Day(string? text) => LegacyDates.TryParse(text) is { } date
        ? date.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
        : string.Empty;
}

using QuavaRix.Data;

namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// Watches the outbox and starts the WhatsApp side of a message, so a shopkeeper never has to do a second
/// thing after posting an invoice or accepting a payment.
///
/// It runs inside the posting's own transaction: if the append rolls back, the message it was meant to
/// start rolls back with it.
///
/// Everything it writes is a queued row and nothing more. An outbox event type with no entry here queues
/// nothing and changes nothing.
/// </summary>
public sealed class WhatsAppEnqueuer : IOutboxObserver
{
    // Event type -> the WhatsApp kind and the table the message's own document row lives in (so the message
    // can be rebuilt later without the enqueue site carrying every figure).
    static readonly IReadOnlyDictionary<string, (string Kind, string Table)> Sources = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
    {
        ["sale.posted"] = ("sale", "sales"),
        ["wholesale_sale.posted"] = ("wholesale", "wholesale_sales"),
        ["recovery.recorded"] = ("receipt", "ledgers"),
        ["shop_recovery.recorded"] = ("shop_receipt", "ledgers"),
        ["sale_return.posted"] = ("sale_return", "sale_returns"),
        ["wholesale_return.posted"] = ("wholesale_return", "wholesale_returns"),
        ["booking.created"] = ("booking", "bookings"),
        ["booking.advance_added"] = ("booking", "bookings"),
        ["booking.lifted"] = ("booking", "bookings"),
    };

    readonly Action<string>? log;

    public WhatsAppEnqueuer(Action<string>? log = null) => this.log = log;

    public void Appended(DbSession session, string eventType, string? aggregateType, string aggregateUuid, string payloadJson)
    {
        // Checked before the savepoint so unrelated events cost no database work.
        if (!Sources.TryGetValue(eventType, out var source)) return;

        try
        {
            // The savepoint lets a failure here roll back only the message rows while the
            // posting's own transaction carries on.
            session.Savepoint("v2_whatsapp_enqueue", () =>
            {
                if (!session.TableExists("v2_whatsapp_outbox")) return;

                var rules = WhatsAppRules.Read(session);
                var rule = rules.For(source.Kind);
                if (!rules.Enabled || !rule.On) return;

                // The document row carries the aggregate's uuid, so its local id is found from that.
                if (RowIdentity.LocalId(session, source.Table, aggregateUuid) is not { } id) return;
                if (Target(session, source.Kind, source.Table, id) is not { } target) return;
                // A bill the rule does not call for, or one with nobody to send it to, queues nothing
                if (!rule.SendsFor(target.BillType)) return;

                WhatsAppOutbox.Enqueue(session, source.Kind, source.Table, id, target.DocNumber,
                    target.PartyTable, target.PartyId, target.Number, target.Name, target.Amount, target.CreatedBy);
            });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Never silent: the message that did not queue says exactly what failed. The bill posted
            // regardless - a missing WhatsApp message is not a reason to lose a sale.
            log?.Invoke($"WhatsApp: the {eventType} message was not queued: {e.Message}");
        }
    }

    /// <summary>
    /// Whose bill it is: the document number, the party, the phone and the name the template opens with.
    /// </summary>
    internal sealed record MessageTarget(string? DocNumber, string? PartyTable, long? PartyId,
        string? Number, string? Name, decimal? Amount, long? CreatedBy, string? BillType = null);

    internal static MessageTarget? Target(DbSession session, string kind, string table, long id)
    {
        // The table name only ever comes from the fixed Sources map.
        var row = session.QuerySingleOrDefault($"SELECT * FROM {table} WHERE id = @id", new { id });
        if (row is null) return null;
        var createdBy = row.NullableLong("created_by");

        switch (kind)
        {
            case "sale":
            case "sale_return":
            case "booking":
            {
                var number = kind switch
                {
                    "sale" => row.TextOrEmpty("invoice_number"),
                    "sale_return" => row.TextOrEmpty("return_number"),
                    _ => row.TextOrEmpty("booking_number"),
                };
                var amount = kind == "booking" ? row.Dec("total_value") : row.Dec("total");
                var party = row.NullableLong("customer_id");
                var customer = party is { } c ? session.QuerySingleOrDefault("SELECT name, phone, phone2 FROM customers WHERE id = @c", new { c }) : null;
                // A customer's stored numbers come before the phone typed on the bill, and a
                // number WhatsApp accepts beats any earlier one it does not.
                var mobile = Mobile(customer?.Text("phone"), customer?.Text("phone2"), row.Has("customer_phone") ? row.Text("customer_phone") : null);

                // A retail bill to nobody - no customer row at all - has nobody to send it to; a walk-in
                // with a phone number given at the counter still gets one.
                if (customer is null && mobile is null) return null;
                // A walk-in with only a counter phone gets no party table, so the later balance
                // lookup is skipped; the party id is still passed on.
                return new MessageTarget(number, customer is null ? null : "customers", party, mobile,
                    customer?.Text("name") ?? row.Text("customer_name"), amount, createdBy,
                    BillType: kind == "sale" && row.Has("sale_type") ? row.Text("sale_type") : null);
            }
            case "wholesale":
            case "wholesale_return":
            {
                // A missing party type is treated as a shop, and any value other than "supplier"
                // also reads the shops table.
                var partyKind = row.Text("party_type") ?? "shop";
                // A wholesale return keeps its party id in customer_id, not shop_id.
                var party = kind == "wholesale" ? row.NullableLong("shop_id") : row.NullableLong("customer_id");
                var partyTable = partyKind == "supplier" ? "suppliers" : "shops";
                var shop = party is { } p ? session.QuerySingleOrDefault($"SELECT * FROM {partyTable} WHERE id = @p", new { p }) : null;
                var mobile = Mobile(shop?.Text("phone"), shop?.Text("phone2"), row.Has("shop_phone") ? row.Text("shop_phone") : null);

                // Unlike a retail bill, a wholesale message is built even with no party and no
                // phone.
                return new MessageTarget(kind == "wholesale" ? row.Text("invoice_number") : row.Text("return_number"),
                    partyTable, party, mobile,
                    shop?.Text(partyTable == "shops" ? "shop_name" : "name") ?? row.Text("shop_name") ?? row.Text("customer_name"),
                    row.Dec("total"), createdBy,
                    BillType: kind == "wholesale" && row.Has("sale_type") ? row.Text("sale_type") : null);
            }
            case "receipt":
            case "shop_receipt":
            {
                var entity = row.TextOrEmpty("entity_type");
                var partyTable = entity switch
                {
                    "customer" => "customers",
                    "shop" => "shops",
                    _ => null,
                };
                // Ledger rows for any other entity, such as suppliers, queue nothing.
                if (partyTable is null) return null;
                var party = row.Long("entity_id");
                var account = session.QuerySingleOrDefault($"SELECT * FROM {partyTable} WHERE id = @partyId", new { partyId = party });
                if (account is null) return null;
                var name = account.Text(partyTable == "shops" ? "shop_name" : "name");
                // Ledger amounts may be signed, so the absolute value is sent.
                return new MessageTarget(null, partyTable, party, Mobile(account.Text("phone"), account.Text("phone2")), name, Math.Abs(row.Dec("amount")), createdBy);
            }
            default:
                return null;
        }
    }

    /// <summary>The first number WhatsApp will accept, falling back to the first one given at all.</summary>
    static string? Mobile(params string?[] numbers) =>
        numbers.FirstOrDefault(n => WhatsAppNumbers.Normalise(n) is not null) ?? numbers.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
}

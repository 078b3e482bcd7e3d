/*
 * Turns a bank line's source type and id into an EntrySource describing the voucher behind it. The
 * entry-row overload of Load sends day-book deposits to parsing of their reference text, and
 * recovery or loan entries that carry an id to a ledger lookup. Everything else goes to the
 * type-and-id overload, which picks one private reader per source table by the type string. Each
 * reader runs its own queries through the given session and returns null when its row is absent.
 * Sales, wholesale bills and purchases also fetch their item rows, ordered by id, as lines.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// <summary>
/// What a bank line points back to — the voucher it came from: kind, number, party, date, value, status, and
/// its items when it is a sale or a purchase. A deposit written without a source simply has no voucher to show.
/// </summary>
/// <param name="Lines">The line items, only for a kind that has them; otherwise <see langword="null"/>.</param>
public sealed record EntrySource(
    string Kind, string Reference = null, string PartyName = null, string PartyPhone = null, string PartyAddress = null,
    DateTime? Date = null, decimal? Total = null, decimal? Paid = null, string Status = null, IReadOnlyList<EntrySourceLine> Lines = null)
{
    /// <summary>
    /// Callers can enumerate items without a null check, because a kind with no lines yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<EntrySourceLine> Items => Lines ?? [];

    /// <summary>
    /// The comparison ignores case, so "Deleted" and "DELETED" both count as cancelled, while a
    /// null status becomes empty text and is never cancelled.
    /// </summary>
    public bool IsCancelled => (Status ?? string.Empty).ToLowerInvariant() == "deleted";
}

/// <summary>Resolves the voucher behind a bank line: its kind, reference, party, date, total, status and lines.</summary>
public static class EntrySources
{
    /// <summary>
    /// This one label serves both the type-and-id path, which builds a bare day-book voucher, and
    /// DayBookDeposit, which fills in date and party.
    /// </summary>
    public const string DayBookKind = "Cash banked at day close";

    /// <summary>Resolve the voucher a source points back to, or <see langword="null"/> when it has none (a deposit with no source, a source type it does not know, a source that has since been deleted, ...).</summary>
    public static EntrySource Load(DbSession session, string sourceType, long? sourceId)
    {
        // A row can only be located with both parts, so a missing id yields null for every type,
        // "day_book" included.
        if (sourceType is null || sourceId is null)
        {
            return null;
        }

        long id = sourceId.Value;
        // Unknown type strings reach the discard arm and give null, and "day_book" here yields
        // only the kind because this overload has no reference text to read.
        return sourceType switch
        {
            "sale" => Sale(session, id),
            "wholesale_sale" => WholesaleSale(session, id),
            "recovery" => Recovery(session, id),
            "purchase" => Purchase(session, id),
            "supplier_payment" => SupplierPayment(session, id),
            "expense" => Expense(session, id),
            "shop_payment" => ShopPayment(session, id),
            "day_book" => new EntrySource(DayBookKind),
            _ => null
        };
    }

    /// <summary>Resolve the voucher behind one finance entry row. Recovery and loan entries point at a ledger row.</summary>
    public static EntrySource Load(DbSession session, BankTransaction entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Arm order matters: a "recovery" or "loan" entry without an id fails the when guard and
        // falls to the general overload, which returns null for a null id. "day_book" ignores the
        // id here and reads the reference instead.
        return entry.SourceType switch
        {
            "day_book" => DayBookDeposit(entry.Reference),
            "recovery" or "loan" when entry.SourceId is long customerId
                => RecoveryOrLoan(session, entry.SourceType, customerId, entry.Amount),
            _ => Load(session, entry.SourceType, entry.SourceId)
        };
    }

    /// <summary>A recovery or a loan: the matching ledger row with its customer or shop, falling back to the customer with that id.</summary>
    public static EntrySource RecoveryOrLoan(DbSession session, string sourceType, long sourceId, decimal amount)
    {
        // Any type other than "loan" is looked up as a Recovery ledger row.
        string eventKind = sourceType == "loan" ? "Loan" : "Recovery";
        // Each left join is restricted by entity_type, so at most one of them can match, and
        // COALESCE then takes the customer's fields or, for a shop row, the shop's.
        DbRow matching = session.QuerySingleOrDefault("""
            SELECT l.amount, l.description, l.transaction_date,
                   COALESCE(c.name, sh.shop_name) AS name, COALESCE(c.phone, sh.phone) AS phone, COALESCE(c.address, sh.address) AS address
            FROM ledgers l
            LEFT JOIN customers c ON l.entity_type = 'customer' AND c.id = l.entity_id
            LEFT JOIN shops sh ON l.entity_type = 'shop' AND sh.id = l.entity_id
            WHERE l.id = @sourceId AND l.entity_type IN ('customer', 'shop') AND l.transaction_type = @kind
            LIMIT 1
            """, new { sourceId, kind = eventKind });
        // The ledger row is used only when its absolute amount is within 0.001 of the bank amount.
        // For example, a ledger amount of -500.00 matches a bank amount of 500.00, but 499.99 does
        // not.
        if (matching is not null && Math.Abs(Math.Abs(matching.Dec("amount")) - amount) < 0.001m)
        {
            // The description becomes the reference and the absolute ledger amount becomes the
            // paid value.
            return new EntrySource(eventKind, matching.Text("description"),
                matching.Text("name"),
                matching.Text("phone"),
                matching.Text("address"), LegacyDates.TryParse(matching.Text("transaction_date")),
                Paid: Math.Abs(matching.Dec("amount")));
        }

        // Without a matching ledger row, the id is retried as a customer id, giving a party-only
        // voucher with no date or amount. This happens for loans too, and shops are not consulted
        // on this path.
        DbRow customer = session.QuerySingleOrDefault("SELECT * FROM customers WHERE id = @sourceId LIMIT 1", new { sourceId });
        return customer is null ? null : new EntrySource(eventKind,
            PartyName: customer.Text("name"), PartyPhone: customer.Text("phone"),
            PartyAddress: customer.Text("address"));
    }

    /// <summary>A day-book deposit's voucher, read from its reference: the date, and the text after the bar as the party; there are no lines.</summary>
    public static EntrySource DayBookDeposit(string reference)
    {
        // Splitting into at most two parts keeps later bars inside the party text, so
        // "D|Main|Counter" gives "D" and "Main|Counter". A null reference becomes empty text,
        // giving one empty part.
        string[] split = (reference ?? string.Empty).Split('|', 2);
        // Only the exact yyyy-MM-dd form parses, at midnight. Anything else leaves Date null, but
        // the first part is still kept as the reference.
        DateTime? date = DateOnly.TryParseExact(split[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly day)
            ? day.ToDateTime(TimeOnly.MinValue)
            : null;
        // Empty or absent text after the bar gives no party.
        return new EntrySource(DayBookKind, Reference: split[0], PartyName: split.Length > 1 && split[1].Length > 0 ? split[1] : null, Date: date);
    }

    private static EntrySource ShopPayment(DbSession s, long ledgerId)
    {
        // The WHERE clause already limits this to shop rows of type Payment, so the join needs no
        // entity check. A missing shop leaves the party fields null but still yields a voucher.
        DbRow payment = s.QuerySingleOrDefault("""
            SELECT l.amount, l.description, l.transaction_date, sh.shop_name, sh.phone, sh.address
            FROM ledgers l
            LEFT JOIN shops sh ON sh.id = l.entity_id
            WHERE l.id = @ledgerId AND l.entity_type = 'shop' AND l.transaction_type = 'Payment'
            LIMIT 1
            """, new { ledgerId });
        // The description is the reference and the absolute ledger amount is the paid value.
        return payment is null ? null : new EntrySource("Shop payment", payment.Text("description"),
            payment.Text("shop_name"),
            payment.Text("phone"), payment.Text("address"),
            LegacyDates.TryParse(payment.Text("transaction_date")), Paid: Math.Abs(payment.Dec("amount")));
    }

    private static EntrySource Sale(DbSession s, long id)
    {
        // The left join brings the customer's stored phone and address as fallbacks for the sale's
        // own fields.
        DbRow sale = s.QuerySingleOrDefault("""
            SELECT s.*, c.phone AS c_phone, c.address AS c_address
            FROM sales s
            LEFT JOIN customers c ON c.id = s.customer_id
            WHERE s.id = @id LIMIT 1
            """, new { id });
        if (sale is null)
        {
            return null;
        }
        IReadOnlyList<DbRow> items = s.Query("SELECT * FROM sale_items WHERE sale_id = @id ORDER BY id", new { id });
        // The name, phone and address stored on the sale win when non-empty. An empty name shows
        // "Walk-in Customer", while an empty phone or address falls back to the linked customer's.
        return new EntrySource("Sale", sale.Text("invoice_number"), NonEmpty(sale.Text("customer_name")) ?? "Walk-in Customer",
            NonEmpty(sale.Text("customer_phone")) ?? sale.Text("c_phone"),
            NonEmpty(sale.Text("customer_address")) ?? sale.Text("c_address"), LegacyDates.TryParse(sale.Text("sale_date")),
            sale.NullableDec("total"), sale.NullableDec("paid_amount"), sale.Text("status"),
            items.Select(SaleLine).ToList());
    }

    private static EntrySource WholesaleSale(DbSession s, long id)
    {
        // Wholesale bills carry their shop's name, phone and address on the bill row itself, so no
        // join is needed.
        DbRow sale = s.QuerySingleOrDefault("SELECT * FROM wholesale_sales WHERE id = @id LIMIT 1", new { id });
        if (sale is null)
        {
            return null;
        }
        IReadOnlyList<DbRow> items = s.Query("SELECT * FROM wholesale_sale_items WHERE wholesale_sale_id = @id ORDER BY id", new { id });
        return new EntrySource("Wholesale bill", sale.Text("invoice_number"), sale.Text("shop_name"),
            sale.Text("shop_phone"), sale.Text("shop_address"), LegacyDates.TryParse(sale.Text("sale_date")),
            sale.NullableDec("total"), sale.NullableDec("paid_amount"), sale.Text("status"),
            items.Select(SaleLine).ToList());
    }

    /// <summary>
    /// The id here is read as a customer id, and the voucher carries only the party.
    /// </summary>
    private static EntrySource Recovery(DbSession s, long customerId)
    {
        DbRow customer = s.QuerySingleOrDefault("SELECT * FROM customers WHERE id = @customerId LIMIT 1", new { customerId });
        return customer is null ? null : new EntrySource("Recovery", PartyName: customer.Text("name"),
            PartyPhone: customer.Text("phone"), PartyAddress: customer.Text("address"));
    }

    private static EntrySource Purchase(DbSession s, long id)
    {
        // Supplier details come through a left join, so a purchase whose supplier row is missing
        // still resolves, just without a party.
        DbRow purchase = s.QuerySingleOrDefault("""
            SELECT p.*, s.company_name, s.phone AS s_phone, s.address AS s_address
            FROM purchases p
            LEFT JOIN suppliers s ON s.id = p.supplier_id
            WHERE p.id = @id LIMIT 1
            """, new { id });
        if (purchase is null)
        {
            return null;
        }
        // Purchase lines take purchase_price as the unit price, unlike sales, which use
        // sale_price.
        IReadOnlyList<DbRow> items = s.Query("SELECT * FROM purchase_items WHERE purchase_id = @id ORDER BY id", new { id });
        return new EntrySource("Purchase", purchase.Text("invoice_number"), purchase.Text("company_name"),
            purchase.Text("s_phone"), purchase.Text("s_address"), LegacyDates.TryParse(purchase.Text("purchase_date")),
            purchase.NullableDec("total"), purchase.NullableDec("paid_amount"), purchase.Text("status"),
            items.Select(m => new EntrySourceLine(m.TextOrEmpty("product_name"), m.Dec("quantity"), m.Dec("purchase_price"), m.Dec("total"))).ToList());
    }

    private static EntrySource SupplierPayment(DbSession s, long id)
    {
        DbRow pay = s.QuerySingleOrDefault("""
            SELECT sp.*, s.company_name, s.phone, s.address
            FROM supplier_payments sp
            LEFT JOIN suppliers s ON s.id = sp.supplier_id
            WHERE sp.id = @id LIMIT 1
            """, new { id });
        // The payment's notes serve as the reference, and the stored amount is used as paid
        // without taking its absolute value.
        return pay is null ? null : new EntrySource("Supplier payment", Reference: pay.Text("notes"),
            PartyName: pay.Text("company_name"), PartyPhone: pay.Text("phone"),
            PartyAddress: pay.Text("address"), Date: LegacyDates.TryParse(pay.Text("payment_date")),
            Paid: pay.NullableDec("amount"));
    }

    private static EntrySource Expense(DbSession s, long id)
    {
        DbRow expense = s.QuerySingleOrDefault("SELECT * FROM expenses WHERE id = @id LIMIT 1", new { id });
        // The expense category serves as the reference and its description as the party name, and
        // there are no lines.
        return expense is null ? null : new EntrySource("Expense", Reference: expense.Text("category"), PartyName: expense.Text("description"),
            Date: LegacyDates.TryParse(expense.Text("expense_date")), Paid: expense.NullableDec("amount"));
    }

    /// <summary>
    /// Sales and wholesale bills share this mapping, with sale_price as the unit price.
    /// </summary>
    private static EntrySourceLine SaleLine(DbRow m) =>
        new(m.TextOrEmpty("product_name"), m.Dec("quantity"), m.Dec("sale_price"), m.Dec("total"));

    /// <summary>An empty text counts as none.</summary>
    private static string NonEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;
}

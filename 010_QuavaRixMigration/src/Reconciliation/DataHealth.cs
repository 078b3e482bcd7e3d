using QuavaRix.Data;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Migration.Reconciliation;

/// <summary>
/// Self-consistency checks over the legacy data itself. The balance cross-check proves v1 agrees
/// with itself; these prove the data the conversion copies is coherent at all — and they are the
/// first thing that answers "is there dirty data?" outside the convert path.
///
/// Every check is evidence, not a verdict: a seeded demo can legitimately trip one, and the report
/// is what lets whoever owns the shop decide.
/// </summary>
public static class DataHealth
{
    /// <summary>
    /// One paisa: the legacy rounds re-derived balances to two decimals, so a cached figure can
    /// legitimately differ from an exact, unrounded ledger sum by less than 0.01. A gap below that
    /// is rounding, not a fault; a real discrepancy is not.
    /// </summary>
    private static readonly decimal MoneyTolerance = 0.01m;

    internal static IReadOnlyList<HealthFinding> Check(ReadOnlyDb db)
    {
        // Every check only appends to this list, so their order sets the report order and no check
        // depends on another's output.
        var findings = new List<HealthFinding>();
        PartyBalances(db, findings);
        LinkConsistency(db, findings);
        ProductQuantities(db, findings);
        BankBalances(db, findings);
        SaleDocuments(db, findings);
        Orphans(db, findings);
        DuplicateInvoiceNumbers(db, findings);
        BeyondExactRange(db, findings);
        return findings;
    }

    // ── per-party: cached balance vs the sum of its ledger rows ──────────────

    private static void PartyBalances(ReadOnlyDb db, List<HealthFinding> findings)
    {
        // Each check first confirms the tables and columns it reads exist, so a database missing
        // some of them yields fewer findings instead of failing.
        if (!db.HasColumns("ledgers", "entity_type", "entity_id", "amount")) return;

        // Ledger rows are summed once per (entity_type, entity_id) and reused for every party, so
        // the whole ledger is read a single time; an empty type groups under the empty string and
        // matches no party.
        var sums = db.Query("SELECT entity_type, entity_id, amount FROM ledgers")
            .GroupBy(r => (Type: r.TextOrEmpty("entity_type"), Id: r.Long("entity_id")))
            .ToDictionary(g => g.Key, g => g.Aggregate(0m, (s, r) => s + r.Dec("amount")));
        // A party with no ledger rows counts as zero, so a nonzero cached balance on it is
        // reported rather than skipped.
        decimal Ledger(string type, long id) => sums.TryGetValue((type, id), out var v) ? v : 0m;

        // Only parties whose tables carry a balance column land here; the supplier pass reads this
        // map, so the customer and shop pass must run first.
        var cached = new Dictionary<(string Type, long Id), decimal>();
        foreach (var (table, type, nameCol) in new[]
        {
            ("customers", "customer", "name"),
            ("shops", "shop", "shop_name"),
        })
        {
            if (!db.HasColumns(table, "id", "balance")) continue;
            // A nonzero gap under one paisa is treated as rounding, so a cached 100.00 against a
            // ledger sum of 100.004 passes.
            foreach (var row in db.Query($"SELECT * FROM {table}"))
            {
                var id = row.Long("id"); var balance = row.Dec("balance");
                cached[(type, id)] = balance;
                var ledger = Ledger(type, id);
                if (Math.Abs(balance - ledger) >= MoneyTolerance)
                    findings.Add(new HealthFinding(
                        "party-balance", $"{type} #{id} {row.TextOrEmpty(nameCol)}",
                        "Cached balance differs from the sum of its ledger rows.", balance, ledger));
            }
        }

        if (!db.HasColumns("suppliers", "id", "balance")) return;
        foreach (var row in db.Query("SELECT * FROM suppliers"))
        {
            var id = row.Long("id"); var balance = row.Dec("balance");
            var linkedCustomer = row.NullableLong("linked_customer_id");
            var linkedShop = row.NullableLong("linked_shop_id");
            // Shop wins over customer when both columns are set, so the customer side of such a
            // row is never mirrored here.
            var link = linkedShop is not null ? ("shop", linkedShop.Value)
                     : linkedCustomer is not null ? ("customer", linkedCustomer.Value)
                     : default;

            // A supplier link resolves to a mirror check only when the partner row was read above
            // with a balance; "default" yields (null, 0), so an unlinked supplier never matches
            // and falls to its own ledger instead. Because shop is tested before customer, a
            // supplier carrying both links is compared against the shop only.
            if (link is not (null, 0) && cached.TryGetValue(link, out var other))
            {
                // A joint account reads one net from both parties (PartyAccountSyncService):
                // the two cached balances must be equal-and-opposite, never summed separately.
                if (Math.Abs(balance + other) >= MoneyTolerance)
                    findings.Add(new HealthFinding(
                        "linked-mirror", $"supplier #{id} {row.TextOrEmpty("company_name")}",
                        $"Linked to {link.Item1} #{link.Item2}: balances should mirror (supplier = −partner).",
                        balance, -other));
            }
            else
            {
                // Unlinked — or pointing at something that no longer exists, in which case the
                // mirror has nothing to mirror and the supplier carries only its own ledger.
                var ledger = Ledger("supplier", id);
                if (Math.Abs(balance - ledger) >= MoneyTolerance)
                    findings.Add(new HealthFinding(
                        "party-balance", $"supplier #{id} {row.TextOrEmpty("company_name")}",
                        link is (null, 0) ? "Cached balance differs from the sum of its ledger rows."
                                          : $"Linked to a missing {link.Item1} #{link.Item2}.",
                        balance, ledger));
            }
        }
    }

    // ── link consistency: a link points both ways, or the mirror never finds it

    private static void LinkConsistency(ReadOnlyDb db, List<HealthFinding> findings)
    {
        if (!db.HasColumns("suppliers", "id", "linked_customer_id", "linked_shop_id")) return;
        var suppliers = db.Query("SELECT id, linked_customer_id, linked_shop_id FROM suppliers")
            .ToDictionary(r => r.Long("id"), r => (Customer: r.NullableLong("linked_customer_id"),
                                                   Shop: r.NullableLong("linked_shop_id")));

        // Every customer/shop that names a supplier through linked_supplier_id must be named
        // back by that supplier's own link column.
        Scan("customers", "name", "customer", l => l.Customer);
        Scan("shops", "shop_name", "shop", l => l.Shop);

        void Scan(string table, string nameColumn, string type,
            Func<(long? Customer, long? Shop), long?> backLink)
        {
            if (!db.HasColumns(table, "id", "linked_supplier_id", nameColumn)) return;
            foreach (var row in db.Query(
                $"SELECT id, {nameColumn}, linked_supplier_id FROM {table} WHERE linked_supplier_id IS NOT NULL"))
            {
                var id = row.Long("id"); var supplierId = row.Long("linked_supplier_id");
                // A missing supplier and a supplier linking elsewhere are both reported the same
                // way, as one-sided.
                if (suppliers.TryGetValue(supplierId, out var l) && backLink(l) == id) continue;
                findings.Add(new HealthFinding(
                    "one-sided-link", $"{type} #{id} {row.TextOrEmpty(nameColumn)}",
                    $"Points at supplier #{supplierId}, which does not point back.", null, null));
            }
        }
    }

    // ── product quantity vs the sum of its active batches (v2's stock rule is batch-based) ─

    private static void ProductQuantities(ReadOnlyDb db, List<HealthFinding> findings)
    {
        if (!db.HasColumns("products", "id", "quantity")
            || !db.HasColumns("product_batches", "product_id", "quantity", "is_active")) return;

        // Only active batches count; inactive ones are expected to hold no stock under the
        // batch-based rule.
        var fromBatches = db.Query("SELECT product_id, quantity FROM product_batches WHERE is_active = 1")
            .GroupBy(r => r.Long("product_id"))
            .ToDictionary(g => g.Key, g => g.Aggregate(0m, (s, r) => s + r.Dec("quantity")));

        foreach (var row in db.Query("SELECT id, name, quantity FROM products"))
        {
            var id = row.Long("id"); var cached = row.Dec("quantity");
            // A product with no active batches compares against zero, so any cached stock on it is
            // reported.
            var fromBatch = fromBatches.TryGetValue(id, out var v) ? v : 0m;
            // Stock quantities carry three decimals, so the two figures should agree to 0.001.
            if (Math.Abs(cached - fromBatch) >= 0.001m)
                findings.Add(new HealthFinding(
                    "product-quantity", $"product #{id} {row.TextOrEmpty("name")}",
                    "Product quantity differs from the sum of its active batches.", cached, fromBatch));
        }
    }

    // ── bank account balance vs opening balance + transactions ───────────────

    private static void BankBalances(ReadOnlyDb db, List<HealthFinding> findings)
    {
        if (!db.HasColumns("bank_accounts", "id", "opening_balance", "balance")
            || !db.HasColumns("bank_transactions", "account_id", "direction", "amount")) return;

        var fromTxns = db.Query("SELECT account_id, direction, amount FROM bank_transactions")
            .GroupBy(r => r.Long("account_id"))
            .ToDictionary(g => g.Key, g => g.Aggregate(0m, (s, r) =>
                s + (r.TextOrEmpty("direction") == "out" ? -r.Dec("amount") : r.Dec("amount"))));

        foreach (var row in db.Query("SELECT id, bank_name, account_title, opening_balance, balance FROM bank_accounts"))
        {
            var id = row.Long("id"); var balance = row.Dec("balance");
            // An account with no transactions is expected to sit exactly at its opening balance.
            var expected = row.Dec("opening_balance") + (fromTxns.TryGetValue(id, out var t) ? t : 0m);
            if (Math.Abs(balance - expected) >= MoneyTolerance)
                findings.Add(new HealthFinding(
                    "bank-balance", $"account #{id} {row.TextOrEmpty("bank_name")} {row.TextOrEmpty("account_title")}",
                    "Balance differs from opening balance plus transactions.", balance, expected));
        }
    }

    // ── sale documents: total must split exactly into paid + balance ─────────

    private static void SaleDocuments(ReadOnlyDb db, List<HealthFinding> findings)
    {
        foreach (var table in new[] { "sales", "wholesale_sales" })
        {
            // The legacy clamps the retail balance at zero, so an over-settled sale can show up
            // here; the message says so and leaves the call to the reader.
            if (!db.HasColumns(table, "id", "invoice_number", "total", "paid_amount", "balance", "status")) continue;
            // Deleted bills are left out, since their split no longer has to hold.
            foreach (var row in db.Query(
                $"SELECT id, invoice_number, total, paid_amount, balance FROM {table} WHERE status <> 'Deleted'"))
            {
                // For example a total of 1000.00 with 600.00 paid and 400.00 balance passes; a
                // retail balance clamped to zero after 1200.00 was paid shows a split of 1200.00
                // and is reported.
                var total = row.Dec("total"); var split = row.Dec("paid_amount") + row.Dec("balance");
                if (Math.Abs(total - split) >= MoneyTolerance)
                    findings.Add(new HealthFinding(
                        "document-split", $"{table} #{row.Long("id")} {row.TextOrEmpty("invoice_number")}",
                        "Total differs from paid + balance (legacy clamps the retail balance at zero).",
                        total, split));
            }
        }
    }

    // ── orphans: rows pointing at nothing ────────────────────────────────────

    private static readonly (string Table, string Column, string ParentTable)[] OrphanChecks =
    {
        ("sale_items", "sale_id", "sales"),
        ("wholesale_sale_items", "wholesale_sale_id", "wholesale_sales"),
        ("purchase_items", "purchase_id", "purchases"),
        ("sale_return_items", "sale_return_id", "sale_returns"),
        ("wholesale_return_items", "sale_return_id", "wholesale_returns"),
        ("purchase_return_items", "purchase_return_id", "purchase_returns"),
        ("product_batches", "product_id", "products"),
        ("stock_movements", "product_id", "products"),
        ("booking_items", "booking_id", "bookings"),
    };

    private static readonly (string RefType, string ParentTable)[] LedgerReferences =
    {
        ("sale", "sales"), ("sale_payment", "sales"), ("purchase", "purchases"),
        ("sale_return", "sale_returns"), ("purchase_return", "purchase_returns"),
        ("wholesale_sale", "wholesale_sales"), ("wholesale_return", "wholesale_returns"),
        ("party_settlement", "party_settlements"), ("supplier_note", "supplier_notes"),
    };

    private static void Orphans(ReadOnlyDb db, List<HealthFinding> findings)
    {
        foreach (var (table, column, parent) in OrphanChecks)
        {
            // A missing child column or parent table means the check cannot run here, so it is
            // skipped rather than reported.
            if (!db.HasColumns(table, column) || !db.HasTable(parent)) continue;
            // The IS NOT NULL guard keeps empty references out of the count; NOT IN against a
            // parent id list with no NULL ids then counts only rows whose parent is truly absent.
            var count = db.Query(
                $"SELECT COUNT(*) AS c FROM {table} WHERE {column} IS NOT NULL AND {column} NOT IN (SELECT id FROM {parent})")[0].Long("c");
            if (count > 0) findings.Add(new HealthFinding("orphan", $"{table}.{column}", $"{count} row(s) point at a missing {parent} row.", null, null));
        }

        // Ledger references are checked per reference type, because one reference_id column points
        // into a different parent table for each type.
        if (!db.HasColumns("ledgers", "reference_type", "reference_id")) return;
        foreach (var (type, parent) in LedgerReferences)
        {
            if (!db.HasTable(parent)) continue;
            // The reference type is bound as a parameter while the table name is interpolated from
            // the fixed list above, since SQL parameters cannot name a table.
            var count = db.Query(
                $"SELECT COUNT(*) AS c FROM ledgers WHERE reference_type = @t AND reference_id IS NOT NULL AND reference_id NOT IN (SELECT id FROM {parent})",
                new { t = type })[0].Long("c");
            if (count > 0) findings.Add(new HealthFinding("orphan", $"ledgers → {parent}", $"{count} ledger row(s) reference a missing {type}.", null, null));
        }
    }

    private static void DuplicateInvoiceNumbers(ReadOnlyDb db, List<HealthFinding> findings)
    {
        // Retail and wholesale bills draw from two separate series, so only a bill number
        // colliding ACROSS the two tables is an issue.
        if (!db.HasColumns("sales", "invoice_number") || !db.HasColumns("wholesale_sales", "invoice_number")) return;
        // Each shared number yields one finding per matching retail row, so a number repeated
        // within sales is reported more than once.
        foreach (var row in db.Query(
            "SELECT invoice_number FROM sales WHERE invoice_number IN (SELECT invoice_number FROM wholesale_sales)"))
            findings.Add(new HealthFinding(
                "duplicate-invoice", row.TextOrEmpty("invoice_number"),
                "The same invoice number is used by a retail and a wholesale bill.", null, null));
    }

    // ── values at the edge of the REAL type's 15-significant-digit range ──────

    private static void BeyondExactRange(ReadOnlyDb db, List<HealthFinding> findings)
    {
        // Only columns declared REAL are scanned, and only values actually stored as 'real' are
        // counted. From 10^9 upwards a double's 15 significant digits no longer leave room for
        // six exact decimals. Tables prefixed v2_ hold converted data and are skipped, so the
        // scan covers the legacy tables only.
        var tables = SchemaInfo.Tables(db.Connection).Where(t => !t.StartsWith("v2_", StringComparison.Ordinal));
        foreach (var table in tables)
        {
            // Column names come from the schema and are double-quoted so names needing quotes
            // still form valid SQL.
            foreach (var column in SchemaInfo.Columns(db.Connection, table)
                         .Where(c => c.DeclaredType.Equals("REAL", StringComparison.OrdinalIgnoreCase)))
            {
                // typeof() excludes integers and text held in a REAL column, so only true
                // floating-point values are counted.
                var count = db.Query(
                    $"SELECT COUNT(*) AS c FROM \"{table}\" WHERE typeof(\"{column.Name}\") = 'real' AND abs(\"{column.Name}\") >= @limit",
                    new { limit = 1e9 })[0].Long("c");
                if (count > 0)
                    findings.Add(new HealthFinding(
                        "precision-range", $"{table}.{column.Name}",
                        $"{count} value(s) at or above {1_000_000_000m:N0}; the 6th decimal may not round-trip exactly.",
                        null, null));
            }
        }
    }
}

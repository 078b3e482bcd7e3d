namespace QuavaRix.Data.Replication;

/// <summary>The shape of the mirrored tables, shared by both sides.</summary>
/// <remarks>Two catalogues, both keyed off <c>QuavaRix.Data.Mirror.MirrorRows.MirroredTables</c>
/// plus the two-way tables:
/// <list type="bullet">
/// <item>The conflict catalogue (<see cref="ClassOf"/>) — how two changes to the same row
/// combine when both sides already hold data for it (§4.2).</item>
/// <item>The sync catalogue (<see cref="IsSynced"/>, <see cref="GivesBlockIds"/>,
/// <see cref="IsCrossBranchPayment"/>) — which tables sync, which keep explicit ids
/// instead of block-granted ones, and which payment rows may carry
/// another branch (§7).</item>
/// </list>
/// The two-way tables (<see cref="TwoWayV2Tables"/>) are synced too.
/// The classification is in one place so the two cannot disagree.</remarks>
public static class SyncTables
{
    /// <summary>The two-way sync issues table.</summary>
    public const string IssuesTable = "v2_sync_issues";

    /// <summary>The writers table; it is cloud-only (§2.1).</summary>
    public const string WritersTable = "v2_writers";

    /// <summary>Whether the table is one of the two v2 transfer tables.</summary>
    public static bool IsTransferTable(string table)
    {
        // Compared ignoring case, so a table name in any casing counts as one of the two transfer
        // tables.
        return table.Equals("v2_transfers", StringComparison.OrdinalIgnoreCase)
            || table.Equals("v2_transfer_items", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Both sides ship rows for the table: any mirrored table or
    /// any two-way table.</summary>
    public static bool IsSynced(string table)
    {
        // A table counts as synced if either the mirror catalogue or the two-way set names it; the
        // two lists are kept apart, so a new two-way table only needs adding to TwoWayV2Tables.
        return QuavaRix.Data.Mirror.MirrorRows.IsMirrored(table)
            || TwoWayV2Tables.Contains(table);
    }

    /// <summary>Tables that receive block-granted ids (§4.1): every synced
    /// table except those with explicit ids.</summary>
    public static bool GivesBlockIds(string table)
    {
        // Explicit-id tables are excluded here even though they sync, so their rows keep whatever
        // identity they were given instead of one stamped from a writer block.
        return IsSynced(table) && !ExplicitIds.Contains(table);
    }

    /// <summary>A payment row may be authored at any branch (§7.4): an UPDATE
    /// whose changed columns are only the table's amount columns and
    /// <c>updated_at</c>.</summary>
    public static bool IsCrossBranchPayment(string table, RowChange row)
    {
        // A null row is refused outright rather than read as "not a payment".
        ArgumentNullException.ThrowIfNull(row);
        // The row counts only when every changed column is an amount column or updated_at. An
        // UPDATE that also touches any other column, or whose Old map is empty or null, is not a
        // cross-branch payment.
        return row.Op == RowOp.Update
            && row.Old is { Count: > 0 } &&
            CrossBranchAmounts.TryGetValue(table, out var amounts)
            && row.Old.Keys.All(c => amounts.Contains(c)
                || c.Equals("updated_at", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The settings the two-way field law (§5.3) treats as per-device:
    /// a typed-in receipt prefix, a printer choice, the invoice and return
    /// sequences. Everything else is one value for all devices of the shop.</summary>
    public static bool IsDeviceSetting(string key)
    {
        // A null key is never a device setting. Matching is ordinal and case-sensitive, unlike the
        // table lookups, so "Invoice_Prefix" is treated as a shop-wide value.
        return key != null && (DeviceSettingKeys.Contains(key)
            || key.StartsWith("invoice_next_seq_", StringComparison.Ordinal)
            || key.StartsWith("return_next_seq_", StringComparison.Ordinal));
    }

    /// <summary>The credential columns of the user table, which the feed never
    /// ships (§2.6).</summary>
    public static bool IsPasswordColumn(string table, string column)
    {
        // The table name is compared ignoring case, but whether the column counts is left to the
        // mirror's own sanitised column set.
        return string.Equals(table, "users", StringComparison.OrdinalIgnoreCase)
            && QuavaRix.Data.Mirror.MirrorRows.SanitisedUserColumns.Contains(column);
    }

    /// <summary>The (table, column) class of a synced value; anything unlisted is
    /// a plain Field (§4.2).</summary>
    public static ColumnClass ClassOf(string table, string column)
    {
        // The order of checks sets precedence. A column listed as an accumulator or state wins
        // over the rule for updated_at and over the latest-wins list.
        if (Accumulators.TryGetValue(table, out var acc) && acc.Contains(column))
        {
            return ColumnClass.Accumulator;
        }

        if (States.TryGetValue(table, out var state) && state.Contains(column))
        {
            return ColumnClass.State;
        }

        // updated_at always takes the later value, in every table.
        if (string.Equals(column, "updated_at", StringComparison.OrdinalIgnoreCase)
            || (LatestWinsColumns.TryGetValue(table, out var latest) && latest.Contains(column)))
        {
            return ColumnClass.LatestWins;
        }

        // Any column not named in a list falls back to the plain field rule, so a new column needs
        // adding to a list if it should merge any other way.
        return ColumnClass.Field;
    }

    /// <summary>
    /// Both table and column lookups ignore case. A table listed twice makes ToDictionary throw
    /// when the class first loads, which fails every lookup in this class.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<string>> Columns(
        params (string Table, string[] Columns)[] entries)
    {
        return entries.ToDictionary(
            e => e.Table,
            e => (IReadOnlySet<string>)new HashSet<string>(e.Columns, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Two-way sync tables (§2.5). <c>v2_sync_held</c> is a device
    /// cache and never syncs.</summary>
    public static readonly IReadOnlySet<string> TwoWayV2Tables = new HashSet<string>(
        ["v2_sync_issues", "v2_writers", "v2_branches", "v2_user_branches",
         "v2_transfers", "v2_transfer_items", "v2_user_credentials"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Synced tables whose rows carry an explicit identity rather than
    /// a block-granted id.</summary>
    public static readonly IReadOnlySet<string> ExplicitIds = new HashSet<string>(
        ["v2_branches", "v2_user_credentials", "v2_customer_profiles", "v2_payment_receipts"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Running totals (§4.2): the same statement as every other device sent,
    /// applied remotely, would land on the wrong number.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Accumulators =
        Columns(
            ("customers", ["balance"]),
            ("suppliers", ["balance"]),
            ("shops", ["balance"]),
            ("bank_accounts", ["balance"]),
            ("products", ["quantity"]),
            ("product_batches", ["quantity"]),
            ("booking_items", ["lifted_quantity"]),
            ("bookings", ["advance_held"]),
            ("sales", ["paid_amount", "balance"]),
            ("wholesale_sales", ["paid_amount", "balance"]),
            ("purchases", ["paid_amount", "balance"]),
            ("purchase_returns", ["total"]));

    /// <summary>State columns (§4.2): what a sale can become, or what must never be
    /// unwritten once set.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> States =
        Columns(
            ("sales", ["status"]),
            ("v2_transfers", ["status"]),
            ("wholesale_sales", ["status"]),
            ("purchases", ["status"]),
            ("cheques", ["status"]),
            ("bookings", ["status"]),
            ("party_settlements", ["status"]),
            ("recovery_promises", ["status"]),
            ("day_book", ["closed_at"]),
            ("v2_drawer_days", ["closed_at"]),
            ("v2_sync_issues", ["state"]));

    /// <summary>The columns where the later value wins (§4.2).</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> LatestWinsColumns =
        Columns(
            ("products", ["purchase_price", "expiry_date"]),
            ("product_batches", ["purchase_price"]),
            ("bank_transactions", ["balance_after"]),
            ("users", ["last_login"]),
            ("v2_user_branches", ["created_at"]));

    /// <summary>Tables whose rows are owned by a branch (§7.1), including
    /// <c>product_batches</c>, whose branch follows its product.</summary>
    public static readonly IReadOnlySet<string> BranchOwned = new HashSet<string>(
        ["sales", "sale_items", "wholesale_sales", "wholesale_sale_items",
         "sale_returns", "sale_return_items", "wholesale_returns", "wholesale_return_items",
         "purchases", "purchase_items", "purchase_returns", "purchase_return_items",
         "supplier_payments", "supplier_notes", "expenses", "ledgers", "stock_movements",
         "bank_transactions", "cheques", "bookings", "booking_items", "booking_liftings",
         "party_settlements", "recovery_promises", "audit_log", "parked_sales",
         "product_batches", "v2_drawer_days"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>The amount columns a cross-branch payment UPDATE may change
    /// (§7.4).</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> CrossBranchAmounts =
        Columns(
            ("sales", ["paid_amount", "balance"]),
            ("wholesale_sales", ["paid_amount", "balance"]),
            ("purchases", ["paid_amount", "balance"]));

    /// <summary>Cloud-only tables (§2.1): never mirrored, never pulled back down.</summary>
    public static readonly IReadOnlySet<string> CloudOnly = new HashSet<string>(
        ["v2_writers", "v2_user_credentials"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Settings keys that are specific to one device (§5.3): the VALUE is
    /// per-device, but (settings, key) is still the row's identity.</summary>
    public static readonly IReadOnlySet<string> DeviceSettingKeys = new HashSet<string>(
        ["invoice_prefix", "invoice_next_seq", "thermal_printer_name",
         // This device's own machine behaviour: backup automation and the
         // receipt printing switch.
         "auto_backup", "backup_path", "auto_print_receipt",
         // The logo is this PC's own file path: other devices keep their own.
         "shop_logo_path"],
        StringComparer.Ordinal);
}

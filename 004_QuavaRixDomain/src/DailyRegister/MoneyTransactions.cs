/*
 * Builds a read-only cash-flow ledger for an inclusive date range by merging entries from many
 * register sources, tagging each with a direction (in, out or khata), and attaching a payment
 * receipt number to supplier debits. Load gathers the sources, rewrites raw kinds through KindOf,
 * and sorts the rows newest first. Matches then filters those rows by a search query, and Totals
 * sums them for the totals strip. Range and Label turn a period choice into dates and a caption.
 * Types and TypesFor feed the filter sheet.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// Cash-flow ledger — every money movement across every channel, each credit
/// tagged by what it paid for, every debit by who it went to.
/// Read-only.
/// </summary>
public sealed record MoneyTransaction(DailyEntry Entry, MoneyDirection Direction, string PrNumber)
{
    /// <summary>Set only for supplier debits.</summary>
    public long? SupplierPaymentId =>
        Entry.Channel == "supplier" && Direction == MoneyDirection.Out
            ? Entry.SourceId
            : null;
}

/// <summary>One kind within a direction, as the filter sheet offers it.</summary>
public sealed record TransactionType(string Kind, MoneyDirection Direction);

/// <summary>
/// Stateless helpers, so each call reads the session it is given and nothing is cached between
/// calls.
/// </summary>
public static class MoneyTransactions
{
    /// <summary>
    /// The start of the All period in Range, tied to the register's earliest pickable day so the
    /// two cannot drift apart.
    /// </summary>
    public static DateOnly FirstDay => DailyRegisterRules.FirstPickableDay;

    /// <summary>Inclusive. All runs from launch.</summary>
    public static (DateOnly From, DateOnly To) Range(TransactionPeriod period, DateOnly today) => period switch
    {
        TransactionPeriod.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
        TransactionPeriod.ThisWeek => (today.AddDays(-((int)today.DayOfWeek + 6) % 7), today),
        TransactionPeriod.ThisMonth => (new DateOnly(today.Year, today.Month, 1), today),
        TransactionPeriod.ThisYear => (new DateOnly(today.Year, 1, 1), today),
        TransactionPeriod.All => (FirstDay, today),
        _ => (today, today),
    };

    /// <summary>
    /// Any period not listed falls back to "Today", which matches Range's fallback of a single-day
    /// range on today.
    /// </summary>
    public static string Label(TransactionPeriod period) => period switch
    {
        TransactionPeriod.Yesterday => "Yesterday",
        TransactionPeriod.ThisWeek => "This week",
        TransactionPeriod.ThisMonth => "This month",
        TransactionPeriod.ThisYear => "This year",
        TransactionPeriod.All => "All",
        _ => "Today",
    };

    // Every money a day can move, each with its direction. Keep in step with Load().
    public const string FromSupplier = "Received from supplier";
    /// <summary>
    /// KindOf gives this kind, or WholesaleCredit, to retail or wholesale entries whose kind is not
    /// one of the sale payment kinds.
    /// </summary>
    public const string CreditSale = "Sale on credit";
    public const string WholesaleCredit = "Wholesale on credit";
    public const string SalePayment = "Sale payment";
    public const string Recovery = "Recovery";
    public const string SupplierPayment = "Supplier payment";
    public const string PurchasePayment = "Purchase payment";
    public const string Expense = "Expense";
    public const string CashLoan = "Cash loan";
    public const string PartySettlement = "Party settlement";
    /// <summary>
    /// ReturnRefund, AdjustmentRefund and OpeningExpenses are chosen by KindOf from an expense
    /// entry's Party, not from its stored kind.
    /// </summary>
    public const string ReturnRefund = "Return refund";
    public const string AdjustmentRefund = "Bill adjustment refund";
    public const string OpeningExpenses = "Opening expenses";

    /// <summary>
    /// List order sets the filter sheet's order. "Account transfer" and "Cash to bank" appear under
    /// both In and Out, which is why TypesFor removes duplicates when no direction is given.
    /// </summary>
    public static IReadOnlyList<TransactionType> Types { get; } =
    [
        new("Sale paid in full", MoneyDirection.In),
        new(SalePayment, MoneyDirection.In),
        new(Recovery, MoneyDirection.In),
        new(FromSupplier, MoneyDirection.In),
        new("Money into account", MoneyDirection.In),
        new("Account transfer", MoneyDirection.In),
        new("Cash to bank", MoneyDirection.In),
        new(SupplierPayment, MoneyDirection.Out),
        new(PurchasePayment, MoneyDirection.Out),
        new(Expense, MoneyDirection.Out),
        new(ReturnRefund, MoneyDirection.Out),
        new(AdjustmentRefund, MoneyDirection.Out),
        new(OpeningExpenses, MoneyDirection.Out),
        new(CashLoan, MoneyDirection.Out),
        new("Shop payment", MoneyDirection.Out),
        new("Money out of account", MoneyDirection.Out),
        new("Account transfer", MoneyDirection.Out),
        new("Cash to bank", MoneyDirection.Out),
        new(CreditSale, MoneyDirection.Khata),
        new(WholesaleCredit, MoneyDirection.Khata),
        new("Paid from advance", MoneyDirection.Khata),
        new("Sale return", MoneyDirection.Khata),
        new("Sale return (no bill)", MoneyDirection.Khata),
        new("Bill adjustment", MoneyDirection.Khata),
        new(PartySettlement, MoneyDirection.Khata),
        new("Purchase on credit", MoneyDirection.Khata),
        new("Purchase return", MoneyDirection.Khata),
        new("Purchase return cancelled", MoneyDirection.Khata),
        new("Supplier credit note", MoneyDirection.Khata),
        new("Supplier debit note", MoneyDirection.Khata),
        new("Supplier credit note cancelled", MoneyDirection.Khata),
        new("Supplier debit note cancelled", MoneyDirection.Khata),
        new("Write-off", MoneyDirection.Khata),
        new("Opening balance", MoneyDirection.Khata),
    ];

    /// <summary>Types in a direction (null = every direction), labels deduplicated.</summary>
    public static IReadOnlyList<string> TypesFor(MoneyDirection? direction) => Types
        .Where(t => direction is null || t.Direction == direction)
        .Select(t => t.Kind)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Every source is queried with the same inclusive from and to. A cash-to-bank deposit yields
    /// two rows: an Out leg rewritten as cash from the cash drawer with no account, and an In leg
    /// as a bank transfer. A negative supplier payment is flipped to a positive In row, so Totals
    /// never subtracts it. For example, -250 becomes an In of 250 with kind "Received from
    /// supplier". KindOf runs after all sources are merged, and that relabel survives it because
    /// supplier entries keep their kind.
    /// </summary>
    public static IReadOnlyList<MoneyTransaction> Load(DbSession session, DateOnly from, DateOnly to)
    {
        // Pay-ins are money in; a bill paid in full from an advance only moves khata.
        var receipts = DailyRegisterRepository.Receipts(session, from, to).Select(e => (e, MoneyDirection.In))
            .Concat(MoneyMovements.BillsPaidInFull(session, from, to)
                .Select(e => (e, e.Kind == "Paid from advance" ? MoneyDirection.Khata : MoneyDirection.In)));
        // A write-off expense moves no money. A negative supplier amount is a
        // clawback from the supplier, so that one runs as a credit.
        var payments = DailyRegisterRepository.Payments(session, from, to)
            .Where(e => !IsWriteOffExpense(e)).Select(e => e switch
            {
                { Channel: "supplier", Amount: < 0 } => (e with
                {
                    Amount = -e.Amount,
                    Kind = FromSupplier,
                }, MoneyDirection.In),
                _ => (e, MoneyDirection.Out),
            });
        // Shop payments leave as money out.
        var shopPayments = MoneyMovements.ShopPayments(session, from, to).Select(e => (e, MoneyDirection.Out));

        // Khata points at the party, not at money, so it joins nothing.
        // Depositing till cash at a bank is movement, not activity — the pair's
        // legs are listed as what each side is (money out of cash, into bank).
        var flows = receipts.Concat(payments).Concat(shopPayments)
            .Concat(DailyRegisterRepository.CreditSales(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(DailyRegisterRepository.Settlements(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.CreditPurchases(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.WriteOffs(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.PurchaseReturns(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.SupplierNoteLines(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.OpeningBalances(session, from, to).Select(e => (e, MoneyDirection.Khata)))
            .Concat(MoneyMovements.AccountEntries(session, from, to)
                .Select(t => (t.Entry, t.In ? MoneyDirection.In : MoneyDirection.Out)))
            .Concat(MoneyMovements.CashToBankDeposits(session, from, to)
                .SelectMany<DailyEntry, (DailyEntry Entry, MoneyDirection Direction)>(e =>
                [
                    (e with { Mode = "Cash", Party = "Cash drawer", AccountName = null, AccountKind = null },
                        MoneyDirection.Out),
                    (e with { Mode = "Bank Transfer" }, MoneyDirection.In),
                ]))
            .Select(t => (Entry: t.Item1 with { Kind = KindOf(t.Item1) }, Direction: t.Item2))
            .ToList();

        // A supplier debit carries its payment receipt number.
        var receiptIds = flows
            .Where(t => t.Entry.Channel == "supplier" && t.Direction == MoneyDirection.Out)
            .Select(t => t.Entry.SourceId)
            .Distinct()
            .ToList();
        // Only supplier Out source ids are looked up, and they are deduplicated first, so two
        // debits sharing a payment cause one query row.
        var prByPayment = PrNumbers(session, receiptIds);

        // The lookup is tried for every supplier row, including flipped credits. Ids not in the
        // map give a null PrNumber. Rows without a timestamp sort as DateTime.MinValue, so they
        // fall to the end. Rows with the same time are ordered by the Direction enum's order.
        return flows.Select(t => new MoneyTransaction(
                t.Entry,
                t.Direction,
                t.Entry.Channel == "supplier"
                    ? prByPayment.GetValueOrDefault(t.Entry.SourceId)
                    : null))
            .OrderByDescending(t => t.Entry.At ?? DateTime.MinValue)
            .ThenBy(t => t.Direction)
            .ToList();
    }

    /// <summary>
    /// These rows are dropped from payments because they move no money. The khata side of a
    /// write-off comes from MoneyMovements.WriteOffs instead.
    /// </summary>
    static bool IsWriteOffExpense(DailyEntry e) =>
        e.Channel == "expense" && e.Party == "Write-off";

    /// <summary>The movement's title, for the channels silent on it; real kinds pass through.</summary>
    static string KindOf(DailyEntry e) => e.Channel switch
    {
        "retail" when e.Kind is not SalePayment and not "Sale paid in full" and not "Paid from advance" => CreditSale,
        "wholesale" when e.Kind is not SalePayment and not "Sale paid in full" and not "Paid from advance" => WholesaleCredit,
        "expense" => e.Party switch
        {
            "Sale Return Refund" => ReturnRefund,
            "Bill Adjustment Refund" => AdjustmentRefund,
            "Opening Balance" => OpeningExpenses,
            _ => Expense,
        },
        _ => e.Kind,
    };

    /// <summary>Locale-insensitive substring search over the row's displayed fields.</summary>
    public static bool Matches(MoneyTransaction transaction, string? query)
    {
        // Only the transaction is checked for null; a null query is handled as an empty one by the
        // trim that follows.
        ArgumentNullException.ThrowIfNull(transaction);
        // Trimming means a query of spaces acts like no query at all.
        var q = DartText.Trim(query);
        if (q.Length == 0)
        {
            // An empty query keeps every row, so clearing the search box shows the full list.
            return true;
        }
        var e = transaction.Entry;
        // Null fields count as no match rather than throwing. PrNumber is included, so typing a
        // receipt number finds its supplier debit. For example, the query " drawer " trims to
        // "drawer" and matches the cash leg of a bank deposit, whose Party is "Cash drawer".
        return new[] { e.Party, e.Kind, e.ModeLabel, e.Ref, e.Note, e.AccountName, e.PartyPhone, e.PartyPlace, transaction.PrNumber }
            .Any(field => field?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>In, out, khata over the pick — what the totals strip shows.</summary>
    public static (decimal In, decimal Out, decimal Khata) Totals(IEnumerable<MoneyTransaction> transactions)
    {
        // A null sequence throws. An empty one gives (0, 0, 0) because Sum of nothing is zero.
        ArgumentNullException.ThrowIfNull(transactions);
        // The sequence is materialised once because it is read again for the khata total.
        var rows = transactions.ToList();
        // In and Out skip rows marked as paid from advance, since no money moved for them, but
        // Khata still counts every khata row. For example, an In of 500 from advance, an Out of
        // 200 and a khata row of 300 give (0, 200, 300).
        var moved = rows.Where(t => !t.Entry.IsFromAdvance).ToList();
        return (
            moved.Where(t => t.Direction == MoneyDirection.In).Sum(t => t.Entry.Amount),
            moved.Where(t => t.Direction == MoneyDirection.Out).Sum(t => t.Entry.Amount),
            rows.Where(t => t.Direction == MoneyDirection.Khata).Sum(t => t.Entry.Amount));
    }

    /// <summary>
    /// Maps each payment receipt id to its number. An empty result leaves every supplier row's
    /// PrNumber null.
    /// </summary>
    static Dictionary<long, string> PrNumbers(DbSession session, IReadOnlyList<long> paymentIds)
    {
        var map = new Dictionary<long, string>();
        // With no ids, or on a database without the receipts table, no query is sent, so Load
        // still works on that schema.
        if (paymentIds.Count == 0 || !session.TableExists("v2_payment_receipts"))
        {
            return map;
        }
        foreach (var row in session.Query(
            "SELECT id, pr_number FROM v2_payment_receipts WHERE id IN @paymentIds", new { paymentIds }))
        {
            // Indexer assignment means a repeated id keeps the last row read instead of throwing.
            map[row.Long("id")] = row.TextOrEmpty("pr_number");
        }
        return map;
    }
}

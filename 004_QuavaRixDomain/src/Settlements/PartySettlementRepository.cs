/*
 * Reads, totals, inserts and cancels party settlements, where one amount is set against both a
 * customer's and a supplier's ledger. The instance methods open a read through the database and
 * pass the session to static overloads, which write paths call directly inside the caller's
 * session. Insert checks the amount, that the two parties are distinct and that the feature
 * setting is on, then numbers the row, copies both party names, stores it as Completed and posts
 * through Move. Cancel marks the row Cancelled, extends its notes and calls Move with the negated
 * amount and the reversal flag. Both return the id, row identity, number and the two ledger posts.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Sync;
using static QuavaRix.Core.DartText;

namespace QuavaRix.Domain.Settlements;

/// <summary><c>party_settlements</c> reads, inserts, and cancels.</summary>
public sealed class PartySettlementRepository(AgroDatabase database)
{
    /// <summary>
    /// The setting key that switches the whole feature on.
    /// </summary>
    public const string EnabledKey = "party_settlements_enabled";

    /// <summary>
    /// All party settlements, optionally narrowed to one customer, one supplier, or one status,
    /// newest date first.
    /// </summary>
    public IReadOnlyList<PartySettlement> GetAll(long? customerId = null, long? supplierId = null, string? status = null)
        => database.Read(session => GetAll(session, customerId, supplierId, status));

    public static IReadOnlyList<PartySettlement> GetAll(DbSession session, long? customerId = null, long? supplierId = null, string? status = null)
    {
        List<string> clauses = [];
        if (customerId.HasValue) clauses.Add("customer_id = @customerId");
        if (supplierId.HasValue) clauses.Add("supplier_id = @supplierId");
        // Only null skips the status filter, so an empty string still filters and matches only
        // rows whose status is empty.
        if (status is not null) clauses.Add("status = @status");
        return session.Query(
            "SELECT * FROM party_settlements"
                + (clauses.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", clauses))
                + " ORDER BY settlement_date DESC, id DESC",
            new { customerId, supplierId, status }).Select(PartySettlement.FromRow).ToList();
    }

    /// <summary>
    /// One settlement, or <c>null</c>.
    /// </summary>
    public PartySettlement? GetById(long id)
        => database.Read(session => GetById(session, id));

    /// <summary>
    /// Cancelled rows are returned too. Cancel relies on this to tell an already-cancelled row
    /// apart from a missing one.
    /// </summary>
    public static PartySettlement? GetById(DbSession session, long id)
    {
        DbRow? row = session.QuerySingleOrDefault("SELECT * FROM party_settlements WHERE id = @id", new { id });
        return row is null ? null : PartySettlement.FromRow(row);
    }

    /// <summary>
    /// The total settled amount, skipping cancelled rows, optionally from a given date on.
    /// </summary>
    public decimal TotalSettled(DateTime? since = null)
        => database.Read(session => TotalSettled(session, since));

    /// <summary>
    /// No branch scope is passed, so rows from every branch are summed.
    /// </summary>
    public static decimal TotalSettled(DbSession session, DateTime? since = null)
        => TotalSettled(session, since, null);

    /// <summary>
    /// COALESCE makes the sum 0 when no row matches, so the single aggregate row always exists.
    /// DATE() on both sides compares whole days and ignores the time of day. The branch scope, if
    /// any, is appended as a SQL fragment on the id column.
    /// </summary>
    public static decimal TotalSettled(DbSession session, DateTime? since, BranchScope? scope)
        => session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(amount), 0) AS v FROM party_settlements WHERE status != 'Cancelled'"
                + (since is null ? string.Empty : " AND DATE(settlement_date) >= DATE(@since)")
                + (scope?.Filter("id") ?? string.Empty),
            new { since = since is null ? null : LegacyDates.ToIso(since.Value) })!.Dec("v");

    /// <summary>
    /// True when the setting is switched on, else false.
    /// </summary>
    public static bool IsEnabled(DbSession session)
        => Trim(QuavaRix.Domain.Settings.SettingsRepository.Get(session, EnabledKey)) == "true";

    /// <summary>
    /// Inserts one row with its pair of ledger posts.
    /// </summary>
    public static SettlementWrite Insert(DbSession session, NewPartySettlement settlement, long userId)
    {
        // Zero and negative amounts are rejected. Negative amounts reach the ledger only through
        // Cancel calling Move.
        ArgumentNullException.ThrowIfNull(settlement);
        if (settlement.Amount <= 0)
            throw new DomainException("settlement_amount_required", "A settlement needs an amount.", "amount");
        // All three checks run before anything is written, and the same-party check is reported
        // ahead of the setting check.
        if (IsSameParty(session, settlement.CustomerId, settlement.SupplierId))
            throw new DomainException(
                "settlement_same_party",
                "That customer and supplier are the same party — a settlement between them would move one khata twice.");
        if (!IsEnabled(session))
            throw new DomainException(
                "settlements_off",
                "Party settlements are switched off. Turn them on in Settings → Buying and Selling first.");

        // The number is only computed here, not reserved. A later failure leaves nothing behind.
        string now = LedgerPosting.Now(session);
        string number = NextNumber(session);
        DbRow? customer = session.QuerySingleOrDefault(
            "SELECT name FROM customers WHERE id = @id", new { id = settlement.CustomerId });
        DbRow? supplier = session.QuerySingleOrDefault(
            "SELECT company_name FROM suppliers WHERE id = @id", new { id = settlement.SupplierId });
        // A missing party is reported only after both lookups, and still before any write.
        if (customer is null)
            throw new DomainException("customer_missing", "That customer no longer exists.");
        if (supplier is null)
            throw new DomainException("supplier_missing", "That supplier no longer exists.");
        // The names are copied onto the row at this point, so later renames of the customer or
        // supplier do not change them.
        string customerName = customer.Text("name") ?? string.Empty;
        string supplierName = supplier.Text("company_name") ?? string.Empty;
        // The one ISO date string is stored on the row and given to both ledger posts, so all
        // three carry the same date.
        string date = LegacyDates.ToIso(settlement.SettlementDate);

        long id = session.Insert(
            """
            INSERT INTO party_settlements (settlement_number, customer_id, supplier_id, customer_name, supplier_name, amount,
              settlement_date, transaction_ref, payment_mode, notes, status, created_by, created_at)
            VALUES (@number, @customerId, @supplierId, @customerName, @supplierName, @amount,
              @settlementDate, @transactionRef, @paymentMode, @notes, @status, @userId, @now)
            """,
            new
            {
                number,
                customerId = settlement.CustomerId,
                supplierId = settlement.SupplierId,
                customerName,
                supplierName,
                amount = Dec.ToReal(settlement.Amount),
                settlementDate = date,
                transactionRef = settlement.TransactionRef,
                paymentMode = settlement.PaymentMode,
                notes = settlement.Notes,
                status = "Completed",
                userId,
                now
            });
        // The row identity is looked up after the insert, because it is keyed by the new id.
        string uuid = RowIdentity.For(session, "party_settlements", id);
        // A new settlement posts the positive amount with reversal false.
        SettlementMove move = Move(
            session, settlement.CustomerId, settlement.SupplierId, settlement.TransactionRef,
            date, id, number, customerName, supplierName, settlement.Amount, userId, false);
        return new SettlementWrite(id, uuid, number, move);
    }

    /// <summary>
    /// Cancels one row and walks both ledger entries back.
    /// </summary>
    public static SettlementWrite? Cancel(DbSession session, long id, long userId, string? reason = null)
    {
        // Returning null for a missing or already-cancelled row means a second cancel posts
        // nothing.
        PartySettlement? existing = GetById(session, id);
        if (existing is null || existing.IsCancelled) return null;

        // Existing notes are kept, followed by the cancel marker. For example, notes "by cheque"
        // with reason "duplicate" give "by cheque — Cancelled: duplicate". Blank notes with no
        // reason give just "Cancelled".
        string notes = string.Join(" — ", new[] { IsBlank(existing.Notes) ? null : Trim(existing.Notes), "Cancelled" + (IsBlank(reason) ? string.Empty : ": " + Trim(reason)) }.Where(x => x is not null));
        session.Execute(
            "UPDATE party_settlements SET status = @status, notes = @notes WHERE id = @id",
            new { status = "Cancelled", notes, id });

        // The stored settlement date is used, and SettlementDateOr falls back to the clock's local
        // time.
        string date = LegacyDates.ToIso(existing.SettlementDateOr(session.Database.Clock.LocalNow));
        // The stored names and the negated amount are passed, so the reversal posts mirror the
        // originals.
        SettlementMove move = Move(
            session, existing.CustomerId, existing.SupplierId, existing.TransactionRef,
            date, existing.Id, existing.SettlementNumber, existing.CustomerName ?? string.Empty,
            existing.SupplierName ?? string.Empty, -existing.Amount, userId, true);
        return new SettlementWrite(
            existing.Id, RowIdentity.For(session, "party_settlements", existing.Id), existing.SettlementNumber, move);
    }

    /// <summary>
    /// One post per twin, and nothing drawn — or given back — against either party's sales.
    /// </summary>
    internal static SettlementMove Move(
        DbSession session, long customerId, long supplierId, string? transactionRef, string settlementDate,
        long id, string number, string customerName, string supplierName, decimal amount, long userId, bool reversal)
    {
        // Both parties receive -amount. A settlement of 500 posts -500 to the customer and -500 to
        // the supplier, and a cancel posts +500 to each. Both posts carry the settlement id under
        // the "party_settlement" source.
        Posted onCustomer = LedgerPosting.Post(session, new PostingRequest(
            "customer", customerId, -amount, "Settlement",
            LedgerDescriptions.SettlementOnCustomer(supplierName, number, transactionRef, reversal),
            id, "party_settlement", userId, TransactionDate: settlementDate));
        // No allocation is made against either party's sales or purchases, so these lists are
        // always empty.
        var onSales = Array.Empty<QuavaRix.Domain.Recovery.SaleAllocation>();

        Posted onSupplier = LedgerPosting.Post(session, new PostingRequest(
            "supplier", supplierId, -amount, "Settlement",
            LedgerDescriptions.SettlementOnSupplier(customerName, number, transactionRef, reversal),
            id, "party_settlement", userId, TransactionDate: settlementDate));
        var onPurchases = Array.Empty<PurchaseSettled>();

        return new SettlementMove(onCustomer, onSupplier, onSales, onPurchases);
    }

    /// <summary>
    /// <c>PS-00001</c> past the highest recorded number.
    /// </summary>
    public static string NextNumber(DbSession session)
    {
        // When a writer series exists and is not bare, numbering goes to DocumentSeries with a
        // five-digit width and a stem built from "PS" and the series head.
        WriterSeries? head = WriterSeries.Of(session);
        if (head is not null && !head.Bare)
            return DocumentSeries.Next(session, "party_settlements", "settlement_number", DocumentSeries.Stem("PS", head.Head), 5);
        // With no series, the highest number is chosen by length first, so "PS-100000" outranks
        // "PS-99999". With a bare series, DocumentSeries.LastBare supplies it.
        string? floor = head is null
            ? session.Scalar(
                "SELECT settlement_number FROM party_settlements ORDER BY LENGTH(settlement_number) DESC NULLS LAST, settlement_number DESC LIMIT 1") as string
            : DocumentSeries.LastBare(session, "party_settlements", "settlement_number");
        long next = 1;
        if (floor is not null)
        {
            // The suffix is the text after the last hyphen, or the whole string when there is
            // none. For example, "PS-00041" gives 41, so the next number is "PS-00042". An
            // unparseable suffix counts as 0, which gives 1.
            long? suffix = QuavaRix.Domain.Sales.TillNumbers.TryParseInt(floor[(floor.LastIndexOf('-') + 1)..]);
            next = (suffix ?? 0) + 1;
        }
        // PadLeft pads to at least five digits. 100000 stays six digits and is not truncated.
        return "PS-" + next.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');
    }

    /// <summary>
    /// Whether the two twins name the same party.
    /// </summary>
    public static bool IsSameParty(DbSession session, long customerId, long supplierId)
        => (session.QuerySingleOrDefault(
                "SELECT linked_supplier_id FROM customers WHERE id = @customerId", new { customerId })?.NullableLong("linked_supplier_id") == supplierId
            && supplierId != 0)
        || (session.QuerySingleOrDefault(
                "SELECT linked_customer_id FROM suppliers WHERE id = @supplierId", new { supplierId })?.NullableLong("linked_customer_id") == customerId
            && customerId != 0);
}

/// <summary>
/// One settlement as the caller keys it in.
/// </summary>
public sealed record SettlementInput(
    long CustomerId,
    long SupplierId,
    decimal Amount,
    DateTime SettlementDate,
    string? TransactionRef = null,
    string PaymentMode = "Cash",
    string? Notes = null);

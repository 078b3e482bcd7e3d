/*
 * Stores the shop's bank accounts and their postings, and reads back lists, totals, balances and
 * statements through AgroDatabase sessions. Each public instance method wraps its static session
 * overload in db.Read, so code already holding a session can call the static form inside its own
 * unit of work. Account writes and new postings are internal, and UpdateAccount and AddTransaction
 * end with AccountPosting.Rebuild for the account they touched. Period builds one WHERE clause
 * that GetTransactions and Totals share, so a statement's lines and its totals cover the same
 * rows. Dates go to SQL as strings from LegacyDates.ToIso.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// <summary>
/// The shop's bank accounts (<c>bank_accounts</c>) and the
/// ledger of money recorded against each (<c>bank_transactions</c>).
/// </summary>
public sealed class BankRepository
{
    /// <summary>
    /// Used only by the instance wrappers to open read sessions; the static overloads take their
    /// session from the caller.
    /// </summary>
    private readonly AgroDatabase db;

    public BankRepository(AgroDatabase database)
    {
        db = database;
    }

    /// <summary>The accounts, by type then bank name.
    /// <paramref name="activeOnly"/> hides retired ones.</summary>
    public IReadOnlyList<BankAccount> GetAccounts(bool activeOnly = true) =>
        db.Read(s => GetAccounts(s, activeOnly));

    /// <inheritdoc cref="GetAccounts(bool)"/>
    public static IReadOnlyList<BankAccount> GetAccounts(DbSession session, bool activeOnly = true) =>
        session.Query($"SELECT * FROM bank_accounts{(activeOnly ? " WHERE is_active = 1" : string.Empty)} ORDER BY account_type ASC, bank_name ASC NULLS FIRST, account_title ASC, id")
            .Select(BankAccount.FromRow).ToList();

    /// <summary>One account by id, or <c>null</c>.</summary>
    public BankAccount? GetAccount(long id) => db.Read(s => GetAccount(s, id));

    /// <inheritdoc cref="GetAccount(long)"/>
    public static BankAccount? GetAccount(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM bank_accounts WHERE id = @id", new { id });
        return row is null ? null : BankAccount.FromRow(row);
    }

    internal static long InsertAccount(DbSession session, BankAccount account)
    {
        // Taken once so created_at and updated_at carry the same stamp.
        var now = Now(session);
        const string sql = @"INSERT INTO bank_accounts
  (account_type, bank_name, account_title, account_number, branch, opening_balance, balance, notes, is_active, created_by, created_at, updated_at)
VALUES
  (@type, @bankName, @title, @number, @branch, @opening, @opening, @notes, @active, @createdBy, @now, @now)";
        return session.Insert(sql, new
        {
            type = AccountTypes.Key(account.AccountType),
            bankName = account.BankName,
            title = account.AccountTitle,
            number = account.AccountNumber,
            branch = account.Branch,
            opening = Dec.ToReal(account.OpeningBalance),
            notes = account.Notes,
            active = account.IsActive != false ? 1 : 0,
            createdBy = account.CreatedBy,
            now = now
        });
    }

    /// <summary>
    /// Every column is overwritten from the passed object, created_by and created_at included, so
    /// the caller should pass a fully loaded account, not a partly filled one.
    /// </summary>
    internal static void UpdateAccount(DbSession session, BankAccount account)
    {
        const string sql = @"UPDATE bank_accounts SET
  account_type = @type, bank_name = @bankName, account_title = @title, account_number = @number, branch = @branch,
  opening_balance = @opening, balance = @balance, notes = @notes, is_active = @active, created_by = @createdBy,
  created_at = @createdAt, updated_at = @now
WHERE id = @id";
        session.Execute(sql, new
        {
            type = AccountTypes.Key(account.AccountType),
            bankName = account.BankName,
            title = account.AccountTitle,
            number = account.AccountNumber,
            branch = account.Branch,
            opening = Dec.ToReal(account.OpeningBalance),
            balance = Dec.ToReal(account.Balance),
            notes = account.Notes,
            active = account.IsActive != false ? 1 : 0,
            createdBy = account.CreatedBy,
            createdAt = account.CreatedAt,
            now = Now(session),
            id = account.Id
        });
        // Runs after the UPDATE, so it works from the row as just saved, including any changed
        // opening balance.
        AccountPosting.Rebuild(session, account.Id);
    }

    /// <summary>
    /// Only clears the flag; the account's postings stay, and GetAccounts with activeOnly,
    /// HeldByType and TotalHeld stop counting the account.
    /// </summary>
    internal static void DeactivateAccount(DbSession session, long id) =>
        session.Execute("UPDATE bank_accounts SET is_active = 0, updated_at = @now WHERE id = @id", new { now = Now(session), id });

    public IReadOnlyList<BankTransaction> GetTransactions(long accountId, DateTime? from = null, DateTime? to = null) =>
        db.Read(s => GetTransactions(s, accountId, from, to));

    /// <summary>
    /// Newest first by calendar day of txn_date, then by created_at, then by id; rows with a null
    /// date or created_at sort last.
    /// </summary>
    public static IReadOnlyList<BankTransaction> GetTransactions(DbSession session, long accountId, DateTime? from = null, DateTime? to = null)
    {
        var (clause, parameters) = Period(accountId, from, to);
        return session.Query($"SELECT * FROM bank_transactions WHERE {clause} ORDER BY DATE(txn_date) DESC NULLS LAST, created_at DESC NULLS LAST, id DESC", parameters)
            .Select(BankTransaction.FromRow).ToList();
    }

    public static BankTransaction? GetTransaction(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM bank_transactions WHERE id = @id", new { id });
        return row is null ? null : BankTransaction.FromRow(row);
    }

    /// <summary>
    /// The direction string is passed through without checking here; the two nulls fill
    /// AccountPosting.InsertEntry parameters that this manual entry leaves empty, and the rebuild
    /// follows the insert so it includes the new row.
    /// </summary>
    internal static long AddTransaction(DbSession session, long accountId, string direction, decimal amount, DateTime txnDate, string? category, string? reference, string? notes, long? createdBy)
    {
        var id = AccountPosting.InsertEntry(
            session,
            accountId,
            direction,
            amount,
            LegacyDates.ToIso(txnDate),
            category,
            reference,
            notes,
            null,
            null,
            createdBy);
        AccountPosting.Rebuild(session, accountId);
        return id;
    }

    public BankTotals Totals(long accountId, DateTime? from = null, DateTime? to = null) =>
        db.Read(s => Totals(s, accountId, from, to));

    /// <summary>
    /// COALESCE turns a period with no rows into zeros; n counts every row, so a row whose
    /// direction is neither 'in' nor 'out' adds to Count but to no total. Example: postings in 500
    /// and out 200 give 500, 200 and 2.
    /// </summary>
    public static BankTotals Totals(DbSession session, long accountId, DateTime? from = null, DateTime? to = null)
    {
        var (clause, parameters) = Period(accountId, from, to);
        var row = session.QuerySingleOrDefault(@$"SELECT
  COALESCE(SUM(CASE WHEN direction = 'in'  THEN amount END), 0) AS money_in,
  COALESCE(SUM(CASE WHEN direction = 'out' THEN amount END), 0) AS money_out,
  COUNT(*) AS n
FROM bank_transactions WHERE {clause}", parameters);
        return new(row.Dec("money_in"), row.Dec("money_out"), row.Int("n"));
    }

    public decimal BalanceBefore(long accountId, DateTime from) =>
        db.Read(s => BalanceBefore(s, accountId, from));

    /// <summary>
    /// The account balance as of the moment a statement opens: the
    /// opening balance plus every posting made before it. This is the
    /// figure a bank statement shows as the balance brought forward.
    /// </summary>
    public static decimal BalanceBefore(DbSession session, long accountId, DateTime from)
    {
        // An unknown account gives 0 rather than null.
        var account = session.QuerySingleOrDefault(
            "SELECT opening_balance FROM bank_accounts WHERE id = @accountId",
            new { accountId });
        if (account is null)
            return 0m;

        // Any direction other than 'in' subtracts. The strict < matches the >= in Period, so a
        // posting stamped exactly at from counts in the period and not in the brought-forward
        // figure. Example: opening 1000 with earlier postings in 300 and out 100 gives 1200.
        var net = session.QuerySingleOrDefault(@"SELECT
  COALESCE(SUM(CASE WHEN direction = 'in'  THEN amount ELSE -amount END), 0) AS net
FROM bank_transactions
WHERE account_id = @accountId AND txn_date < @from",
            new { accountId, from = LegacyDates.ToIso(from) });
        return account.Dec("opening_balance") + net.Dec("net");
    }

    /// <summary>Total held across the live accounts, split into bank and wallet.</summary>
    public BankHeldByType HeldByType() => db.Read(HeldByType);

    public static BankHeldByType HeldByType(DbSession session)
    {
        // In SQL a NULL account_type fails both the = and the != test, so such an account falls in
        // neither sum; every non-null type other than 'wallet' counts as bank.
        var row = session.QuerySingleOrDefault(
            "SELECT\r\n  COALESCE(SUM(CASE WHEN account_type = 'wallet' THEN balance END), 0)\r\n    AS wallet,\r\n  COALESCE(SUM(CASE WHEN account_type != 'wallet' THEN balance END), 0)\r\n    AS bank\r\nFROM bank_accounts WHERE is_active = 1");
        // The constructor takes bank first, then wallet, the reverse of the column order in the
        // query.
        return new(row.Dec("bank"), row.Dec("wallet"));
    }

    /// <summary>Total held across every live account, bank and wallet together.</summary>
    public decimal TotalHeld() => db.Read(TotalHeld);

    /// <summary>
    /// Sums every active row whatever its type, so it can exceed bank plus wallet from HeldByType
    /// when an account_type is NULL.
    /// </summary>
    public static decimal TotalHeld(DbSession session) =>
        session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(balance), 0) AS t FROM bank_accounts WHERE is_active = 1")
            .Dec("t");

    public BankStatement? Statement(long accountId, DateTime? from = null, DateTime? to = null) =>
        db.Read(s => Statement(s, accountId, from, to));

    /// <summary>
    /// One account's statement for a period: the account itself, the
    /// balance brought forward, the period's in and out totals, and every
    /// posting inside the period. With no start date the balance brought
    /// forward is the account's own opening balance.
    /// </summary>
    /// <remarks>
    /// <c>from</c> and <c>to</c> are inclusive and land on the shop's
    /// local wall clock; <see cref="StatementPeriod"/> builds them from
    /// whole days.
    /// </remarks>
    public static BankStatement? Statement(DbSession session, long accountId, DateTime? from = null, DateTime? to = null)
    {
        // A missing account ends here with null, before any other query runs.
        var account = GetAccount(session, accountId);
        if (account is null) return null;
        // Without a start date nothing comes before the period, so the stored opening balance is
        // used with no posting sum.
        var broughtForward = from is null ? account.OpeningBalance : BalanceBefore(session, accountId, from.Value);
        var totals = Totals(session, accountId, from, to);
        // Totals and GetTransactions go through the same Period clause, so Count equals the number
        // of listed postings.
        return new(account, from, to, broughtForward, totals.MoneyIn, totals.MoneyOut, totals.Count, GetTransactions(session, accountId, from, to));
    }

    /// <summary>Local wall-clock bounds for a statement over whole days.</summary>
    public static (DateTime From, DateTime To) StatementPeriod(DateOnly first, DateOnly last) =>
        (first.ToDateTime(TimeOnly.MinValue), last.ToDateTime(new TimeOnly(23, 59, 59)));

    /// <summary>
    /// Starts from the account filter and appends one bound per supplied date, so no dates means
    /// the whole history; txn_date is compared with ToIso strings, so both sides need the same text
    /// format for the order to hold.
    /// </summary>
    private static (string Clause, Dictionary<string, object?> Params) Period(long accountId, DateTime? from, DateTime? to)
    {
        var clause = "account_id = @accountId";
        var parameters = new Dictionary<string, object?>
        {
            ["accountId"] = accountId
        };
        if (from is { } fromValue)
        {
            clause += " AND txn_date >= @from";
            parameters["from"] = LegacyDates.ToIso(fromValue);
        }
        if (to is { } toValue)
        {
            clause += " AND txn_date <= @to";
            parameters["to"] = LegacyDates.ToIso(toValue);
        }
        return (clause, parameters);
    }

    /// <summary>
    /// Reads the database clock's local time, the same wall clock that posting dates use.
    /// </summary>
    private static string Now(DbSession s) => LegacyDates.ToIso(s.Database.Clock.LocalNow);
}

using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Banking;

/// <summary>
/// Banking auto-posting — the ONE gate through which a settled sale, recovery, cheque event
/// or purchase payment writes a bank transaction. Nothing else inserts money-in / money-out rows
/// for those sources, so the rule — switch on, method banked, an account chosen, positive amount —
/// is asserted in exactly one place.
///
/// <para>Deliberately INSIDE the caller's transaction: every path into the helper already owns a
/// <see cref="DbSession"/>, so a figure that cannot post rolls back the sale next to it and the two
/// can never disagree.</para>
/// </summary>
public static class AccountPosting
{
    public const string EnabledKey = "auto_post_to_accounts";
    public const string MoneyIn = "in";
    public const string MoneyOut = "out";

    public static string MappingKey(string method) => SettingKeys.AutoPostAccount(method);

    public static bool Posts(string paymentMethod) => PaymentMethods.IsBanked(paymentMethod);

    /// <summary>The persisted switch (Dart <c>_isAutoPostEnabled</c>): exactly <c>"true"</c> is on.</summary>
    public static bool IsEnabled(DbSession session)
    {
        string? value = session
            .QuerySingleOrDefault("SELECT value FROM settings WHERE key = @key LIMIT 1", new { key = EnabledKey })
            ?.Text("value");
        // Surrounding whitespace is ignored, but the comparison is case-sensitive, so "True" or
        // "1" leaves posting off.
        return value?.Trim() == "true";
    }

    /// <summary>
    /// The preselection for an auto-posting method (Dart <c>_defaultAccountFor</c>): the
    /// recorded account, verified still Active; null for every other method and for a dangling id.
    /// </summary>
    public static long? DefaultAccountFor(DbSession session, string paymentMethod)
    {
        // The method is normalised first, so the mapping key is built from the canonical name, not
        // whatever spelling the caller passed.
        string canonical = PaymentMethods.Normalise(paymentMethod);
        if (!Posts(canonical))
        {
            return null;
        }

        string? persisted = session
                .QuerySingleOrDefault("SELECT value FROM settings WHERE key = @key LIMIT 1",
                    new { key = MappingKey(canonical) })
                ?.Text("value")?.Trim()
            ?? string.Empty;
        // An unset mapping is stored as empty text, which parses to null here and so yields no
        // default.
        if (DartIntTryParse(persisted) is not { } accountId)
        {
            return null;
        }

        // A mapped account that was deactivated or deleted is treated as having no default, not as
        // an error.
        return session.QuerySingleOrDefault(
                "SELECT id FROM bank_accounts WHERE id = @id AND is_active = 1 LIMIT 1",
                new { id = accountId })
            is null ? null : accountId;
    }

    /// <summary>
    /// The account a save should post under. An account the operator picked explicitly wins;
    /// absent that, a method with its default set posts to it — verified Active by
    /// <see cref="DefaultAccountFor"/>. No-bank methods yield null throughout.
    /// </summary>
    public static long? ResolveAccount(DbSession session, long? chosenAccountId, string paymentMethod)
        => chosenAccountId ?? DefaultAccountFor(session, paymentMethod);

    /// <summary>
    /// Whether a save must pick an account. A cheque never asks while the cheque module is on;
    /// the auto-post switch decides for every other banked method.
    /// </summary>
    public static bool AsksForAccount(string paymentMethod, bool autoPostEnabled, bool chequeModule)
    {
        string canonical = PaymentMethods.Normalise(paymentMethod);
        // A cheque under the cheque module waits in the pending register instead of posting at
        // save, so no account is asked for.
        if (canonical == "Cheque" && chequeModule)
        {
            return false;
        }

        return Posts(canonical) && autoPostEnabled;
    }

    /// <summary>Every banked method's mapped account id (null where unmapped) — Dart <c>getAutoPostMappings</c>.</summary>
    public static IReadOnlyDictionary<string, long?> Mappings(DbSession session)
    {
        var mappings = new Dictionary<string, long?>(StringComparer.Ordinal);
        foreach (string method in PaymentMethods.All.Where(Posts))
        {
            string? persisted = SettingsRepository.Get(session, MappingKey(method));
            // Absent and unparseable settings both map to null, so every banked method appears as
            // a key.
            mappings[method] = DartIntTryParse((persisted ?? string.Empty).Trim());
        }

        return mappings;
    }

    /// <summary>
    /// Persists a method's default account; no account stores an empty value. Caller owns the
    /// transaction.
    /// </summary>
    public static void SetDefaultAccount(DbSession session, string paymentMethod, long? accountId) =>
        SettingsRepository.Set(session, MappingKey(paymentMethod), accountId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);

    // ---- the core writes (single postings + balance recomputation) ----

    /// <summary>
    /// One entry into the given account, and the account's balance recomputed (Dart
    /// <c>_recordAccountTxn</c> + <c>_refreshAccountBalance</c>). Returns null without posting when
    /// there is no account, the method is not banked, or the amount is not positive. Caller owns
    /// the transaction.
    /// </summary>
    public static BankPosting? Post(DbSession session, long? accountId, string paymentMethod,
        decimal amount, string direction, DateTime date, string sourceType,
        long? sourceId = null, string? reference = null, string? notes = null, long? userId = null)
    {
        // The three guards return null without writing, so callers can pass any method or amount
        // and simply check the result.
        if (accountId is not { } account)
        {
            return null;
        }

        if (!Posts(paymentMethod))
        {
            return null;
        }

        // Zero and negative amounts never post; a refund is expected to use the "out" direction
        // with a positive amount.
        if (amount <= 0m)
        {
            return null;
        }

        long entryId = InsertEntry(session, account, direction, amount,
            LegacyDates.ToIso(date), PaymentMethods.Normalise(paymentMethod), reference, notes,
            sourceType, sourceId, userId);
        // Insertion writes a placeholder balance_after of 0; the rebuild fills in the real running
        // figure for this and every later entry.
        Rebuild(session, account);
        return Snapshot(session, entryId);
    }

    /// <summary>
    /// <see cref="Post"/>, but only when an account is given and the auto-post switch is on.
    /// </summary>
    public static BankPosting? PostIfEnabled(DbSession session, long? accountId,
        string paymentMethod, decimal amount, string direction, DateTime date, string sourceType,
        long? sourceId = null, string? reference = null, string? notes = null, long? userId = null)
    {
        // This is the only place the persisted switch is consulted before posting; Post itself
        // ignores it.
        if (accountId is not { } account || !IsEnabled(session))
        {
            return null;
        }

        return Post(session, account, paymentMethod, amount, direction, date, sourceType, sourceId,
            reference, notes, userId);
    }

    /// <summary>
    /// Recomputes one account's balance from its entries, in date order (Dart
    /// <c>_refreshAccountBalance</c>): every <c>bank_transactions.balance_after</c> recalculated
    /// running-wise from the opening balance, <c>bank_accounts.balance</c> set to the total.
    /// </summary>
    public static void Rebuild(DbSession session, long accountId)
    {
        var account = session.QuerySingleOrDefault(
            "SELECT opening_balance FROM bank_accounts WHERE id = @accountId", new { accountId });
        // A missing account leaves its entries untouched.
        if (account is null)
        {
            return;
        }

        decimal balance = account.Dec("opening_balance");
        // The order by date then id makes the running balances deterministic when entries share a
        // date; a back-dated entry shifts the balance of every later row.
        foreach (DbRow entry in session.Query(
                     "SELECT id, direction, amount FROM bank_transactions "
                     + "WHERE account_id = @accountId ORDER BY txn_date ASC, id ASC",
                     new { accountId }))
        {
            decimal amount = entry.Dec("amount");
            // Any direction other than exactly "in" is subtracted; with an opening balance of
            // 1000, an "in" of 500 and an "out" of 200 give 1500 and then 1300.
            balance += entry.Text("direction") == MoneyIn ? amount : -amount;
            session.Execute("UPDATE bank_transactions SET balance_after = @balance WHERE id = @id",
                new { balance = balance.ToReal(), id = entry.Long("id") });
        }

        session.Execute(
            "UPDATE bank_accounts SET balance = @balance, updated_at = @now WHERE id = @accountId",
            new { balance = balance.ToReal(), now = Now(session), accountId });
    }

    /// <summary>
    /// Removes one entry and recomputes its account. Returns its restore image — null
    /// when the entry is already gone. Caller owns the transaction.
    /// </summary>
    public static BankEntrySnapshot? RemoveEntry(DbSession session, long entryId)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT * FROM bank_transactions WHERE id = @entryId", new { entryId });
        if (row is null)
        {
            return null;
        }

        var entry = BankTransaction.FromRow(row);
        // The image is taken before the delete so the row can be restored with its original
        // values.
        var image = BankEntrySnapshot.Of(session, entry);
        session.Execute("DELETE FROM bank_transactions WHERE id = @entryId", new { entryId });
        // The rebuild uses the image's account because the row is already gone.
        Rebuild(session, image.AccountId);
        return image;
    }

    /// <summary>
    /// Removes every entry a source owns. Returns the restore images. Caller owns the transaction.
    /// </summary>
    public static IReadOnlyList<BankEntrySnapshot> RemoveEntriesFor(DbSession session,
        string sourceType, long sourceId)
        => EntriesFor(session, sourceType, sourceId)
            .Select(entry => RemoveEntry(session, entry.Id))
            .OfType<BankEntrySnapshot>()
            .ToList();

    /// <summary>The source's own entries, in id order.</summary>
    public static IReadOnlyList<BankTransaction> EntriesFor(DbSession session,
        string sourceType, long sourceId) =>
        session.Query(
                "SELECT * FROM bank_transactions WHERE source_type = @sourceType "
                + "AND source_id = @sourceId ORDER BY id", new { sourceType, sourceId })
            .Select(BankTransaction.FromRow)
            .ToList();

    /// <summary>
    /// Entries whose sale is soft-deleted, with their account's details, newest first.
    /// </summary>
    public static IReadOnlyList<OrphanedEntry> OrphanedEntries(DbSession session) =>
        session.Query(
                @"SELECT t.id, t.account_id, t.amount, t.direction, t.txn_date,
       t.reference, t.source_type, t.source_id,
       a.bank_name, a.account_title, a.account_type
FROM bank_transactions t
JOIN bank_accounts a ON a.id = t.account_id
WHERE t.source_type = 'sale'
  AND t.source_id IN (SELECT id FROM sales WHERE status = 'Deleted')
ORDER BY t.txn_date DESC, t.id", null)
            .Select(r => new OrphanedEntry(
                r.Long("id", 0), r.Long("account_id", 0), r.Dec("amount"),
                r.TextOrEmpty("direction"), r.TextOrEmpty("txn_date"), r.Text("reference"),
                r.TextOrEmpty("source_type"), r.NullableLong("source_id"),
                r.TextOrEmpty("bank_name"), r.TextOrEmpty("account_title"),
                r.Text("account_type")))
            .ToList();

    internal static long InsertEntry(DbSession session, long accountId, string direction,
        decimal amount, string txnDate, string category, string? reference, string? notes,
        string? sourceType, long? sourceId, long? createdBy)
    {
        long id = session.Insert(
            @"INSERT INTO bank_transactions
  (account_id, direction, amount, balance_after, txn_date, category, reference, notes, source_type, source_id, created_by, created_at)
VALUES
  (@accountId, @direction, @amount, 0, @txnDate, @category, @reference, @notes, @sourceType, @sourceId, @createdBy, @now)",
            new
            {
                accountId, direction, amount = amount.ToReal(), txnDate, category, reference, notes,
                sourceType, sourceId, createdBy, now = Now(session),
            });
        // The identity is registered as soon as the row exists, inside the same transaction as the
        // insert.
        RowIdentity.For(session, "bank_transactions", id);
        return id;
    }

    internal static BankPosting Snapshot(DbSession session, long entryId)
    {
        var entry = session.QuerySingleOrDefault(
            "SELECT * FROM bank_transactions WHERE id = @entryId", new { entryId });
        var parsed = BankTransaction.FromRow(entry);
        // The account balance is read after the rebuild, so the snapshot reports the post-entry
        // total.
        decimal balance = session.QuerySingleOrDefault(
                "SELECT balance FROM bank_accounts WHERE id = @id", new { id = parsed.AccountId })!
            .Dec("balance");
        return new BankPosting(BankEntrySnapshot.Of(session, parsed), balance);
    }

    /// <summary>SQLite <c>datetime('now','localtime')</c> — the bank module dates the local clock.</summary>
    private static string Now(DbSession session) => LegacyDates.ToIso(session.Database.Clock.LocalNow);

    /// Dart <c>int.tryParse</c> half the setting: optional sign, then decimal digits or a
    /// <c>0x…</c> hexadecimal form — anything else (and the empty default) is null.
    internal static long? DartIntTryParse(string text)
    {
        long sign = 1;
        string body = text;
        // Only one leading sign is taken; "--5" leaves "-5" as the body, which fails the digit
        // test.
        if (body.Length > 0 && body[0] is '+' or '-')
        {
            sign = body[0] == '-' ? -1 : 1;
            body = body[1..];
        }

        // A lone sign and the empty default both return null.
        if (body.Length == 0)
        {
            return null;
        }

        // The hex form needs at least one digit after the prefix; "0x" alone falls through to the
        // decimal test and fails it.
        if (body.Length > 2 && body[0] == '0' && body[1] is 'X' or 'x')
        {
            return long.TryParse(body[2..], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out long hex) ? sign * hex : null;
        }

        // The digit test is needed because NumberStyles.None would still reject only some
        // characters; it also refuses whitespace, and an overflow past the long range returns
        // null.
        return body.All(char.IsAsciiDigit)
            && long.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out long value)
            ? sign * value
            : null;
    }
}

using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Banking;

/// <summary>Record the farm's cheques and wallets in one place.</summary>
/// <remarks>
/// A transfer is still two transactions, because that is the account's running statement and
/// both sides are real money moving; what links them is recorded as one <c>transfer</c>
/// movement over both accounts, so the pair reads as one event.
/// </remarks>
public sealed class BankService
{
    /// <remarks>
    /// The messages shown when a removal or a closing is refused. Exposed so the message can
    /// be checked rather than only replayed by a dialog.
    /// </remarks>
    public const string NoPermissionToRemoveEntry = "You do not have permission to remove an entry.";
    public const string NoPermissionToCloseAccount = "You do not have permission to close an account.";
    public const string RemovingEntriesSwitchedOff = "Removing statement entries is switched off in Settings.";
    public const string AccountMissing = "This account no longer exists.";

    /// <summary>
    /// Every read and write in this service goes through this database's Write scope, so each
    /// command's rows and its outbox entry commit or fail together.
    /// </summary>
    private readonly AgroDatabase _database;

    public BankService(AgroDatabase database) => _database = database;

    /// <summary>
    /// Open an account. The account's balance starts from its opening balance.
    /// </summary>
    public BankAccount CreateAccount(UserAccount user, Permissions permissions, BankAccountInput input)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        // Account type comes from the input here because there is no stored account yet; an update
        // uses the stored type instead.
        var (name, title, number, branch, notes) = Clean(input.Type, input);
        return _database.Write(s =>
        {
            var id = BankRepository.InsertAccount(s, new BankAccount(
                0, input.Type, name, title, number, branch, input.OpeningBalance,
                decimal.Zero, notes, true, user.Id, string.Empty, null));
            // Called for its effect of giving the new row its identity before the snapshot in
            // Upserted reads it.
            RowIdentity.For(s, "bank_accounts", id);
            return Upserted(s, id, "created");
        });
    }

    public BankAccount UpdateAccount(UserAccount user, Permissions permissions, long accountId, BankAccountInput input)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        return _database.Write(s =>
        {
            var account = BankRepository.GetAccount(s, accountId)
                          ?? throw new DomainException("bank_account_missing", AccountMissing);
            // Validation uses the stored account type, not the input's, so an update cannot turn a
            // bank account into a wallet or back.
            var (name, title, number, branch, notes) = Clean(account.AccountType, input);
            BankRepository.UpdateAccount(s, account with
            {
                BankName = name, AccountTitle = title, AccountNumber = number,
                Branch = branch, OpeningBalance = input.OpeningBalance, Notes = notes,
            });
            return Upserted(s, accountId, "updated");
        });
    }

    /// <summary>Close an account so it leaves the pickers. Its transactions stay, on purpose.</summary>
    public BankAccount DeactivateAccount(UserAccount user, Permissions permissions, long accountId)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        // Closing needs the RestoreBackup permission on top of ManageBankAccounts, so holding
        // ManageBankAccounts alone is not enough.
        if (!permissions.Can(user, AppAction.RestoreBackup))
        {
            throw new DomainException("permission_denied", NoPermissionToCloseAccount);
        }

        return _database.Write(s =>
        {
            if (BankRepository.GetAccount(s, accountId) is null)
            {
                throw new DomainException("bank_account_missing", AccountMissing);
            }

            BankRepository.DeactivateAccount(s, accountId);
            return Upserted(s, accountId, "deactivated");
        });
    }

    /// <summary>
    /// Whether this person may close an account. Exposed so the screen can hide the button
    /// rather than only refuse it.
    /// </summary>
    public static bool CanCloseAccount(UserAccount user, Permissions permissions)
    {
        // Must stay in step with the check in DeactivateAccount, or the button shows for people
        // the service will refuse.
        return permissions.Can(user, AppAction.RestoreBackup);
    }

    /// <summary>
    /// A deposit or a withdrawal.
    /// </summary>
    public BankTransaction AddEntry(UserAccount user, Permissions permissions, BankEntryInput input)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        ValidateEntry(input.Direction, input.Amount, input.TxnDate, input.Category);

        return _database.Write(s =>
        {
            if (BankRepository.GetAccount(s, input.AccountId) is null)
            {
                throw new DomainException("bank_account_missing", AccountMissing);
            }

            var id = BankRepository.AddTransaction(s, input.AccountId, input.Direction,
                input.Amount, input.TxnDate, input.Category, Trim(input.Reference), Trim(input.Notes), user.Id);
            // Any direction other than "in" is labelled money_out, which is only sound because
            // ValidateEntry has already limited it to "in" or "out".
            return Recorded(s, input.Direction == "in" ? "money_in" : "money_out", [id])[0];
        });
    }

    /// <summary>Money moving between two of the farm's own accounts — one step, on one screen.</summary>
    public IReadOnlyList<BankTransaction> Transfer(UserAccount user, Permissions permissions, BankTransferInput input)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        if (input.FromAccountId == input.ToAccountId)
        {
            throw new DomainException("bank_transfer_same_account", "Choose two different accounts.", "to_account_id");
        }
        // Both directions are validated so the one category must appear in both the deposit and
        // the withdrawal lists; for example "Cash Deposit" is refused here while "Cheque" passes.
        ValidateEntry("out", input.Amount, input.TxnDate, input.Category);
        ValidateEntry("in", input.Amount, input.TxnDate, input.Category);

        return _database.Write(s =>
        {
            // Both accounts are checked before either side is written, so a missing account never
            // leaves half a transfer behind.
            if (BankRepository.GetAccount(s, input.FromAccountId) is null ||
                BankRepository.GetAccount(s, input.ToAccountId) is null)
            {
                throw new DomainException("bank_account_missing", AccountMissing);
            }

            // The out side is written first, so the returned list is always ordered from-account
            // then to-account.
            var from = BankRepository.AddTransaction(s, input.FromAccountId, "out", input.Amount,
                input.TxnDate, input.Category, Trim(input.Reference), Trim(input.Notes), user.Id);
            var to = BankRepository.AddTransaction(s, input.ToAccountId, "in", input.Amount,
                input.TxnDate, input.Category, Trim(input.Reference), Trim(input.Notes), user.Id);
            return Recorded(s, "transfer", [from, to]);
        });
    }

    /// <summary>
    /// Remove an entry and take its amount back out of the balance.
    /// </summary>
    /// <remarks>
    /// Returns false when the entry was already gone, so a second identical command is a
    /// replay instead of a second reversal.
    /// </remarks>
    public bool DeleteEntry(UserAccount user, Permissions permissions, long entryId)
    {
        Require(user, permissions, AppAction.ManageBankAccounts);
        return _database.Write(s =>
        {
            // The owner's switch is read inside the write, so it reflects the stored settings at
            // the moment of removal rather than whatever the screen saw.
            if (!new ShopSettings(SettingsRepository.GetAll(s)).DeleteBankEntryEnabled)
            {
                throw new DomainException("bank_entry_delete_disabled", RemovingEntriesSwitchedOff);
            }
            if (!CanRemoveEntries(user, permissions))
            {
                throw new DomainException("permission_denied", NoPermissionToRemoveEntry);
            }

            var gone = AccountPosting.RemoveEntry(s, entryId);
            // A null result means the entry was already gone; returning false without touching the
            // outbox keeps a replay from announcing a second deletion.
            if (gone is null)
            {
                return false;
            }
            // Read after RemoveEntry, so the balance sent to the owner already has the removed
            // amount taken back out.
            var balance = s.QuerySingleOrDefault(
                    "SELECT balance FROM bank_accounts WHERE id = @id", new { id = gone.AccountId })
                .Dec("balance");
            Outbox.Append(s, "bank_transaction.deleted", "bank_transaction", gone.Uuid,
                new BankTransactionDeleted(gone, new BankAccountBalance(gone.AccountUuid, gone.AccountId, balance)));
            return true;
        });
    }

    /// <summary>
    /// Whether to draw the remove button at all: the owner's switch *and* this person's
    /// permission. The service re-checks, so a command still cannot be forced through.
    /// </summary>
    public static bool CanSeeDeleteEntryButton(UserAccount user, Permissions permissions, ShopSettings settings)
    {
        return settings.DeleteBankEntryEnabled && CanRemoveEntries(user, permissions);
    }

    /// <summary>
    /// Today this is the same permission Require checks on entry, so the later check in DeleteEntry
    /// only refuses if that permission changes here.
    /// </summary>
    private static bool CanRemoveEntries(UserAccount user, Permissions permissions)
    {
        return permissions.Can(user, AppAction.ManageBankAccounts);
    }

    /// <summary>
    /// The moment an entry is recorded at, for the day the user picked.
    /// </summary>
    public static DateTime EntryDate(DateOnly picked, DateTime now) =>
        picked == DateOnly.FromDateTime(now) ? now : picked.ToDateTime(new TimeOnly(12, 0));

    private void ValidateEntry(string direction, decimal amount, DateTime date, string? category)
    {
        if (direction != "in" && direction != "out")
        {
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Direction must be 'in' or 'out'.");
        }
        if (amount <= 0)
        {
            throw new DomainException("bank_entry_amount", "Enter the amount", "amount");
        }

        // The range is measured against the database clock's local date, not the machine's, so
        // tests and the till agree on "today".
        var today = _database.Clock.LocalNow.Date;
        // The lower bound is 1 January of the year ten years back, not ten years to the day; in
        // 2030 it would be 1 January 2020.
        if (date.Date > today || date < new DateTime(today.Year - 10, 1, 1))
        {
            throw new DomainException("bank_entry_date", "Choose a date between ten years ago and today.", "txn_date");
        }
        // A null category is allowed; only a given one must come from the list for its direction.
        if (category is not null &&
            !BankEntryCategories.For(direction).Contains(category))
        {
            throw new DomainException("bank_entry_category", "Choose one of the listed reasons.", "category");
        }
    }

    private static (string Name, string Title, string Number, string Branch, string Notes) Clean(
        AccountType type, BankAccountInput input)
    {
        var name = input.BankName.Trim();
        var title = input.AccountTitle.Trim();
        var number = Trim(input.AccountNumber);
        if (type == AccountType.Wallet)
        {
            // Wallet names must exactly match a listed provider after trimming, so a blank name is
            // refused here as well.
            if (!WalletProviders.All.Contains(name))
            {
                throw new DomainException("bank_account_wallet", "Choose which wallet", "bank_name");
            }
        }
        else if (name.Length == 0)
        {
            throw new DomainException("bank_account_bank_name", "Enter the bank name", "bank_name");
        }
        if (title.Length == 0)
        {
            throw new DomainException("bank_account_title", "Enter the account title", "account_title");
        }
        if (type == AccountType.Wallet && number.Length == 0)
        {
            throw new DomainException("bank_account_number", "Enter the wallet mobile number", "account_number");
        }

        // Branch is always stored empty for a wallet, whatever was typed.
        return (name, title, number,
            type == AccountType.Wallet ? string.Empty : Trim(input.Branch), Trim(input.Notes));
    }

    private static string Trim(string? text) { return (text ?? string.Empty).Trim(); }

    /// <summary>
    /// Write the account as one command and read it back. Every account change has the same
    /// shape — the owner gets what the till holds — so the writes above cannot each
    /// forget the outbox.
    /// </summary>
    private static BankAccount Upserted(DbSession s, long accountId, string change)
    {
        var account = BankAccountSnapshot.Read(s, accountId);
        Outbox.Append(s, "bank_account.upserted", "bank_account", account.Uuid,
            new BankAccountUpserted(change, account));
        // The snapshot sent out and the record returned are read separately, but both within the
        // same write.
        return BankRepository.GetAccount(s, accountId)!;
    }

    /// <summary>
    /// Every transaction written in the current transaction, with each account's balance as
    /// it now stands, written as one command.
    /// </summary>
    private static List<BankTransaction> Recorded(DbSession s, string kind, IReadOnlyList<long> ids)
    {
        var entries = ids.Select(id => BankTransaction.FromRow(
            s.QuerySingleOrDefault("SELECT * FROM bank_transactions WHERE id = @id", new { id }))).ToList();
        var entriesSnapshots = entries.Select(e => BankEntrySnapshot.Of(s, e)).ToList();
        // Distinct keeps one balance per account, so a transfer carries two balances and a single
        // entry carries one.
        var balances = entries.Select(e => e.AccountId).Distinct().Select(id =>
            new BankAccountBalance(RowIdentity.For(s, "bank_accounts", id), id,
                s.QuerySingleOrDefault("SELECT balance FROM bank_accounts WHERE id = @id", new { id }).Dec("balance"))).ToList();
        var recordType = kind == "transfer" ? "bank_transfer" : "bank_transaction";
        // A transfer gets a fresh id because neither side's own id names the pair; a single entry
        // reuses its own id.
        var recordUuid = kind == "transfer" ? Ids.New(s.Database.Clock.Now) : entriesSnapshots[0].Uuid;
        Outbox.Append(s, "bank_transaction.recorded", recordType, recordUuid,
            new BankTransactionRecorded(kind, entriesSnapshots, balances));
        return entries;
    }

    private static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        if (!permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}

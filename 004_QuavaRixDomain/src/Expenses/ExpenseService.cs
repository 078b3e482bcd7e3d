/*
 * Validates and writes manual and opening-balance expenses, and edits and deletes them. Permission
 * checks run before any session opens. Each change then runs its date check, repository write,
 * bank posting or reversal and event append inside one _database.Write delegate, and re-reads the
 * stored row to return it. Edits and deletions snapshot the row first, so the event carries its
 * prior values and uuid.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.Expenses;

/// <summary>
/// Service for manual and opening-balance expenses. Every database change runs inside one _database.Write
/// session, so validation, posting and the event log commit or fail together.
/// </summary>
public sealed class ExpenseService
{
    private readonly AgroDatabase _database;

    public ExpenseService(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Inclusive lower bound for a manual expense date; the upper bound is the session clock's
    /// current day, checked inside the write.
    /// </summary>
    public static readonly DateOnly FirstPickableDate = new DateOnly(2020, 1, 1);

    public const string OpeningBalanceDefaultDescription = "Expenses before QuavaRix";

    public const string Required = "Required";

    public const string AmountMustBePositive = "Amount must be greater than 0";

    public const string EnterTheTotalAmount = "Enter the total amount";

    public const string DateOutOfRange = "Choose a date the picker allows.";

    public const string CategoryNotOffered = "Choose a category from the list.";

    public const string MethodNotOffered = "Choose a payment method from the list.";

    public const string CategoryRequired = "Enter what the money was for.";

    public const string ExpenseMissing = "This expense no longer exists.";

    public const AppAction DeletePermission = AppAction.CloseDay;

    public const string DeleteRefused = "Only someone who may close the day (a Store Manager or Admin) can delete an expense, because it changes the day's cash.";

    /// <summary>
    /// The entry point picks both the permission and the validation path. Payments-screen entries
    /// accept any non-blank trimmed category and leave created_by null. Other entries need a listed
    /// category and a non-empty description, and record the user as creator. Checks run in order,
    /// so a payments-screen entry with amount 0 and a blank category fails with amount_invalid.
    /// </summary>
    public Expense Record(UserAccount user, Permissions permissions, ExpenseInput input, ExpenseEntryPoint via = ExpenseEntryPoint.ExpensesScreen)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Payments-screen entries need RecordExpense, other entries need ManageExpenses.
        Require(user, permissions, via == ExpenseEntryPoint.PaymentsScreen ? AppAction.RecordExpense : AppAction.ManageExpenses);
        string category;
        string description;
        long? createdBy;
        if (via == ExpenseEntryPoint.PaymentsScreen)
        {
            category = DartText.Trim(input.Category);
            if (input.Amount <= 0m)
            {
                throw new DomainException("amount_invalid", "Amount must be greater than 0", "amount");
            }

            if (category.Length == 0)
            {
                throw new DomainException("category_required", "Enter what the money was for.", "category");
            }

            string trimmedDescription = DartText.Trim(input.Description);
            // A blank description falls back to the category, so category "  Fuel " with no
            // description stores "Fuel" for both.
            description = ((trimmedDescription.Length != 0) ? trimmedDescription : category);
            createdBy = null;
        }
        else
        {
            category = input.Category;
            if (!ExpenseCategories.Manual.Contains(category))
            {
                throw new DomainException("category_not_offered", "Choose a category from the list.", "category");
            }

            if (string.IsNullOrEmpty(input.Description))
            {
                throw new DomainException("description_required", "Required", "description");
            }

            if (input.Amount <= 0m)
            {
                throw new DomainException("amount_invalid", "Amount must be greater than 0", "amount");
            }

            description = DartText.Trim(input.Description);
            createdBy = user.Id;
        }

        // Checked after both branches, so category and amount errors surface before an unknown
        // payment mode.
        if (!PaymentMethods.All.Contains(input.PaymentMode))
        {
            throw new DomainException("method_not_offered", "Choose a payment method from the list.", "paymentMode");
        }

        return _database.Write(delegate(DbSession s)
        {
            // Checked inside the session so today comes from the database clock; time of day is
            // dropped, so any time today passes.
            DateOnly expenseDay = DateOnly.FromDateTime(input.ExpenseDate);
            DateOnly today = DateOnly.FromDateTime(s.Database.Clock.LocalNow);
            if (expenseDay < FirstPickableDate || expenseDay > today)
            {
                throw new DomainException("date_out_of_range", "Choose a date the picker allows.", "expenseDate");
            }

            // The account is resolved before the row exists; ExpenseRepository.Record posts the
            // withdrawal against it, dated with the expense date.
            long? accountId = AccountPosting.ResolveAccount(s, input.AccountId, input.PaymentMode);
            ExpenseWritten written = ExpenseRepository.Record(s, new Expense(0L, category, description, input.Amount, input.PaymentMode, LegacyDates.ToIso(input.ExpenseDate), null, createdBy, string.Empty), input.ExpenseDate, accountId, user.Id);
            ExpenseEvents.AppendRecorded(s, written, "manual", (via == ExpenseEntryPoint.PaymentsScreen) ? "payments_screen" : "expenses_screen");
            return ExpenseRepository.Get(s, written.ExpenseId);
        });
    }

    /// <summary>
    /// Books all earlier spending as one expense in category Opening Balance, with payment mode
    /// Other and no explicit account.
    /// </summary>
    public Expense RecordOpeningBalance(UserAccount user, Permissions permissions, OpeningBalanceExpenseInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Require(user, permissions, AppAction.ManageExpenses);
        if (input.Amount <= 0m)
        {
            throw new DomainException("amount_invalid", "Enter the total amount", "amount");
        }

        return _database.Write(delegate(DbSession s)
        {
            DateOnly today = DateOnly.FromDateTime(s.Database.Clock.LocalNow);
            // In year Y the earliest allowed UpTo is 1 January of Y−10, and the latest is today.
            if (input.UpTo < new DateOnly(today.Year - 10, 1, 1) || input.UpTo > today)
            {
                throw new DomainException("date_out_of_range", "Choose a date the picker allows.", "upTo");
            }

            // At 23:59 on UpTo, so the lump sum covers that whole day; the same value is both
            // expense_date and the posting date.
            DateTime closingTime = input.UpTo.ToDateTime(new TimeOnly(23, 59));
            ExpenseWritten written = ExpenseRepository.Record(s, new Expense(0L, "Opening Balance", DartText.IsBlank(input.Description) ? "Expenses before QuavaRix" : DartText.Trim(input.Description), input.Amount, "Other", LegacyDates.ToIso(closingTime), OpeningBalanceNotes(input.UpTo), user.Id, string.Empty), closingTime);
            ExpenseEvents.AppendRecorded(s, written, "opening_balance", "expenses_screen");
            return ExpenseRepository.Get(s, written.ExpenseId);
        });
    }

    /// <summary>
    /// Each null field in changes keeps the stored value, and ClearNotes wins over any Notes value.
    /// </summary>
    public Expense Update(UserAccount user, Permissions permissions, long expenseId, ExpenseChanges changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        Require(user, permissions, AppAction.ManageExpenses);
        return _database.Write(delegate(DbSession s)
        {
            Expense expense = ExpenseRepository.Get(s, expenseId) ?? throw new DomainException("expense_missing", "This expense no longer exists.");
            Dictionary<string, object?> before = ExpenseEvents.Snapshot(s, expenseId);
            // With no new date, the stored date is converted back through ModelDate so the re-post
            // keeps the same day.
            DateTime expenseDate = changes.ExpenseDate ?? expense.ModelDate(s.Database.Clock);
            Expense updated = expense with
            {
                Category = (changes.Category ?? expense.Category),
                Description = (changes.Description ?? expense.Description),
                Amount = (changes.Amount ?? expense.Amount),
                PaymentMode = (changes.PaymentMode ?? expense.PaymentMode),
                ExpenseDate = LegacyDates.ToIso(expenseDate),
                Notes = (changes.ClearNotes ? null : (changes.Notes ?? expense.Notes))
            };
            // The row is written first so Repost books the fresh entry from the updated amount,
            // mode, category and description.
            ExpenseRepository.Update(s, updated);
            // Repost books a new entry only when an old one was removed, on that entry's account;
            // an expense that never moved money stays unposted after an edit.
            var (bankAfter, bankPosting) = ExpenseRepository.Repost(s, updated, expenseDate, user.Id);
            ExpenseEvents.AppendUpdated(s, (string)before["uuid"], before, expenseId, bankAfter, bankPosting);
            return ExpenseRepository.Get(s, expenseId);
        });
    }

    /// <summary>
    /// Needs both ManageExpenses and CloseDay before any session opens; a missing expense returns
    /// false instead of throwing.
    /// </summary>
    public bool Delete(UserAccount user, Permissions permissions, long expenseId)
    {
        Require(user, permissions, AppAction.ManageExpenses);
        Require(user, permissions, AppAction.CloseDay);
        return _database.Write(delegate(DbSession s)
        {
            if (ExpenseRepository.Get(s, expenseId) == null)
            {
                return false;
            }

            // Taken before any change so the event keeps the deleted row's values and uuid.
            Dictionary<string, object?> snapshot = ExpenseEvents.Snapshot(s, expenseId);
            // Reversed here so the removed bank entries go into the event;
            // ExpenseRepository.Delete then runs its own Unpost before deleting the row.
            IReadOnlyList<BankEntrySnapshot> bankReversed = ExpenseRepository.Unpost(s, expenseId);
            ExpenseRepository.Delete(s, expenseId);
            ExpenseEvents.AppendDeleted(s, (string)snapshot["uuid"], snapshot, bankReversed);
            return true;
        });
    }

    /// <summary>
    /// Mirrors Delete's two permission checks without touching the database, and stops at the first
    /// when ManageExpenses is missing.
    /// </summary>
    public static bool CanDelete(UserAccount user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        if (permissions.Can(user, AppAction.ManageExpenses))
        {
            return permissions.Can(user, AppAction.CloseDay);
        }

        return false;
    }

    /// <summary>
    /// Invariant culture with dd/MM/yyyy gives a zero-padded day and month and a four-digit year,
    /// whatever the locale.
    /// </summary>
    public static string OpeningBalanceNotes(DateOnly upTo)
    {
        return "Opening balance covering everything up to " + upTo.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A CloseDay denial gets the delete-specific message, since only Delete requires CloseDay
    /// here; other actions use Permissions.DenialReason.
    /// </summary>
    private static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        if (!permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", (action == AppAction.CloseDay) ? "Only someone who may close the day (a Store Manager or Admin) can delete an expense, because it changes the day's cash." : Permissions.DenialReason(action));
        }
    }
}

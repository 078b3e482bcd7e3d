/*
 * Each write method first checks the caller's permissions with Require, then does its work inside
 * one database.Write call, posting through RecoveryPosting or RecoveryPromiseRepository and
 * appending the matching RecoveryEvents entry in that same session. Collect is the longest path:
 * it validates the input, turns cheques away while the cheque module is on, records the recovery,
 * may write off what is left, and builds a slip whose shape depends on the entry point. Promise
 * dates are checked against the session's idea of today. The read methods hand off to query
 * helpers, and SettleOverdue is the only write that takes no user.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Recovery;

/// <summary>
/// Khata recovery: collection, lending, write-off, promises and score resets.
///
/// Every money path re-proves the caller's authority before it writes; the
/// service, not the button, is what holds the line.
/// </summary>
public sealed class RecoveryService(AgroDatabase database)
{
    public const string DefaultReceivedNote = "Payment received";
    public const string DefaultPaidNote = "Payment made";
    public const string PromiseDateOutOfRange = "Choose a date from today up to a year ahead.";
    public const string EditDateOutOfRange = "Choose a date within a year of today.";

    /// <summary>
    /// Collect writes off the remainder only when it is above this, so a leftover of half a paisa
    /// or less stays on the account.
    /// </summary>
    public const decimal WriteOffFloor = 0.005m;

    public CollectResult Collect(UserAccount user, Permissions permissions, CollectInput input, RecoveryEntryPoint via = RecoveryEntryPoint.RecoveryScreen)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The permission follows the entry point: the customers list needs ManageCustomers, and
        // the Recovery and Payments screens need CollectRecovery.
        Require(user, permissions, via == RecoveryEntryPoint.CustomersList ? AppAction.ManageCustomers : AppAction.CollectRecovery);
        // This is checked before the ManageSettings gate, so a settle request from the wrong
        // screen fails as an argument error whatever the user's rights.
        if (via != RecoveryEntryPoint.RecoveryScreen && input.WriteOffRest)
        {
            throw new ArgumentException("Only the Recovery screen offers 'Settle the account'.", nameof(input));
        }
        if (input.WriteOffRest)
        {
            Require(user, permissions, AppAction.ManageSettings);
        }
        // The amount is checked before any session opens, so a zero or negative amount writes
        // nothing.
        if (input.Amount <= 0)
        {
            throw new DomainException("amount_invalid", "Enter a valid amount", "amount");
        }

        var typed = DartText.Trim(input.Description);
        // Only the Payments screen puts the default note in place of a blank; other entry points
        // keep the empty description, and a write-off then builds its own reason.
        var description = via == RecoveryEntryPoint.PaymentsScreen && typed.Length == 0
            ? DefaultReceivedNote
            : typed;

        return database.Write(session =>
        {
            // This check runs inside the session because the cheque setting is read through it.
            if (input.PaymentMode == "Cheque" && ChequeModuleOn(session))
            {
                throw new DomainException(
                    "cheque_goes_to_register",
                    "A cheque is not a payment yet. File it in the cheque register; the khata moves when it clears.",
                    "paymentMode");
            }

            var customer = CustomerRepository.GetById(session, input.CustomerId);
            // The caller's PreviousDue wins, then the stored balance, then zero; the customer is
            // read before the recovery is posted, so this is the balance before payment.
            var outstandingBefore = input.PreviousDue ?? customer?.Balance ?? 0;

            var resolvedAccount = AccountPosting.ResolveAccount(session, input.AccountId, input.PaymentMode);
            var recovery = RecoveryPosting.Record(session, new RecoveryRequest(
                input.CustomerId,
                input.Amount,
                description,
                user.Id,
                input.PaymentMode,
                resolvedAccount,
                true,
                input.ReceivedOn));
            // When either is missing, no event, write-off or slip follows, and the result carries
            // all nulls.
            if (recovery is null || customer is null)
            {
                return new CollectResult(null, null, null);
            }
            // The event is tagged with the entry point's code from ViaCode.
            RecoveryEvents.AppendRecovery(session, recovery, ViaCode(via));

            var remainder = 0m;
            WriteOffRecorded? writeOff = null;
            if (input.WriteOffRest)
            {
                // Example: 1000 owed and 800 paid leaves 200 to write off; paying 1200 would give
                // -200, which is clamped to 0, so nothing is written off.
                remainder = Math.Max(0, outstandingBefore - input.Amount);
                if (remainder > WriteOffFloor)
                {
                    // With no description the reason names the amount paid with no decimals, for
                    // example "Settled at 800".
                    var reason = description.Length == 0
                        ? "Settled at " + DartText.ToStringAsFixed(input.Amount, 0)
                        : description;
                    writeOff = RecoveryPosting.WriteOff(session, new WriteOffRequest(
                        input.CustomerId,
                        remainder,
                        user.Id,
                        reason));
                    if (writeOff is not null)
                    {
                        RecoveryEvents.AppendWriteOff(session, writeOff);
                    }
                }
            }

            // The Recovery screen slip shows the written-off remainder and the user's name; the
            // customers-list slip shows a zero remainder, leaves the mode out for Cash and has no
            // user; the Payments screen gets no slip.
            var slip = via switch
            {
                RecoveryEntryPoint.RecoveryScreen => new RecoverySlip(
                    customer.Name, PartyDetail(customer), outstandingBefore, input.Amount, remainder,
                    description, input.PaymentMode, user.Name),
                RecoveryEntryPoint.CustomersList => new RecoverySlip(
                    customer.Name, PartyDetail(customer), outstandingBefore, input.Amount, 0,
                    description, input.PaymentMode == "Cash" ? null : input.PaymentMode, null),
                _ => null,
            };
            return new CollectResult(recovery, writeOff, slip);
        });
    }

    public LoanRecorded Lend(UserAccount user, Permissions permissions, LoanInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Require(user, permissions, AppAction.CollectRecovery);
        // Lending pays money out of the shop, so it needs both CollectRecovery and ManageExpenses.
        Require(user, permissions, AppAction.ManageExpenses);
        var note = DartText.Trim(input.Note);
        return database.Write(session =>
        {
            // Unlike Collect, the account id is passed on as given, without
            // AccountPosting.ResolveAccount, and a blank note always becomes DefaultPaidNote.
            var loan = RecoveryPosting.Lend(session, new LoanRequest(
                input.CustomerId,
                input.Amount,
                note.Length == 0 ? DefaultPaidNote : note,
                user.Id,
                input.PaymentMode,
                input.AccountId,
                input.LentOn));
            RecoveryEvents.AppendLoan(session, loan);
            return loan;
        });
    }

    public WriteOffRecorded? WriteOff(
        UserAccount user,
        Permissions permissions,
        long customerId,
        decimal amount,
        string? reason = null,
        DateTime? on = null)
    {
        Require(user, permissions, AppAction.CollectRecovery);
        // Without this gate a till could walk a debt off the books, which is
        // why writes carry two gates here.
        Require(user, permissions, AppAction.ManageSettings);
        return database.Write(session =>
        {
            var result = RecoveryPosting.WriteOff(
                session,
                new WriteOffRequest(customerId, amount, user.Id, reason, on));
            // A null result means nothing was posted, so no event is appended.
            if (result is not null)
            {
                RecoveryEvents.AppendWriteOff(session, result);
            }
            return result;
        });
    }

    public PromiseAdded AddPromise(UserAccount user, Permissions permissions, PromiseInput input, PromiseEntryPoint via = PromiseEntryPoint.RecoveryScreen)
    {
        ArgumentNullException.ThrowIfNull(input);
        // From the point of sale a promise needs PosSale rather than CollectRecovery.
        Require(user, permissions, via == PromiseEntryPoint.Pos ? AppAction.PosSale : AppAction.CollectRecovery);
        return database.Write(session =>
        {
            var today = RecoveryPromiseRepository.Today(session);
            // Today comes from the repository, while the horizon is the session clock's local time
            // plus 365 days; both ends of the range are allowed.
            var horizon = DateOnly.FromDateTime(session.Database.Clock.LocalNow.AddDays(365));
            if (input.DueDate < today || input.DueDate > horizon)
            {
                throw new DomainException("promise_date_out_of_range", PromiseDateOutOfRange, "dueDate");
            }

            var added = RecoveryPromiseRepository.Add(session, input.CustomerId, input.DueDate, input.Amount, input.Note, user.Id);
            RecoveryEvents.AppendPromiseAdded(session, added, via == PromiseEntryPoint.Pos ? "pos" : "recovery_screen");
            return added;
        });
    }

    /// <summary>
    /// Moves a promise to a new date within a year either side of today.
    /// </summary>
    public bool EditPromiseDate(UserAccount user, Permissions permissions, long promiseId, DateOnly newDate, string? note)
    {
        Require(user, permissions, AppAction.CollectRecovery);
        return database.Write(session =>
        {
            var today = RecoveryPromiseRepository.Today(session);
            // Unlike AddPromise, this allows dates up to 365 days in the past as well as ahead.
            if (newDate < today.AddDays(-365) || newDate > today.AddDays(365))
            {
                throw new DomainException("promise_date_out_of_range", EditDateOutOfRange, "newDate");
            }
            var changed = RecoveryPromiseRepository.EditDate(session, promiseId, newDate, note);
            // Zero rows changed, because no promise has that id or the repository made no change,
            // returns false with no event.
            if (changed == 0)
            {
                return false;
            }
            RecoveryEvents.AppendPromiseDateEdited(session, promiseId);
            return true;
        });
    }

    /// <summary>
    /// Settles every overdue promise and records the sweep when any changed.
    /// </summary>
    public IReadOnlyList<long> SettleOverdue()
    {
        return database.Write(session =>
        {
            // No user or permission is checked here; the event is appended only when at least one
            // promise was settled.
            var ids = RecoveryPromiseRepository.SettleOverdue(session);
            if (ids.Count > 0)
            {
                RecoveryEvents.AppendSweep(session, ids);
            }
            return ids;
        });
    }

    /// <summary>
    /// Starts the number fresh. Gated on manage_settings, same as write-off,
    /// and enforced by this service rather than by the screen in front of it.
    /// </summary>
    public void ResetCreditScore(UserAccount user, Permissions permissions, long customerId, string? reason = null)
    {
        // A reset needs both gates, the same pair as WriteOff.
        Require(user, permissions, AppAction.CollectRecovery);
        Require(user, permissions, AppAction.ManageSettings);
        database.Write(session =>
        {
            RecoveryPromiseRepository.ResetScore(session, customerId, user.Id, reason);
            RecoveryEvents.AppendScoreReset(session, customerId);
        });
    }

    /// <summary>
    /// These read methods take no user and check no permissions.
    /// </summary>
    public RecoveryOverview Overview() => RecoveryQueries.Overview(database);
    public ReceivablesTotal PendingReceivables() => Receivables.Pending(database);
    public CustomerRecoveryStats CustomerStats(long customerId) => RecoveryQueries.CustomerStats(database, customerId);
    /// <summary>
    /// A null filter or "All" lists every entry type; any other value is passed on as the
    /// transaction type to match.
    /// </summary>
    public IReadOnlyList<QuavaRix.Domain.Ledger.LedgerEntry> LedgerRows(long customerId, string? filter = null)
        => database.Read(s => LedgerPosting.EntriesOfType(s, "customer", customerId, filter is null or "All" ? null : filter));

    /// <summary>
    /// The khata page's rows with their running balances, read out newest first.
    /// </summary>
    public IReadOnlyList<ChainedEntry> LedgerChain(long customerId, string? filter, DateTime now)
    {
        // All rows are read unfiltered and chained before filtering, so every running balance
        // counts every entry even when only one type is shown.
        var entries = LedgerRows(customerId);
        var chained = LedgerBalance.ChainDescending(entries, now);
        return filter is null or "All"
            ? chained
            : [.. chained.Where(c => c.Entry.TransactionType == filter)];
    }

    /// <summary>
    /// Joins the father name and village that are not blank with " · "; when both are blank the
    /// result is an empty string.
    /// </summary>
    public static string PartyDetail(Customer customer) => string.Join(
        " · ",
        new[] { customer.FatherName, customer.Village }.Where(p => !DartText.IsBlank(p)));

    /// <summary>
    /// The module counts as on only when the setting is exactly "true".
    /// </summary>
    private static bool ChequeModuleOn(DbSession session) =>
        SettingsRepository.Get(session, "cheque_enabled") == "true";

    /// <summary>
    /// Any entry point other than the two named ones maps to "payments_screen".
    /// </summary>
    private static string ViaCode(RecoveryEntryPoint via) => via switch
    {
        RecoveryEntryPoint.RecoveryScreen => "recovery_screen",
        RecoveryEntryPoint.CustomersList => "customers_list",
        _ => "payments_screen",
    };

    private static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        // The denial reason comes from Permissions for the action that was refused.
        if (!permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}

/*
 * Records and cancels party settlements for permitted users, and reads the module's on/off
 * setting. Record checks the permission and the payment mode before opening a database write.
 * Inside the write it checks the date against the database clock, inserts the row and appends a
 * posted event. Cancel follows the same steps and appends a cancelled event, so each change and
 * its event land in one write. SettlementEffect derives display text and over-settlement warnings
 * from the before/after balances through PartySettlementRules.Side.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.Settlements;

/// <summary>
/// The before/after balances of both parties for a settlement amount.
/// Over-settlement is allowed; that side goes negative and the
/// before/after line makes it obvious.
/// </summary>
public sealed record SettlementEffect(
    string CustomerName,
    decimal CustomerBefore, decimal CustomerAfter,
    string SupplierName,
    decimal SupplierBefore, decimal SupplierAfter)
{
    /// <summary>
    /// The -0.01 threshold matches Side, so a warning appears exactly when Side would show credit
    /// or an advance.
    /// </summary>
    public bool CustomerOverpaid => CustomerAfter < -0.01m;
    public bool SupplierAdvance => SupplierAfter < -0.01m;

    public string CustomerBeforeText => PartySettlementRules.Side(CustomerBefore, "owes you", "you owe him");
    public string CustomerAfterText => PartySettlementRules.Side(CustomerAfter, "owes you", "you owe him");
    public string SupplierBeforeText => PartySettlementRules.Side(SupplierBefore, "you owe", "advance with them");
    public string SupplierAfterText => PartySettlementRules.Side(SupplierAfter, "you owe", "advance with them");

    /// <summary>The plain words, shown only when that side has been over-settled.</summary>
    public string? CustomerWarning => CustomerOverpaid
        ? $"That is more than {CustomerName} owed you. {LegacyFormatters.Currency(-CustomerAfter, "Rs.")} will sit as credit you owe him."
        : null;

    /// <summary>
    /// For example, a supplier balance of 1000 with an amount of 1500 gives an after value of -500,
    /// and the warning names 500 as the advance.
    /// </summary>
    public string? SupplierWarning => SupplierAdvance
        ? $"That is more than you owed {SupplierName}. {LegacyFormatters.Currency(-SupplierAfter, "Rs.")} will sit as an advance with them, against future consignments."
        : null;
}

public sealed class PartySettlementService
{
    private readonly AgroDatabase db;
    public const string DateOutOfRange = "Choose a date from the last five years, up to today.";
    public const string ModeUnknown = "Choose how he sent it from the list.";

    public PartySettlementService(AgroDatabase database) { db = database; }

    public SettlementWrite Record(UserAccount user, Permissions permissions, SettlementInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Permission is checked first. The mode check then rejects an unknown mode before any
        // write is opened.
        Require(user, permissions, AppAction.ManagePartySettlements);
        if (!PaymentMethods.All.Contains(input.PaymentMode))
            throw new DomainException("settlement_mode_unknown", ModeUnknown, "paymentMode");
        return db.Write(s =>
        {
            (DateTime min, DateTime max) = PartySettlementRules.DateRange(s.Database.Clock.LocalNow);
            // Only dates are compared. Min is 1 January of the year five years before now, and
            // using max.Date lets any time today pass.
            if (input.SettlementDate.Date < min || input.SettlementDate.Date > max.Date)
                throw new DomainException("settlement_date_out_of_range", DateOutOfRange, "settlementDate");

            // A blank reference or blank notes are stored as null, and non-blank ones are trimmed.
            // The amount and party ids are passed on unchecked.
            SettlementWrite w = PartySettlementRepository.Insert(s, new NewPartySettlement(
                input.CustomerId,
                input.SupplierId,
                input.Amount,
                input.SettlementDate,
                DartText.IsBlank(input.TransactionRef) ? null : DartText.Trim(input.TransactionRef),
                input.PaymentMode,
                DartText.IsBlank(input.Notes) ? null : DartText.Trim(input.Notes)), user.Id);
            PartySettlementEvents.AppendPosted(s, w);
            return w;
        });
    }

    public bool Cancel(UserAccount user, Permissions permissions, long settlementId, string? reason = null)
    {
        Require(user, permissions, AppAction.ManagePartySettlements);
        string trimmed = DartText.Trim(reason);
        return db.Write(s =>
        {
            // When the repository returns null, the method returns false and no cancelled event is
            // appended.
            SettlementWrite? w = PartySettlementRepository.Cancel(s, settlementId, user.Id, trimmed);
            if (w == null) return false;
            // The trimmed reason goes to the repository as it is, but the event receives null in
            // place of an empty reason.
            PartySettlementEvents.AppendCancelled(s, w, trimmed.Length == 0 ? null : trimmed);
            return true;
        });
    }

    /// <summary>The module switch.</summary>
    public bool ScreenEnabled() =>
        db.Read(s => Settings.SettingsRepository.Get(s, "party_settlements_enabled") == "true");

    private static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Only permissions is null-checked here. A denial throws with the reason text that
        // Permissions gives for that action.
        if (!permissions.Can(user, action)) throw new DomainException("permission_denied", Permissions.DenialReason(action), null);
    }
}

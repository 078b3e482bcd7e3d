/*
 * Holds the fixed wording and rules for the shop's on/off module switches, keyed by the same
 * setting names that ShopSettings reads as flags. Question matches a key and its target state
 * against a ModuleSwitchCounts snapshot. It returns a confirmation for switching off bookings,
 * wholesale, two-way trading or party settlements only while related records exist, and for
 * switching on any of the three delete permissions every time. Refusal separately blocks switching
 * cheques off, leaving the decision to ChequeRegisterRules. The static ModuleSwitchText properties
 * feed the All list in display order, and IdleChoices offers the lock-after durations.
 */
using System.Collections.Generic;
using QuavaRix.Domain.Cheques;

namespace QuavaRix.Domain.Settings;

/// <summary>
/// The switchable modules, what each one does, and what to ask before one is changed.
/// </summary>
public static class ModuleSwitchRules
{
    public const string IdleLockTitle = "Lock the counter when nobody is using it";
    public const string IdleLockText = "Anyone can bill under your name at an unattended till, and the record will carry your name too.";
    public const string RefusalTitle = "Settle the cheques first";

    /// <summary>
    /// The confirmation to show before a switch changes. Null when nothing about the change is dangerous.
    /// </summary>
    public static SwitchQuestion Question(string key, bool on, ModuleSwitchCounts counts)
    {
        // Counts must be non-null even for the delete-permission cases that never read them, so a
        // caller cannot skip building counts for those keys.
        ArgumentNullException.ThrowIfNull(counts);
        // Cases are tried top to bottom on the (key, on) pair. When a guard's count is zero, the
        // pair matches nothing and reaches default: for example, ("bookings_enabled", false) with
        // OpenBookings 0 returns null and the switch changes without asking.
        switch (key, on)
        {
            // Unlike the cases below, this one has no singular branch and always writes
            // "booking(s)". The subtitle is null, so only the title and the two paragraphs carry
            // the message.
            case ("bookings_enabled", false) when counts.OpenBookings > 0:
                return new(
                    "Hide bookings?",
                    null,
                    [
                        $"{counts.OpenBookings} booking(s) are still open — money is held against goods the customer has not collected yet.",
                        "Nothing is deleted. The bookings and their advances stay exactly as they are, and come back the moment this is switched on again. But while it is off, nobody can lift against them at the till.",
                    ],
                    Confirm: "Hide anyway",
                    Cancel: "Keep it on");

            // Only switching wholesale off is guarded; switching it on falls to default and never
            // asks.
            case ("wholesale_enabled", false) when counts.Shops > 0:
                // The subtitle picks the singular sentence only at exactly one shop: Shops 3 gives
                // "You have 3 wholesale shops on your books."
                return new(
                    "Turn wholesale off?",
                    counts.Shops == 1 ? "You have 1 wholesale shop on your books." : $"You have {counts.Shops} wholesale shops on your books.",
                    [
                        "Nothing is deleted. Their bills and khatas stay exactly as they are, and come back the moment this is switched on again.",
                        "But while it is off, nobody can bill a shop, take a shop's payment or see Wholesale Bills.",
                    ],
                    Confirm: "Turn off",
                    Cancel: "Keep it on");

            case ("two_way_trading_enabled", false) when counts.LinkedParties > 0:
                // The same one-versus-many choice as wholesale: 1 reads "1 party linked as both a
                // customer and a supplier", and 2 reads "2 parties linked as both customers and
                // suppliers".
                return new(
                    "Turn two-way trading off?",
                    counts.LinkedParties == 1
                        ? "You have 1 party linked as both a customer and a supplier."
                        : $"You have {counts.LinkedParties} parties linked as both customers and suppliers.",
                    [
                        "Their khatas stay exactly as they are — one netted balance, visible on both the customer and supplier screens. Nothing is split, hidden or lost.",
                        "What goes away is the ability to sell to a supplier or buy from a shop customer.",
                    ],
                    Confirm: "Turn off",
                    Cancel: "Cancel");

            case ("party_settlements_enabled", false) when counts.Settlements > 0:
                // A single paragraph in the list, so the dialog has a title, a count-based
                // subtitle and one explanation.
                return new(
                    "Turn party settlements off?",
                    counts.Settlements == 1
                        ? "You have recorded 1 settlement."
                        : $"You have recorded {counts.Settlements} settlements.",
                    ["Every khata stays exactly as it is. Those settlements already moved both balances when you recorded them, and they remain on the ledgers. Only the screen goes away."],
                    Confirm: "Turn off",
                    Cancel: "Cancel");

            // The three delete permissions ask on the way on, with no count guard, so they ask
            // every time. Switching any of them off matches no case and returns null.
            case ("delete_sale_enabled", true):
                return new(
                    "Allow deleting sales?",
                    "A Delete button will appear on Sale History for Admin and Store Manager. Cashiers never get it.",
                    [
                        "Deleting a sale:\n• puts the stock back into the exact batches it came from\n• reverses whatever the customer still owed on that bill\n• records both in the ledger and stock history\n• removes the sale from every report and total",
                        "If you only need the bill again, use Reprint instead — it changes nothing.",
                    ],
                    Confirm: "Allow",
                    Cancel: "Cancel");

            case ("permanent_delete_enabled", true):
                // Unlike the sale-delete dialog, this one has three paragraphs, and the last
                // points to marking a party inactive.
                return new(
                    "Allow deleting a party?",
                    "A Delete button will appear on Customers, Shops and Suppliers for Admin only.",
                    [
                        "Deleting a party removes:\n• every bill and return in their name\n• their whole khata, and the balance on it\n• the party itself, from every list and report",
                        "Stock from those bills goes back onto the shelf so your inventory stays correct. The money does not come back — those sales simply never happened.",
                        "To stop a party appearing in the pickers without losing their record, mark them inactive instead.",
                    ],
                    Confirm: "Allow",
                    Cancel: "Cancel");

            case ("delete_bank_entry_enabled", true):
                return new(
                    "Allow removing bank entries?",
                    "A Remove button will appear on every line of a bank or wallet statement, for staff who manage bank accounts.",
                    [
                        "Removing an entry:\n• changes the account balance\n• does NOT undo the sale, payment or expense behind it\n• leaves nothing to show the line was ever there",
                        "Your statement is meant to agree with the real account. If an entry is wrong, a correcting entry is usually the better answer — it keeps both figures and shows what happened.",
                    ],
                    Confirm: "Allow",
                    Cancel: "Cancel");

            // Also catches unknown keys and any module with no case here, such as parchoon,
            // cheques and auto-posting, in either direction.
            default:
                return null;
        }
    }

    /// <summary>
    /// A change that must be refused outright rather than confirmed: switching cheques off while
    /// cheques are still outstanding. Null when the change may go ahead.
    /// </summary>
    public static string Refusal(string key, bool on, ModuleSwitchCounts counts)
    {
        // Same null rule as Question, even though only the cheque case reads counts.
        ArgumentNullException.ThrowIfNull(counts);
        // Only switching cheques off consults the register, and whatever TurnOffRefusal returns
        // for the outstanding count is passed straight back. Every other key, and switching
        // cheques on, yields null.
        return key == "cheque_enabled" && !on
            ? ChequeRegisterRules.TurnOffRefusal(counts.OutstandingCheques)
            : null;
    }

    /// <summary>
    /// Each entry's first argument is the setting key that Question, Refusal and ShopSettings all
    /// match on; the texts after it are shown as given.
    /// </summary>
    public static ModuleSwitchText Wholesale { get; } = new(
        "wholesale_enabled",
        "I also sell to other shops (wholesale)",
        "Customers can be marked as shops and are billed your wholesale rate, whether they pay cash or take udhaar.",
        "Leave this off if you only sell to farmers. Nothing about wholesale is shown anywhere.");

    /// <summary>
    /// Built with three strings, not four, as are Bookings, Cheques and AutoPost.
    /// </summary>
    public static ModuleSwitchText Parchoon { get; } = new(
        "parchoon_enabled",
        "Parchoon — sell khaad by the Kg",
        "Break a bag open and sell ten kilos to a farmer. The till works out which products can be split from their pack size, and stock reads \"19 bags + 30 Kg\".");

    /// <summary>
    /// Its key is the one that Question guards with OpenBookings when it is switched off.
    /// </summary>
    public static ModuleSwitchText Bookings { get; } = new(
        "bookings_enabled",
        "Bookings — pay now, lift later",
        "A farmer pays for 100 bags at today's rate and collects them over the season. The rate is locked, the advance is held against those goods, and each collection prints a gate pass.");

    /// <summary>
    /// Switching this off asks only when LinkedParties is above zero.
    /// </summary>
    public static ModuleSwitchText TwoWay { get; } = new(
        "two_way_trading_enabled",
        "I buy from the same people I sell to",
        "You can sell to a supplier and buy from a shop customer. A customer and a supplier keep separate khatas.",
        "Leave this off if you only buy from companies and only sell to farmers.");

    public static ModuleSwitchText Settlements { get; } = new(
        "party_settlements_enabled",
        "My customers pay my suppliers directly",
        "A customer who owes you can pay one of your suppliers instead. Both khatas come down and no cash passes through the shop.",
        "Leave this off unless you sometimes tell a customer to send his payment straight to a company you buy from.");

    /// <summary>
    /// Switching this off is governed by Refusal rather than Question, so it is blocked outright
    /// instead of confirmed.
    /// </summary>
    public static ModuleSwitchText Cheques { get; } = new(
        "cheque_enabled",
        "Cheques",
        "Take a cheque at the till or against a khata, and track it until it clears. Nothing moves on the khata while you are holding paper — so a bounced cheque costs you nothing to undo.");

    /// <summary>
    /// No Question or Refusal case names this key, so it changes in both directions without any
    /// prompt.
    /// </summary>
    public static ModuleSwitchText AutoPost { get; } = new(
        "auto_post_to_accounts",
        "Post payments to wallets and accounts",
        "When a sale, recovery or payment comes in by Easypaisa, JazzCash or bank, it is recorded in that account automatically. Cash always stays in the drawer.");

    /// <summary>
    /// Switching on this key, and the two delete keys below, always triggers a confirmation in
    /// Question.
    /// </summary>
    public static ModuleSwitchText DeleteSale { get; } = new(
        "delete_sale_enabled",
        "Allow deleting a sale",
        "Sale History shows a Delete button. Stock and the customer balance are reversed properly, and both are recorded.",
        "Sales cannot be deleted. Use Reprint to print a bill again, or a Sale Return to take goods back.");

    public static ModuleSwitchText PermanentDelete { get; } = new(
        "permanent_delete_enabled",
        "Allow deleting a customer, shop or supplier",
        "A Delete button appears on each party. It asks you to type the name first, and shows how many bills and khata entries will go with it.",
        "Parties cannot be deleted. Mark one inactive to take them out of the pickers while keeping their bills and khata.");

    public static ModuleSwitchText DeleteBankEntry { get; } = new(
        "delete_bank_entry_enabled",
        "Allow removing a bank entry",
        "Bank and wallet statements show a Remove button to staff who manage bank accounts. The balance changes; whatever the entry recorded is left alone.",
        "Bank entries cannot be removed. The statement stays in step with the real account.");

    /// <summary>Every switchable module, in the order they are shown.</summary>
    public static IReadOnlyList<ModuleSwitchText> All { get; } =
    [
        Wholesale, Parchoon, Bookings, TwoWay, Settlements, Cheques,
        AutoPost, DeleteSale, PermanentDelete, DeleteBankEntry,
    ];

    /// <summary>The choices for "Lock after" — 0 is never.</summary>
    public static IReadOnlyList<(int Minutes, string Label)> IdleChoices { get; } =
    [
        (0, "Never"), (5, "5 minutes"), (10, "10 minutes"), (15, "15 minutes"), (30, "30 minutes"),
    ];
}

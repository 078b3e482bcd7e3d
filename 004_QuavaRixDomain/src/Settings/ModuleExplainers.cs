/*
 * Holds one fixed set of help text for each optional module, built once when the class is first
 * used and shared by every caller. ForKey maps a setting key from SettingKeys to its explainer,
 * and each explainer answers five questions: what the module does, how it is used step by step,
 * where it shows up on screen, the surprise to watch for, and what switching it off leaves behind.
 * The class only describes; nothing here reads or changes a setting.
 */
namespace QuavaRix.Domain.Settings;

/// <summary>
/// What each optional module does, keyed by the switch's setting key.
/// </summary>
public static class ModuleExplainers
{
    /// <summary>
    /// Matches by constant string, so the key must equal the SettingKeys value exactly, with no
    /// case folding. Eleven keys have an explainer. Any other key gets null: shop-profile keys,
    /// SeparateDrawers, AdminOnEveryCounter, an AutoPostAccount("Easypaisa") key, an empty string
    /// or a key with different casing. Callers must handle that null. Of these eleven, only
    /// Wholesale, Parchoon, Bookings, TwoWay, DeleteSale and PermanentDelete are also in
    /// SettingKeys.Audited.
    /// </summary>
    public static ModuleExplainer ForKey(string key) => key switch
    {
        SettingKeys.WholesaleEnabled => Wholesale,
        SettingKeys.ParchoonEnabled => Parchoon,
        SettingKeys.BookingsEnabled => Bookings,
        SettingKeys.TwoWayTradingEnabled => TwoWay,
        SettingKeys.PartySettlementsEnabled => Settlement,
        SettingKeys.ChequeEnabled => Cheques,
        SettingKeys.AutoPostToAccounts => AutoPost,
        SettingKeys.DeleteSaleEnabled => DeleteSale,
        SettingKeys.PermanentDeleteEnabled => PermanentDelete,
        SettingKeys.DeleteBankEntryEnabled => DeleteBankEntry,
        SettingKeys.IdleLockMinutes => IdleLock,
        _ => null,
    };

    /// <summary>
    /// Each explainer is a get-only static property with an initializer, so one instance is built
    /// during type initialization and every ForKey call returns that same object. Its OffMeans
    /// promises that records survive switching off, so any change to what turning the module off
    /// does should be matched in this text.
    /// </summary>
    public static ModuleExplainer Wholesale { get; } = new(
        What: "Bill other shops at a trade rate, separately from the farmers you sell to over the counter.",
        How:
        [
            "A shop is added like a customer, but with its own trade rate — usually below the counter rate.",
            "Wholesale Billing makes the bill. It uses the trade rate automatically, so nobody has to remember it.",
            "Cash, credit or part-paid, exactly like a counter sale. What is left goes on that shop's khata.",
            "Shop Khata shows what each shop owes and takes payment against it.",
        ],
        Where: "Three items appear in the sidebar under WHOLESALE — Wholesale Billing, Wholesale Bills and Shop Khata.",
        Gotcha: "Wholesale bills share one number sequence with counter bills, so no two bills in your shop ever carry the same number. You can also sell to a supplier you normally buy from, if two-way trading is on.",
        OffMeans: "The three screens disappear. Every wholesale bill, khata balance and payment stays exactly as it is, and the bills still show in Sale History.");

    /// <summary>
    /// The stock example in How shows part of a bag kept alongside whole bags, for instance "19
    /// bags + 30 Kg". Gotcha ties the fields to products whose unit is Bag or Kg. If the unit rule
    /// on the product form changes, this text has to change with it.
    /// </summary>
    public static ModuleExplainer Parchoon { get; } = new(
        What: "Open a sealed bag and sell khaad loose, by the kilo, without losing track of what is left.",
        How:
        [
            "Set a bag weight and a per-kilo rate on the product — a 50 Kg urea bag, say, at Rs 80 a kilo.",
            "At the till, choose Kg instead of Bag and enter the kilos the farmer wants.",
            "Stock is kept in bags and reads \"19 bags + 30 Kg\", so an open bag is never counted as a whole one.",
        ],
        Where: "A Kg option appears at the till for any product with a pack size, and the parchoon fields appear on the product form.",
        Gotcha: "The fields only appear on products whose unit is Bag or Kg. A product added as \"Nos\" will not show them — change the unit first.",
        OffMeans: "The Kg option disappears from the till. A bag already broken open keeps its loose quantity and nothing is lost; turn it back on and the same stock is there.");

    /// <summary>
    /// Reached through BookingsEnabled. How separates the day the money is taken from the day stock
    /// and profit move. Gotcha says an advance smaller than the booking is allowed with a warning,
    /// and that the remainder lands on the khata.
    /// </summary>
    public static ModuleExplainer Bookings { get; } = new(
        What: "A farmer pays for goods today at today's rate and lifts them across the season.",
        How:
        [
            "Take the booking: name the goods, the quantity and the rate, and take the money. The rate is locked from that moment.",
            "The advance is held against those exact goods, so a later udhaar sale cannot quietly spend it.",
            "The farmer collects in parts. Each collection goes through the till in Booking mode and prints a gate pass carrying quantities only.",
            "Stock leaves and profit lands on the day the goods actually move — not the day the money arrived.",
        ],
        Where: "A Bookings screen appears in the sidebar, and a Booking mode appears at the till.",
        Gotcha: "You may book more than the advance covers. QuavaRix warns you and lets you decide — the shortfall simply lands on the khata as the goods are lifted.",
        OffMeans: "The screen and the till mode disappear. Every booking, held advance and locked rate stays recorded, and turning it back on brings them all back.");

    /// <summary>
    /// Keyed by IdleLockMinutes, a number of minutes rather than an on/off flag. So its What speaks
    /// of "this long", and its OffMeans describes choosing Never instead of switching off. Any
    /// screen that shows OffMeans as "turning off" text reads oddly for this key.
    /// </summary>
    public static ModuleExplainer IdleLock { get; } = new(
        What: "After this long with no typing or clicking, the screen covers itself until someone signs back in.",
        How:
        [
            "The counter is left alone for the time you chose.",
            "A lock screen covers whatever was on it, naming whoever is signed in.",
            "That person types their own password and carries on exactly where they were.",
            "Or anyone signs out from the lock screen, so the next shift can take the counter without finding them.",
        ],
        Where: "Over every screen — the till, reports, a half-filled dialog. Wherever the counter was left.",
        Gotcha: "It is a lock, not a sign-out. The bill on the screen, the customer you chose and the items in the cart are all still there when you unlock.",
        OffMeans: "Choose Never and the screen stays open indefinitely, which is how it behaved before this setting existed.");

    /// <summary>
    /// Where states that both entry points also need wholesale switched on, so this text depends on
    /// the Wholesale module as well as its own key. Gotcha insists a customer and a supplier keep
    /// two separate khatas, and the How steps repeat that.
    /// </summary>
    public static ModuleExplainer TwoWay { get; } = new(
        What: "For a party you both buy from and sell to.",
        How:
        [
            "Sell to a supplier: on Wholesale Billing, \"Bill to\" has a Suppliers tab. The bill goes on that supplier's khata.",
            "Buy from a shop: on the purchase form, choose \"Buying from a shop?\". The purchase goes on that shop's khata, so what the shop owes you and what you owe it meet on one khata.",
            "A customer who is also a supplier keeps two separate khatas, one on each screen. Settle each one on its own.",
        ],
        Where: "The Suppliers tab of \"Bill to\" on Wholesale Billing, and \"Buying from a shop?\" on the purchase form (both need wholesale switched on).",
        Gotcha: "A customer and a supplier are never merged into one khata: what he owes you as a customer and what you owe him as a supplier are settled separately.",
        OffMeans: "Every bill, purchase and khata stays exactly as it is — nothing is split, hidden or lost.");

    /// <summary>
    /// Reached through PartySettlementsEnabled. Gotcha explains why a settlement is kept out of the
    /// day book and the wallets: no money passed through the shop, so counting it would show a
    /// surplus.
    /// </summary>
    public static ModuleExplainer Settlement { get; } = new(
        What: "Your customer pays one of your suppliers directly, and both khatas come down at once.",
        How:
        [
            "A customer owes you, you owe a company. You tell him to pay them instead of you.",
            "He sends the money and forwards the transaction ID. You record it here, with that reference.",
            "His khata comes down and what you owe the company comes down by the same amount. No bill or purchase changes: they stay as they were made.",
        ],
        Where: "A Party Settlement screen appears in the sidebar under FINANCE.",
        Gotcha: "This never reaches the day book and never touches your wallets or bank accounts — no money entered your drawer, and the money that moved was not in your account. Counting it would report a surplus that is not there.",
        OffMeans: "The screen disappears. Every settlement stays on both ledgers and both khatas keep the balances it gave them — they moved when you recorded it.");

    /// <summary>
    /// Reached through ChequeEnabled. The How steps say a held cheque changes no bill or khata
    /// until it is marked cleared, and that a bounce needs no reversal. OffMeans says the switch
    /// cannot go off while any cheque is outstanding.
    /// </summary>
    public static ModuleExplainer Cheques { get; } = new(
        What: "Cheques the shop is holding, and what became of each one.",
        How:
        [
            "Take the cheque wherever the money would have been taken — the till, Recovery, Payments or a shop khata. Its number, bank and date are asked for once.",
            "The bill or the khata stays exactly as it was. You are holding paper, not rupees, so nothing has been paid yet.",
            "When it clears, say how: cashed over the counter, deposited into an account, or already given to a supplier. The khata settles then, on that day.",
            "If it bounces, mark it and write why. Nothing has to be reversed, because nothing had moved — and the reason is there the next time that customer offers one.",
            "A cheque can also be handed straight to a supplier. When it clears, both khatas settle at once and not a rupee passes through the shop.",
        ],
        Where: "A Cheque Register in the sidebar, and a Cheque option on every screen that takes a payment.",
        Gotcha: "A cheque given to a supplier can no longer be cashed or banked by you — you are not holding it. The register offers only cleared or bounced on those.",
        OffMeans: "The register and the cheque option disappear. It cannot be switched off while any cheque is still outstanding, because money is owed on it.");

    /// <summary>
    /// Keyed by AutoPostToAccounts, which differs from the other module keys in having no
    /// "_enabled" suffix. The per-method default account it refers to is stored under
    /// SettingKeys.AutoPostAccount(method). Gotcha explains why cash is excluded: it would be
    /// counted in the drawer and in an account.
    /// </summary>
    public static ModuleExplainer AutoPost { get; } = new(
        What: "Wallet, bank and cheque payments write themselves into the account they actually went through.",
        How:
        [
            "Give each payment method a default account — Easypaisa to your Easypaisa wallet, transfer to your bank.",
            "Take a sale, recovery, purchase, supplier payment or expense by that method. The account is chosen already, and can still be changed at the counter.",
            "The entry lands in that account with the date the money moved, so the account reads like a statement.",
        ],
        Where: "An account box appears beside the payment method on every sale, recovery, purchase, supplier payment and expense.",
        Gotcha: "Cash is never posted to an account, whatever you set. Cash is in the drawer and counted at day close; writing it to an account too would count the same notes twice and report a shortage every evening.",
        OffMeans: "The account box disappears and nothing posts by itself. Every entry already posted stays in its account, and you can still add entries by hand on the Wallets & Banks screen.");

    /// <summary>
    /// Keyed by DeleteSaleEnabled. The text describes cancelling, not erasing: the bill number
    /// stays used. Gotcha warns that a payment already posted to a wallet or bank is not reversed
    /// with the bill.
    /// </summary>
    public static ModuleExplainer DeleteSale { get; } = new(
        What: "Lets a bill be cancelled after it has been completed.",
        How:
        [
            "A Cancel option appears on a completed bill for anyone whose role allows it.",
            "Cancelling puts the stock back, reverses the khata and marks the bill cancelled.",
            "The bill is kept and marked, never erased — the number stays used so no gap appears in the sequence.",
        ],
        Where: "A Cancel option on completed bills in Sale History.",
        Gotcha: "If the payment was posted to a wallet or bank account, that entry is NOT reversed automatically. The money may genuinely have reached the bank, and a cancelled bill does not un-receive it — QuavaRix points the entry out and you decide.",
        OffMeans: "The Cancel option disappears. Bills already cancelled stay cancelled and their stock and khata reversals stand.");

    /// <summary>
    /// Keyed by PermanentDeleteEnabled. OffMeans stresses that switching off does not bring back
    /// anything already deleted. That makes this the one module whose off state cannot undo its
    /// effects.
    /// </summary>
    public static ModuleExplainer PermanentDelete { get; } = new(
        What: "Lets a customer or supplier be removed from the shop entirely, with everything recorded against them.",
        How:
        [
            "A delete button appears on the customer and supplier rows, for an Admin only.",
            "Before anything happens, QuavaRix shows exactly what will go — how many bills, payments and ledger rows.",
            "Confirm, and the party and all of it are removed together in one step.",
        ],
        Where: "A delete button on each row of the Customers and Suppliers screens.",
        Gotcha: "This cannot be undone and is not the same as making a party inactive. It exists for a record typed in twice or entered by mistake — not for a customer who has stopped coming. Your reports for past months will change.",
        OffMeans: "The delete button disappears. Anything already deleted is gone for good — that is why the button is hidden unless you switch it on deliberately.");

    /// <summary>
    /// Keyed by DeleteBankEntryEnabled. OffMeans points to a correcting entry as the alternative,
    /// which keeps both lines on the statement. This is the last explainer, and ForKey's switch arm
    /// for DeleteBankEntryEnabled returns it.
    /// </summary>
    public static ModuleExplainer DeleteBankEntry { get; } = new(
        What: "Lets a single line be taken off a bank or wallet statement.",
        How:
        [
            "A Remove button appears on each statement row, for staff who manage bank accounts.",
            "Removing the line changes the account balance from that point on.",
            "The sale, payment or expense that created the line is not touched and still appears in its own reports.",
        ],
        Where: "Banks & Wallets, on any account's statement.",
        Gotcha: "A statement that no longer matches the bank is hard to reconcile later, because the removed line leaves no trace of itself. Turn this on to fix something, then turn it off.",
        OffMeans: "No Remove button on a statement. Correct a wrong figure with a new entry instead, which keeps both lines visible.");
}

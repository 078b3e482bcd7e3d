using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// The wholesale counter — the till, with a shop chosen instead of a khata row.
///
/// The basket, the typed totals and the tax switch are <see cref="PosTill"/>'s. What is here
/// is what the wholesale screen adds on top: the sale type, the discount-percent toggle,
/// the paid and received-by boxes, and the shop being the thing that is chosen.
///
/// Plain state, no widget types.
/// </summary>
public sealed class WholesaleTill
{
    public const string HighRiskBanner = "This shop is near or over its credit limit.";
    public const string SelectPartyPrompt = "Select shop or supplier *";
    public const string HeaderSubtitle = "Trade rates — F2 barcode  ·  F4 discount  ·  Esc clear";
    public const string EmptyHint = "Search or scan a product to add";

    /// <summary>
    /// The basket lives in this PosTill, so leaving and returning to the screen keeps it while the
    /// screen's own fields reset.
    /// </summary>
    private readonly PosTill _counter = new(CartScope.Wholesale);

    public PosCart Cart => _counter.Cart;

    /// <summary>The selected shop.</summary>
    public WholesaleParty? Party { get; private set; }

    /// <summary>Cash / Credit / Cheque, as the dropdown offers it.</summary>
    public string SaleType { get; private set; } = "Credit";

    /// <summary>The discount box as typed.</summary>
    public string DiscountText { get; private set; } = "0";

    /// <summary>The % / Rs. chip above the box.</summary>
    public bool DiscountIsPercent { get; private set; }

    /// <summary>The paid box as typed. Prefilled for <b>Cash</b>; <c>0</c> on <b>Credit</b>.</summary>
    public string PaidText { get; private set; } = string.Empty;

    /// <summary>
    /// The person a sale that is not paid in full credits. Empty (free-typed) on a fresh screen.
    /// </summary>
    public string ReceivedByText { get; private set; } = string.Empty;

    /// <summary>
    /// Open the screen.
    /// </summary>
    public void Open(string? taxSetting)
    {
        _counter.Open(taxSetting);
        ResetScreen();
    }

    /// <summary>
    /// The wholesale tab leaves and comes back. The screen's own fields reset; the basket
    /// stays with the till.
    /// </summary>
    public void ReturnToScreen(string? taxSetting)
    {
        ResetScreen();
        // The kept basket follows the reset fields: no shop, Credit pricing, no discount, nothing paid.
        Cart.SetCustomer(null, null);
        Cart.ApplyPricingMode(SaleType);
        Cart.SetDiscount(0m);
        Cart.SetPaidAmount(0m);
        // The tax setting is re-applied after ResetScreen so a change made in Settings while away
        // is picked up.
        _counter.ApplyTaxSetting(taxSetting);
    }

    public void ApplyTaxSetting(string? taxSetting) => _counter.ApplyTaxSetting(taxSetting);

    // ------------------------------------------------------------- the shop

    /// <summary>Pick the shop — the party dropdown's <c>onChanged</c>.</summary>
    public void SelectParty(WholesaleParty party)
    {
        ArgumentNullException.ThrowIfNull(party);
        Party = party;
        // The cart is given the shop's contact details so the bill records which party it was sold
        // to.
        Cart.SetCustomer(party.Id, party.Name, party.Phone, party.Address);
    }

    /// <summary>The dropdown cleared — the banner, the balance line and the saved shop go with it.</summary>
    public void ClearParty()
    {
        Party = null;
        Cart.SetCustomer(null, null);
    }

    /// <summary>
    /// The saved shop, as it stands after its khata moved — so the balance line pulls from it.
    /// </summary>
    internal void RefreshParty(WholesaleParty fresh) => Party = fresh;

    public string PartyTitle => Party?.Name ?? SelectPartyPrompt;

    public string? PartyBalanceLine
    {
        get
        {
            WholesaleParty? party = Party;
            // For example, a balance of 0.004 reads "Khata clear", 1200 reads "1,200 due" and -300
            // reads "300 advance", as formatted by LegacyFormatters.
            return party is null ? null : BalanceLabel(party.Balance, "Khata clear");
        }
    }

    public bool ShowsHighRiskBanner => Party is { IsHighRisk: true };

    /// <summary>
    /// The shop's balance in words: a positive balance is due, a negative one an advance,
    /// and anything under half a paisa reads as <paramref name="clear"/>.
    /// </summary>
    public static string BalanceLabel(decimal balance, string clear)
    {
        if (Math.Abs(balance) < 0.005m)
        {
            return clear;
        }

        return balance > 0
            ? $"{LegacyFormatters.Currency(balance)} due"
            : $"{LegacyFormatters.Currency(Math.Abs(balance))} advance";
    }

    // --------------------------------------------------------------- totals

    /// <summary>
    /// Cash / Credit / Cheque — <c>onChanged(value)</c>. Cash prefills paid with the grand
    /// total; Credit sets it to <c>0</c>; anything else clears it, so a stale prefill cannot
    /// survive the switch.
    /// </summary>
    public void SwitchSaleType(string type)
    {
        ArgumentNullException.ThrowIfNull(type);
        SaleType = type;
        // Switching type re-prices the cart and zeroes any discount, so a discount typed under one
        // price list is never carried onto another.
        Cart.ApplyPricingMode(type);
        DiscountText = "0";
        DiscountIsPercent = false;
        Cart.SetDiscount(0m);

        CartState state = Cart.State;
        if (type == "Cash")
        {
            // The paid box shows the total rounded to whole rupees, while the cart keeps the exact
            // grand total.
            PaidText = DartText.ToStringAsFixed(state.GrandTotal, 0);
            Cart.SetPaidAmount(state.GrandTotal);
            // A paid sale needs no received-by — clear it.
            ReceivedByText = string.Empty;
            return;
        }

        if (type == "Credit")
        {
            PaidText = "0";
            Cart.SetPaidAmount(0m);
            return;
        }

        // Any other type (Cheque) clears the box instead of keeping a Cash prefill, so the amount
        // paid now has to be typed.
        PaidText = string.Empty;
        Cart.SetPaidAmount(0m);
    }

    /// <summary>
    /// The received-by box — <c>onChanged</c>.
    /// </summary>
    public void TypeReceivedBy(string? text) => ReceivedByText = text ?? string.Empty;

    public void TypeDiscount(string? text, bool mayGiveDiscount)
    {
        // Without discount rights the typed text is dropped, and the discount already on the cart
        // stays.
        if (!mayGiveDiscount)
        {
            return;
        }

        DiscountText = text ?? string.Empty;
        ApplyDiscount();
    }

    public void SetDiscountMode(bool percent, bool mayGiveDiscount)
    {
        if (!mayGiveDiscount)
        {
            return;
        }

        DiscountIsPercent = percent;
        ApplyDiscount();
    }

    private void ApplyDiscount()
    {
        // A percent discount is worked out from the current subtotal; for example, 5 percent of
        // 2000 gives 100 rupees.
        Cart.SetDiscount(PosTill.DiscountRupees(DiscountText, DiscountIsPercent, Cart.State.Subtotal));
        if (SaleType == "Cash")
        {
            // A cash sale tracks the grand total — a discount moves the floor with it.
            decimal total = Cart.State.GrandTotal;
            PaidText = DartText.ToStringAsFixed(total, 0);
            Cart.SetPaidAmount(total);
        }
    }

    /// <summary>The screen shows the discount box only to users who may give a discount.</summary>
    public static bool ShowsDiscount(bool mayGiveDiscount) => mayGiveDiscount;

    /// <summary>
    /// The rupee figure a percent resolves to, for the preview under the box. Null unless
    /// the discount is a percent and positive.
    /// </summary>
    public string? DiscountPreview =>
        DiscountIsPercent && Cart.State.Discount > 0
            ? $"= {LegacyFormatters.Currency(Cart.State.Discount)}"
            : null;

    public void TypePaid(string? text)
    {
        PaidText = text ?? string.Empty;
        // The box keeps the raw text, and the cart gets the parsed amount.
        Cart.SetPaidAmount(TillNumbers.ParseAmount(text));
    }

    /// <summary>
    /// The paid box shows for every sale type but <b>Credit</b>.
    /// </summary>
    public bool ShowsPaid => SaleType != "Credit";

    public string PaidLabel => SaleType == "Cash" ? "Paid" : "Paid now *";

    /// <summary>The payment row shows only when something was paid.</summary>
    public bool ShowsPaymentMethod => Cart.State.PaidAmount > 0.009m;

    public void PickPaymentMethod(string method) => Cart.SetPaymentMode(method);

    public void PickAccount(long? accountId) => Cart.SetAccountId(accountId);

    /// <summary>Hand the till the mode's mapped default account.</summary>
    public void ReportPaymentFieldAccount(long? mappedDefault) => _counter.ReportPaymentFieldAccount(mappedDefault);

    /// <summary>
    /// The <b>Received by *</b> box shows for every sale but <b>Cash</b>. A Cash sale carries
    /// no received-by, so its text clears (see <see cref="SwitchSaleType"/>).
    /// </summary>
    public bool ShowsReceivedBy => SaleType != "Cash";

    /// <summary>
    /// The receivedBy note this sale stamps onto the bill: the trimmed text prefixed
    /// <c>"Received by: "</c>, null when blank.
    /// </summary>
    public string? ReceivedByNote
    {
        get
        {
            string? trimmed = DartText.Trim(ReceivedByText);
            // Whitespace-only text gives null, so no empty "Received by:" note is stamped on the
            // bill.
            return !string.IsNullOrEmpty(trimmed) ? "Received by: " + trimmed : null;
        }
    }

    /// <summary>
    /// The back-dating chip's picked day, handed to <see cref="PosTill.PickBackDate"/>.
    /// </summary>
    public void PickBackDate(DateOnly? day, DateTime now) => _counter.PickBackDate(day, now);

    // ------------------------------------------------------------- the list

    /// <summary>
    /// The price the search list shows: the <b>wholesale</b> figure, falling back to the
    /// <b>credit</b> figure when that is unset, then to retail.
    /// </summary>
    public static decimal SearchPrice(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A zero or negative price counts as unset, so a product priced only for retail is listed
        // at its sale price.
        return product.WholesalePrice > 0 ? product.WholesalePrice
            : product.CreditPrice > 0 ? product.CreditPrice
            : product.SalePrice;
    }

    /// <summary>
    /// A faint caption under the price, only when there <em>is</em> a wholesale figure.
    /// </summary>
    public static string? SearchNote(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return product.WholesalePrice > 0 ? "trade rate" : null;
    }

    // ------------------------------------------------------- basket editing

    public string TypeQuantity(CartLine line, string? text) => _counter.TypeQuantity(line, text);

    public void StepQuantity(CartLine line, int direction) => _counter.StepQuantity(line, direction);

    public void TypePrice(CartLine line, string? text, bool mayGiveDiscount) =>
        _counter.TypePrice(line, text, mayGiveDiscount);

    public void TypeItemDiscount(CartLine line, string? text, bool percent, bool mayGiveDiscount) =>
        _counter.TypeItemDiscount(line, text, percent, mayGiveDiscount);

    public void RemoveLine(CartLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Cart.RemoveItem(line.ProductId, line.BatchId, line.IsLoose);
    }

    // ---------------------------------------------------------- the footer

    /// <summary>
    /// What this bill adds to the shop's khata: grand total less what was paid at the counter,
    /// shown before it is posted so the cashier sees the effect of <i>this</i> sale.
    /// </summary>
    /// <remarks>
    /// Shown for every sale but <b>Cash</b> — see <see cref="ShowsBalance"/>.
    /// </remarks>
    public decimal Balance => Cart.State.GrandTotal - Cart.State.PaidAmount;

    /// <summary>Whether the balance line shows at all — not on a cash sale.</summary>
    public bool ShowsBalance => SaleType != "Cash";

    /// <summary>The shop's balance after this bill, for the hint line. Null with no shop or on a cash sale.</summary>
    public decimal? KhataAfter => Party is { } party && SaleType != "Cash"
        ? party.Balance + Balance
        : null;

    /// <summary>
    /// Refused while a write is in progress, so a second click cannot post the same basket twice.
    /// </summary>
    public bool CanComplete(bool processing = false) => !Cart.State.IsEmpty && !processing;

    public static string CompleteLabel(bool processing = false) => processing ? "Saving…" : "Complete Bill";

    public void Reset(string? taxSetting) => Open(taxSetting);

    /// <summary>Clear the screen — refused while a bill is being written.</summary>
    public void Clear(string? taxSetting, bool processing = false)
    {
        if (processing)
        {
            return;
        }

        Reset(taxSetting);
    }

    /// <summary>
    /// Only the screen's fields; the cart itself is left to PosTill, which Open resets and
    /// ReturnToScreen keeps.
    /// </summary>
    private void ResetScreen()
    {
        Party = null;
        SaleType = "Credit";
        DiscountText = "0";
        DiscountIsPercent = false;
        PaidText = string.Empty;
        ReceivedByText = string.Empty;
    }
}

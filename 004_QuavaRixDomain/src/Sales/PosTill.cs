using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Stock;
using DomainCustomer = QuavaRix.Domain.Parties.Customer;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// UI-less state for the New-Sale screen: the cart, the sale shape, the customer, the
/// discount, the due date, the sale-limit and the parked-bill bits. The screen keeps its
/// layout and focus; it keeps none of the rules around walk-in sales, discounts,
/// just-paid bills, due dates, sale limits, parking or resuming.
/// </summary>
public sealed class PosTill
{
    public const int WalkInNameMax = 60;

    /// <summary>The badge under a row when the typed price is a saved booking price.</summary>
    public const string BagRateBadge = "Bag Rate";
    public const string BookedRateBadge = "Booked Rate";

    /// <summary>
    /// True while a Cash bill's paid amount should follow its grand total. It is set by a Cash
    /// switch or a discount on a Cash bill, and cleared by a typed paid amount or a Credit or
    /// Partial switch.
    /// </summary>
    private bool _paidFollowsTotal;

    public PosCart Cart { get; private set; }

    /// <summary>"Cash", "Credit" or "Partial" — a new bill starts as "Credit".</summary>
    public string SaleType { get; private set; } = "Credit";

    public long? CustomerId { get; private set; }
    public string CustomerName { get; private set; } = string.Empty;
    /// <summary>Paired customer — for its balance and limit; its balance stays ledger-authored.</summary>
    public DomainCustomer? Customer { get; private set; }

    /// <summary>What the discount box says — rupees or percent, returning 0% re-reads as 0.</summary>
    public string DiscountText { get; private set; } = "0";
    public bool DiscountIsPercent { get; private set; }

    public DateOnly? DueDate { get; private set; }

    /// <summary>A new sale — its cart starts on the Credit pricing mode.</summary>
    public PosTill(CartScope scope = CartScope.Retail)
    {
        Cart = new PosCart(scope) { LinesChanged = KeepInStep };
        Cart.ApplyPricingMode(SaleType);
    }

    public void Open(string? taxSetting)
    {
        // A fresh cart keeps the old scope and must be re-hooked to KeepInStep, or discount and
        // paid tracking stop.
        Cart = new PosCart(Cart.Scope) { LinesChanged = KeepInStep };
        _paidFollowsTotal = false;
        SaleType = "Credit";
        CustomerId = null; CustomerName = string.Empty; Customer = null;
        DiscountText = "0"; DiscountIsPercent = false; DueDate = null;
        Cart.ApplyPricingMode(SaleType);
        ApplyTaxSetting(taxSetting);
    }

    /// <summary>Applies the 'Add tax by default' setting to an empty cart.</summary>
    public void ApplyTaxSetting(string? taxSetting)
    {
        // A missing or unparseable tax setting means no tax.
        var tax = TillNumbers.Sanitize(TillNumbers.TryParseDouble(taxSetting ?? string.Empty) ?? 0);
        Cart.SetTax(tax);
    }

    /// <summary>
    /// What a typed discount is worth in rupees against this subtotal — rupees are taken
    /// as typed, percent is taken of the subtotal; negative and NaN are 0, and a 100%-plus
    /// discount is clamped so a sale can never be given away by typing.
    /// </summary>
    public static decimal DiscountRupees(string raw, bool isPercent, decimal subtotal)
    {
        var value = TillNumbers.TryParseDouble(DartText.Trim(raw)) ?? 0d;
        decimal d;
        // Unparseable text, NaN and negatives all count as 0. Positive infinity becomes
        // decimal.MaxValue here, which the subtotal cap below then brings down.
        if (double.IsNaN(value) || value < 0) d = 0;
        else if (double.IsPositiveInfinity(value)) d = decimal.MaxValue;
        else d = TillNumbers.ToDecimal(value);
        if (isPercent)
        {
            // The percent is capped at 100 before it is applied, so the amount it yields can never
            // exceed the subtotal.
            if (d > 100) d = 100;
            d = subtotal * d / 100;
        }
        // Every path ends capped at the subtotal. For example, on a 2,500 subtotal, "10" in
        // percent gives 250, "150" in percent is first cut to 100% and gives 2,500, and "3000" in
        // rupees gives 2,500.
        return d > subtotal ? subtotal : d;
    }

    /// <summary>The '= Rs. N off' note under the percent box while it types — absent in rupee mode.</summary>
    public string? DiscountPreview(string symbol = "Rs.")
    {
        var rs = DiscountRupees(DiscountText, DiscountIsPercent, Cart.State.Subtotal);
        return DiscountIsPercent && rs > 0
            ? $"= {symbol} {DartText.ToStringAsFixed(rs, 0)} off"
            : null;
    }

    /// <summary>Typing the discount amount — gated by its permission; no rates, nothing changes.</summary>
    public void TypeDiscount(string text, bool mayGiveDiscount)
    {
        if (!mayGiveDiscount) return;
        DiscountText = text;
        ApplyDiscount();
    }

    /// <summary>The Rs/% switch — a mode flip re-reads the same number under the other meaning.</summary>
    public void SetDiscountMode(bool percent, bool mayGiveDiscount)
    {
        if (!mayGiveDiscount) return;
        DiscountIsPercent = percent;
        ApplyDiscount();
    }

    private void ApplyDiscount()
    {
        Cart.SetDiscount(DiscountRupees(DiscountText, DiscountIsPercent, Cart.State.Subtotal));
        // A Cash sale is one that is paid in full: a discount changes what it costs, so
        // what arrived follows it. Anything else is deliberately not told about a discount.
        if (SaleType == "Cash")
        {
            Cart.SetPaidAmount(Cart.State.GrandTotal);
            _paidFollowsTotal = true;
        }
    }

    /// <summary>Any line change — a percent discount re-reads against the new subtotal.</summary>
    private void KeepInStep()
    {
        // Only a percent discount is re-read when lines change. A rupee discount keeps its typed
        // rupee amount whatever the new subtotal is.
        if (DiscountIsPercent) Cart.SetDiscount(DiscountRupees(DiscountText, true, Cart.State.Subtotal));
        // The paid amount tracks the grand total only while the link is set. Typing a paid amount
        // clears it, and the typed figure then stays put through later line changes.
        if (SaleType == "Cash" && _paidFollowsTotal)
            Cart.SetPaidAmount(Cart.State.GrandTotal);
    }

    /// <summary>A new mode's rates, a discount honestly dismissed, and cash's promises.</summary>
    public void SwitchSaleType(string type)
    {
        SaleType = type;
        // Any type string is accepted, but only "Cash", "Credit" and "Partial" reset the paid
        // amount below. Any other value leaves the paid amount as it was.
        Cart.ApplyPricingMode(type);
        // The discount is dismissed openly, never silently re-applied at the stranger's rates.
        DiscountText = "0"; DiscountIsPercent = false; Cart.SetDiscount(0);
        // A due date is a payment promise — the one thing that belongs to no cash bill.
        if (type == "Cash") { Cart.SetNotes(null); DueDate = null; }
        // This runs after the discount has been reset to 0 above, so a Cash bill's paid amount
        // equals the undiscounted grand total at the new mode's rates.
        if (type == "Cash") { Cart.SetPaidAmount(Cart.State.GrandTotal); _paidFollowsTotal = true; }
        else if (type == "Credit" || type == "Partial") { Cart.SetPaidAmount(0); _paidFollowsTotal = false; }
    }

    public void SelectCustomer(DomainCustomer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        CustomerId = customer.Id;
        CustomerName = customer.Name;
        Customer = customer;
        Cart.SetCustomer(customer.Id, customer.Name, customer.Phone, customer.Address);
    }

    /// <summary>The "Enter Walk-in Customer" name — descriptive only, no customer.</summary>
    public void SetWalkInName(string? name)
    {
        // Once a customer is picked, a walk-in name is ignored until ClearCustomer runs.
        if (CustomerId != null) return; // a picked customer keeps its own name
        var cleaned = (name ?? string.Empty).Trim();
        // Truncation happens after the trim, and the cut may leave trailing spaces, so they are
        // trimmed again.
        if (cleaned.Length > WalkInNameMax) cleaned = cleaned[..WalkInNameMax].TrimEnd();
        CustomerName = cleaned;
        Cart.SetCustomer(null, cleaned.Length == 0 ? null : cleaned, null, null);
    }

    /// <summary>Back to the walk-in panel — the screen clears its picker box.</summary>
    public void ClearCustomer()
    {
        CustomerId = null; CustomerName = string.Empty; Customer = null;
        Cart.SetCustomer(null, null, null, null);
    }

    /// <summary>Typing what actually got paid now — a wanted edit, never clamped.</summary>
    public void TypePaid(string text)
    {
        Cart.SetPaidAmount(TillNumbers.ParseAmount(text));
        _paidFollowsTotal = false;
    }

    /// <summary>The Received-by line — a note on the bill; blank clears it.</summary>
    public void TypeReceivedBy(string text)
    {
        var trimmed = DartText.Trim(text);
        Cart.SetNotes(trimmed.Length == 0 ? null : "Received by: " + trimmed);
    }

    /// <summary>Today's date from the screen — no date until one is given; past is refused.</summary>
    public void SetDueDate(DateOnly? date, DateOnly today)
    {
        // Today itself is allowed; only days before it are refused.
        if (date is { } d && d < today)
            throw new DomainException("due_date_in_past", "The promised date cannot be before today.", "dueDate");
        DueDate = date;
    }

    /// <summary>
    /// A picked day keeps its typed clock time and becomes the sale's date — a revise moves
    /// it under the guard. Null clears the back-date back to "now".
    /// </summary>
    public void PickBackDate(DateOnly? day, DateTime now)
    {
        if (day is not { } d) { Cart.SetBackDate(null); return; }
        // The earliest allowed back date is January 1st, five calendar years before the year of
        // now.
        var floor = new DateOnly(now.Year - 5, 1, 1);
        var today = DateOnly.FromDateTime(now);
        if (d < floor || d > today)
            throw new DomainException("back_date_out_of_range",
                "A sale can be dated from " + LegacyDates.ToDateOnly(floor) + " up to today.", "saleDate");
        // The picked day takes now's hour, minute and second; anything finer is dropped.
        Cart.SetBackDate(new DateTime(d.Year, d.Month, d.Day, now.Hour, now.Minute, now.Second));
    }

    /// <summary>The payment-method button: the default for that method, typed.</summary>
    public void PickPaymentMethod(string method) => Cart.SetPaymentMode(method);

    /// <summary>
    /// The probe's one rule: the first time a method field appears for a mapped method,
    /// that method's default pre-selects. In the till that is exactly "the user opened
    /// the method field" — and the same chain for sales and sale returns.
    /// </summary>
    public void ReportPaymentFieldAccount(long? mappedDefault)
    {
        // A mapped default fills the account only while none is chosen, so a method picked by hand
        // is never overwritten.
        if (ShowsPaymentMethod && Cart.State.AccountId is null && mappedDefault is { } account)
            Cart.SetAccountId(account);
    }

    /// <summary>The method row shows once something arrives now — cash or partial.</summary>
    public bool ShowsPaymentMethod => Cart.State.PaidAmount > 0.009m;
    /// <summary>The due-date promise shows while the bill has a balance.</summary>
    public bool ShowsDueDate => SaleType != "Cash" && Cart.State.Balance > 0.009m;
    /// <summary>The Received-by line shows whenever money did not arrive with the sale type.</summary>
    public bool ShowsReceivedBy => SaleType != "Cash";
    /// <summary>A Credit or Partial bill has no named party between the lines.</summary>
    public bool NeedsCustomer => SaleType != "Cash" && CustomerId is null;
    /// <summary>The confirm button's enabled rule.</summary>
    public bool CanConfirm(bool processing = false) => !(Cart.State.IsEmpty || NeedsCustomer || processing);

    /// <summary>The confirm button's words, as a pure function.</summary>
    public string ConfirmLabel(string symbol = "Rs.", bool processing = false)
    {
        if (processing) return "Processing...";
        if (Cart.State.IsEmpty) return "Add products to bill";
        if (NeedsCustomer) return "Select Customer";
        var amount = LegacyFormatters.Currency(Cart.State.GrandTotal, symbol);
        return CustomerId is not null ? "Sale Confirm — " + amount : "Walk-in Sale — " + amount;
    }

    /// <summary>The customer card's two texts and the "balance" line under the flow.</summary>
    public string CustomerTitle => CustomerName.Length > 0
        ? CustomerName
        : (SaleType == "Cash" ? "Walk-in Customer" : "Select Customer *");

    public string? CustomerHint
    {
        get
        {
            if (CustomerId is null)
                return SaleType == "Cash"
                    ? "Cash sale — customer optional. Tap to add one."
                    : "A customer is required to confirm this sale";
            if (Customer is { Balance: < 0 } c) return "Advance held: " + LegacyFormatters.Currency(Math.Abs(c.Balance));
            if (Customer is { CreditLimit: > 0 } c2)
                return "Balance: " + LegacyFormatters.Currency(c2.Balance) + " / Limit: " + LegacyFormatters.Currency(c2.CreditLimit);
            return null;
        }
    }

    /// <summary>Typing a qty into a row — always a wanted edit; a short answer names the aisle's answer.</summary>
    /// <returns>The "Only … in stock" note, or null — the screen shows it on the picker panel.</returns>
    public string? TypeQuantity(CartLine line, string text)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Unparseable text changes nothing and gives no note. A NaN or infinite value is written
        // as a quantity of 0, and a loose line's typed value is read as kg and converted to bags.
        if (TillNumbers.TryParseDouble(text) is not { } asked) return null;
        // A loose line's field reads and writes kg — the header suffix promises kg — and
        // the cart line is authored in bags.
        var typed = !double.IsFinite(asked) ? 0m
            : !line.IsLoose ? TillNumbers.ToDecimal(asked)
            : ParchoonMath.KgToBags(TillNumbers.ToDecimal(asked), (decimal)line.LooseKgPerBag!);
        string? surplus = null;
        // A stock of 0 or less produces no note. An infinite typed value counts as over stock,
        // even though the quantity actually written for it is 0.
        if (line.AvailableStock > 0 && (double.IsFinite(asked) ? typed > line.AvailableStock : double.IsPositiveInfinity(asked)))
            surplus = "Only " + (line.IsLoose
                ? ParchoonMath.Label(line.AvailableStock, line.LooseKgPerBag, "bag")
                : StockText.Stock(line.AvailableStock, line.UnitType, line.PackSize)) + " in stock";
        // The quantity is written even when it exceeds stock. The note only informs the user; it
        // never clamps the quantity.
        Cart.UpdateQuantity(line.ProductId, typed, line.BatchId, line.IsLoose);
        return surplus;
    }

    /// <summary>The +/− matrices: one bag / one kg on the till's unit, to stock.</summary>
    public void StepQuantity(CartLine line, int direction)
    {
        ArgumentNullException.ThrowIfNull(line);
        // On a loose line one press moves one kg, expressed in bags through the line's kg-per-bag
        // figure.
        var step = line.IsLoose ? ParchoonMath.KgToBags(1, (decimal)line.LooseKgPerBag!) : 1m;
        // The + step stops once stock is reached, but only when stock is known to be positive. The
        // − step has no floor here.
        if (direction > 0 && line.AvailableStock > 0 && line.Quantity >= line.AvailableStock) return;
        Cart.UpdateQuantity(line.ProductId, line.Quantity + (direction > 0 ? step : -step), line.BatchId, line.IsLoose);
    }

    /// <summary>Typing a price into a row — gated by permission, EXCEPT the booking-price rule.</summary>
    public void TypePrice(CartLine line, string text, bool mayGiveDiscount)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (TillNumbers.TryParseDouble(text) is not { } asked) return;
        var price = TillNumbers.Sanitize(asked);
        // Without permission, a price is still taken when it matches the booking price within
        // 0.009. Retyping a booked rate needs no discount right.
        if (!mayGiveDiscount && IsBookedRate(line, price) is false) return; // retyping your own booking price is not a discount
        Cart.UpdatePrice(line.ProductId, price, line.BatchId, line.IsLoose);
    }

    /// <summary>Whether a typed price is this open cart's booking price — loose lines never are.</summary>
    public bool IsBookedRate(CartLine line, decimal price)
    {
        ArgumentNullException.ThrowIfNull(line);
        return !line.IsLoose
               && Cart.State.BookingRates.TryGetValue(line.ProductId, out var booked)
               && Math.Abs(booked - price) <= 0.009m;
    }

    /// <summary>Whether this open cart carries a booking price on the line — screens dim the pill.</summary>
    public bool HasBookedRate(CartLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        return !line.IsLoose && Cart.State.BookingRates.ContainsKey(line.ProductId);
    }

    /// <summary>The itemized discount box and its pill switch — gated by permission.</summary>
    public void TypeItemDiscount(CartLine line, string text, bool percent, bool mayGiveDiscount)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (!mayGiveDiscount) return;
        var amount = TillNumbers.Sanitize(TillNumbers.TryParseDouble(text) ?? 0);
        if (percent) Cart.UpdateItemDiscountPercent(line.ProductId, amount, line.BatchId, line.IsLoose);
        else Cart.UpdateItemDiscount(line.ProductId, amount, line.BatchId, line.IsLoose);
    }

    /// <summary>
    /// Why this line's price is what it is — pure.
    /// </summary>
    public static string? RateBadge(CartLine line, IReadOnlyDictionary<long, decimal>? bookingRates = null)
    {
        // Badges match within half a paisa. IsBookedRate uses a 0.009 window instead.
        bool Same(decimal d, decimal e) => Math.Abs(d - e) < 0.005m;
        ArgumentNullException.ThrowIfNull(line);
        var product = line.Product;
        // A booking match is checked first, so it wins even when the price also equals a catalogue
        // rate.
        if (!line.IsLoose && bookingRates is not null && bookingRates.TryGetValue(product.Id, out var booked) && Same(line.SalePrice, booked))
            return BookedRateBadge;
        if (line.IsLoose)
        {
            if (product.ParchoonPrice > 0 && Same(line.SalePrice, product.ParchoonPrice)) return null;
            // A loose line priced at the bag's sale or credit price spread per kg is shown as the
            // bag rate.
            if (Same(line.SalePrice, PosCart.PerKgOfBag(product.SalePrice, (decimal)line.LooseKgPerBag!))) return BagRateBadge;
            if (product.CreditPrice > 0 && Same(line.SalePrice, PosCart.PerKgOfBag(product.CreditPrice, (decimal)line.LooseKgPerBag))) return BagRateBadge;
            return "Edited";
        }
        if (Same(line.SalePrice, product.SalePrice)) return null;
        if (product.WholesalePrice > 0 && Same(line.SalePrice, product.WholesalePrice)) return "Trade Rate";
        if (product.CreditPrice > 0 && Same(line.SalePrice, product.CreditPrice)) return "Credit Price";
        return "Edited";
    }

    /// <summary>The qty column: a whole shows whole; a fraction keeps two decimals.</summary>
    public static string DisplayQty(CartLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var qty = Dec.ToReal(line.IsLoose ? line.LooseKg : line.Quantity);
        // A fractional quantity shows two decimals, and a whole one shows none. Loose lines show
        // their kg figure.
        return qty != Math.Round(qty) ? DartText.ToStringAsFixed(qty, 2) : DartText.ToStringAsFixed(qty, 0);
    }

    /// <summary>
    /// After a confirmed sale: the next bill starts as a Credit sale,
    /// and the discount and due date die with the bill they dressed.
    /// </summary>
    public void AfterSale()
    {
        CustomerId = null; CustomerName = string.Empty; Customer = null;
        DiscountText = "0"; DiscountIsPercent = false;
        SaleType = "Credit";
        DueDate = null;
        Cart.ApplyPricingMode(SaleType);
    }

    /// <summary>The park sheet's request — plain data for whoever persists it.</summary>
    public ParkRequest HoldRequest(string label) =>
        new(label, CustomerId, CustomerName.Length == 0 ? null : CustomerName, SaleType,
            Cart.ToParkedLines(), Cart.State.Discount, Cart.State.Tax, Cart.State.PaidAmount,
            Cart.State.PaymentMode, Cart.State.Notes);

    /// <summary>After a park or a remove — the bill is parked, so the next walk-in starts clean.</summary>
    public void AfterHold()
    {
        Cart.Clear();
        CustomerId = null; CustomerName = string.Empty; Customer = null;
        DiscountText = "0"; DiscountIsPercent = false;
        DueDate = null;
    }

    /// <summary>A resume a bill already moved: rows re-felt, the dresser's clock restarts.</summary>
    public (int dropped, int trimmed) Resume(ParkedSale parked, Func<long, Product?> products)
    {
        ArgumentNullException.ThrowIfNull(parked);
        // A resume only lands on an empty cart, so a live bill is never overwritten.
        if (!Cart.State.IsEmpty)
            throw new DomainException("cart_not_empty", "Finish or hold the current bill first.", null);
        var result = Cart.RestoreParked(parked.Cart, products, parked.CustomerId, parked.CustomerName, parked.SaleType);
        CustomerId = parked.CustomerId;
        CustomerName = parked.CustomerName ?? string.Empty;
        SaleType = parked.SaleType;
        // A resumed discount comes back in rupees, rounded to whole rupees for the box, even if it
        // was typed as a percent.
        DiscountText = DartText.ToStringAsFixed(Cart.State.Discount, 0);
        DiscountIsPercent = false;
        return result;
    }

    /// <summary>The snackbar's sentence from a resume's two counts — pure.</summary>
    public static string? ResumeNotice(int dropped, int trimmed)
    {
        var parts = new List<string>();
        if (dropped > 0) parts.Add($"{dropped} item(s) removed — out of stock or no longer in the catalogue");
        if (trimmed > 0) parts.Add($"{trimmed} item(s) reduced to what is in stock now");
        // Returns null when both counts are zero, so no snackbar is raised.
        return parts.Count == 0 ? null : string.Join(". ", parts);
    }
}

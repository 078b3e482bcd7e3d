using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// Immutable snapshot of a point-of-sale ticket. Every mutation produces a
/// new state; derived figures (subtotal, grand total, change) are computed
/// once, here, and nowhere else — the UI only renders them.
/// </summary>
public sealed record CartState
{
    public static readonly CartState Empty = new();

    public IReadOnlyList<CartLine> Items { get; init; } = Array.Empty<CartLine>();
    public long? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CustomerAddress { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public decimal PaidAmount { get; init; }
    public string PaymentMode { get; init; } = "Cash";
    /// <summary>Bank / wallet account receiving a non-cash payment.</summary>
    public long? AccountId { get; init; }
    /// <summary>Active booking target, when the ticket is for a booked customer.</summary>
    public long? BookingId { get; init; }
    /// <summary>Per-product booked rates, by product id — the source of truth
    /// for what each line must cost. Empty when no booking is active.</summary>
    public IReadOnlyDictionary<long, decimal> BookingRates { get; init; } =
        new Dictionary<long, decimal>();

    /// <summary>Cash or Credit. Drives which list price the catalogue applies
    /// to each line — a flat Cash default would silently undercharge anyone
    /// ringing up a credit sale.</summary>
    public string SaleType { get; init; } = "Credit";
    public string? Notes { get; init; }
    public DateTime? BackDate { get; init; }

    public decimal Subtotal => Items.Sum(i => i.Total);
    public decimal TotalDiscount => Discount;
    /// <summary>
    /// Tax is a percent applied after discount, e.g. subtotal 1000, discount 200, tax 5 gives 40.
    /// The floor at zero keeps an over-discount from producing negative tax.
    /// </summary>
    public decimal TotalTax => Math.Max(0m, Subtotal - Discount) * (Tax / 100m);
    public decimal GrandTotal => Math.Max(0m, Subtotal - Discount + TotalTax);
    public decimal Balance => Math.Max(0m, GrandTotal - PaidAmount);
    /// <summary>
    /// Change and Balance are mutually exclusive: at most one is non-zero for any paid amount.
    /// </summary>
    public decimal Change => PaidAmount > GrandTotal ? PaidAmount - GrandTotal : 0m;
    public int ItemCount => Items.Count;
    public bool IsEmpty => Items.Count == 0;
}

/// <summary>
/// The POS cart: holds the current ticket as an immutable <see cref="CartState"/>
/// and exposes the mutations the POS screen needs — every mutation produces
/// a new state.
/// </summary>
public sealed class PosCart
{
    public PosCart(CartScope scope = CartScope.Retail)
    {
        Scope = scope;
        State = CartState.Empty;
    }

    public CartScope Scope { get; }

    public CartState State { get; private set; }

    /// <summary>Replaces the whole ticket — used when recalling a saved draft,
    /// whose lines, customer, booking and discount all arrive together.</summary>
    public void Load(CartState state) => State = state ?? throw new ArgumentNullException(nameof(state));

    /// <summary>List price for a product at the cart's current sale type and
    /// scope — retail cash vs retail credit vs wholesale. The single source of
    /// truth for what a line costs when nothing has overridden it.</summary>
    public static decimal PriceFor(Product product, string saleType, CartScope scope = CartScope.Retail)
    {
        if (scope == CartScope.Wholesale && product.WholesalePrice > 0)
            return product.WholesalePrice;
        return saleType == "Cash"
            ? product.SalePrice
            : (product.CreditPrice > 0 ? product.CreditPrice : product.SalePrice);
    }

    public static decimal ListPriceFor(Product product, string saleType, CartScope scope = CartScope.Retail) =>
        PriceFor(product, saleType, scope);

    /// <summary>The price a line must cost right now: its booked rate
    /// when one is active and pins that product, the product's current list
    /// price for the sale type otherwise — loose weight lines always price
    /// off list. Meaningful between <see cref="SetBooking"/> and
    /// <see cref="ApplyPricingMode"/>, which keep every line's stored price
    /// equal to this value wherever a booking applies — never use it as a
    /// substitute for reading <see cref="CartLine.SalePrice"/> directly.</summary>
    public static decimal ExpectedPriceFor(CartState state, CartLine line, string saleType,
        CartScope scope = CartScope.Retail)
    {
        ArgumentNullException.ThrowIfNull(state);
        return ExpectedPriceFor(state.BookingRates, line, saleType, scope);
    }

    public static decimal ExpectedPriceFor(IReadOnlyDictionary<long, decimal> bookingRates, CartLine line,
        string saleType, CartScope scope = CartScope.Retail)
    {
        ArgumentNullException.ThrowIfNull(bookingRates);
        ArgumentNullException.ThrowIfNull(line);

        // Loose lines never take a booked rate; they always fall back to list price, even when the
        // booking covers the product.
        return !line.IsLoose && bookingRates.TryGetValue(line.Product.Id, out var rate)
            ? rate
            : ListPriceFor(line.Product, saleType, scope);
    }

    /// <summary>Fires after every committed line/total change. Lets a view
    /// that renders off a bound ObservableCollection be told "the state
    /// changed" in one place instead of instrumenting every mutation;
    /// intermediate steps *within* one method (RemoveItem →
    /// ReclampDiscount → Changed) are not observable from outside — only the
    /// resulting, stable State is.</summary>
    public Action? LinesChanged { get; set; }

    private void Changed() => LinesChanged?.Invoke();

    public void AddProduct(Product product, decimal qty = 1, long? batchId = null,
        string? batchNumber = null, string? packSize = null, string? unitType = null,
        decimal? availableStock = null, decimal? looseKgPerBag = null,
        decimal? loosePrice = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        // An explicit loosePrice always wins, then a booked rate for the
        // product, then the list price for the sale type and scope.
        var unitPrice = loosePrice
            ?? (State.BookingRates.TryGetValue(product.Id, out var bookedRate)
                ? bookedRate
                : PriceFor(product, State.SaleType, Scope));
        var stock = availableStock ?? product.Quantity;

        var items = State.Items.ToList();
        // A line is matched on product, batch and whether it is loose, so loose kg and bagged
        // sales of the same product and batch stay on separate lines.
        var index = items.FindIndex(i => i.Product.Id == product.Id && i.BatchId == batchId
            && i.IsLoose == looseKgPerBag.HasValue);

        if (index >= 0)
        {
            var cap = stock <= 0 ? decimal.MaxValue : stock;
            // Merging into an existing line keeps that line's stored price and only moves the
            // quantity; unitPrice is used only for a new line. When stock is zero or negative the
            // merged quantity is left uncapped.
            items[index] = items[index] with
            {
                Quantity = Clamp(items[index].Quantity + qty, 0m, cap),
            };
        }
        else
        {
            // Zero or negative recorded stock means no stock cap: the requested quantity goes in
            // unclamped. A positive stock clamps it, e.g. qty 5 with stock 3 stores 3.
            items.Add(new CartLine(product, batchId, batchNumber, packSize, unitType ?? product.UnitType,
                stock, stock > 0 ? Clamp(qty, 0m, stock) : qty, unitPrice, 0m, looseKgPerBag));
        }

        State = State with { Items = items };
        Changed();
    }

    /// <summary>Sells a LOOSE kg quantity. Converted to bag-equivalents via
    /// <see cref="QuavaRix.Domain.Parchoon.ParchoonMath.KgToBags"/> so stock is
    /// deducted by the amount sold; the line carries the kg-per-bag and
    /// prices at the product's loose price.</summary>
    public void AddLoose(Product product, decimal kg, decimal kgPerBag,
        long? batchId, string? batchNumber, string? packSize, string? unitType, decimal? availableStock)
    {
        var bags = QuavaRix.Domain.Parchoon.ParchoonMath.KgToBags(kg, kgPerBag);
        AddProduct(product, bags, batchId, batchNumber, packSize, unitType, availableStock,
            kgPerBag, product.ParchoonPrice > 0
                ? product.ParchoonPrice
                : PerKgOfBag(PriceFor(product, State.SaleType, Scope), kgPerBag));
    }

    /// <summary>Lines re-price with the cash/credit mode; booked lines keep
    /// their rate, and loose lines without an explicit per-kg price take the
    /// per-kg share of the fresh bag price via <see cref="PerKgOfBag"/>.</summary>
    public void ApplyPricingMode(string saleType)
    {
        var items = State.Items
            .Select(item =>
            {
                // Any product present in the booking rates is left untouched, loose lines
                // included, so their stored price survives the mode switch.
                if (State.BookingRates.ContainsKey(item.Product.Id)) // booked tab
                    return item;
                if (item.IsLoose)
                {
                    // A positive loose price on the product leaves the stored price as it was
                    // instead of re-deriving it from the new bag price.
                    if (item.Product.ParchoonPrice > 0)
                        return item; // explicit per-kg price wins
                    var bagPrice = PriceFor(item.Product, saleType, Scope);
                    // IsLoose implies LooseKgPerBag has a value, since lines are marked loose by
                    // the kg-per-bag being set; the forced read relies on that.
                    return item with { SalePrice = PerKgOfBag(bagPrice, item.LooseKgPerBag!.Value) };
                }
                return item with { SalePrice = PriceFor(item.Product, saleType, Scope) };
            })
            .ToList();
        // This raises LinesChanged like the other line mutations, so bound views see the new prices.
        State = State with { Items = items, SaleType = saleType };
        Changed();
    }

    /// <summary>The per-kg list rate derived from a bag's price, rounded
    /// half-up to two places; the bag price itself when kg-per-bag is not
    /// positive.</summary>
    public static decimal PerKgOfBag(decimal bagPrice, decimal kgPerBag) =>
        kgPerBag > 0
            ? Math.Round(bagPrice / kgPerBag, 2, MidpointRounding.AwayFromZero)
            : bagPrice;

    /// <summary>Pins the ticket to a booking: every non-loose line whose
    /// product the booking covers is repriced at the booked rate; the rest
    /// keep their price.</summary>
    public void SetBooking(long bookingId, IReadOnlyDictionary<long, decimal> rates)
    {
        ArgumentNullException.ThrowIfNull(rates);
        var items = State.Items.Select(i =>
            !i.IsLoose && rates.TryGetValue(i.Product.Id, out var rate)
                ? i with { SalePrice = rate }
                : i).ToList();
        // The rates are copied into a fresh dictionary so later changes to the caller's dictionary
        // cannot reprice the ticket.
        State = State with { BookingId = bookingId, BookingRates = new Dictionary<long, decimal>(rates), Items = items };
        Changed();
    }

    public void ClearBooking()
    {
        var rates = State.BookingRates;
        var items = State.Items.Select(i =>
            !i.IsLoose && rates.TryGetValue(i.Product.Id, out var rate) && i.SalePrice == rate
                ? i with { SalePrice = PriceFor(i.Product, State.SaleType, Scope) }
                : i).ToList();
        State = State with { BookingId = null, BookingRates = new Dictionary<long, decimal>(), Items = items };
        Changed();
    }

    // Lines are keyed as AddProduct keys them: product, batch and whether the line is loose, so an
    // edit to a loose line leaves the bagged line of the same product and batch alone.
    public void RemoveItem(long productId, long? batchId = null, bool loose = false)
    {
        State = State with { Items = State.Items.Where(i => !(i.Product.Id == productId && i.BatchId == batchId && i.IsLoose == loose)).ToList() };
        ReclampDiscount();
        Changed();
    }

    public void UpdateQuantity(long productId, decimal qty, long? batchId = null, bool loose = false)
    {
        var safe = TillNumbers.Sanitize(qty);
        // A zero or negative quantity removes the line rather than storing it.
        if (safe <= 0) { RemoveItem(productId, batchId, loose); return; }
        State = State with
        {
            Items = State.Items.Select(i => i.Product.Id == productId && i.BatchId == batchId && i.IsLoose == loose
                ? i with { Quantity = i.AvailableStock > 0 ? Clamp(safe, 0m, i.AvailableStock) : safe }
                : i).ToList(),
        };
        ReclampDiscount();
        Changed();
    }

    /// <summary>True when <paramref name="qty"/> exceeds the line's recorded
    /// available stock; false for a missing line. A query the dialog checks
    /// before calling <see cref="UpdateQuantity"/>.</summary>
    public bool WouldExceedStock(long productId, decimal qty, long? batchId = null, bool loose = false)
    {
        var line = State.Items.FirstOrDefault(i => i.Product.Id == productId && i.BatchId == batchId && i.IsLoose == loose);
        return line is not null && line.AvailableStock > 0 && qty > line.AvailableStock;
    }

    public void UpdatePrice(long productId, decimal price, long? batchId = null, bool loose = false)
    {
        var safe = TillNumbers.Sanitize(price);
        State = State with
        {
            Items = State.Items.Select(i => i.Product.Id == productId && i.BatchId == batchId && i.IsLoose == loose
                ? i with
                {
                    SalePrice = safe,
                    Discount = i.Discount > safe ? safe : i.Discount,
                }
                : i).ToList(),
        };
        ReclampDiscount();
        Changed();
    }

    public void UpdateItemDiscount(long productId, decimal discount, long? batchId = null, bool loose = false)
    {
        State = State with
        {
            Items = State.Items.Select(i => i.Product.Id == productId && i.BatchId == batchId && i.IsLoose == loose
                ? i with { Discount = Clamp(TillNumbers.Sanitize(discount), 0m, i.SalePrice) }
                : i).ToList(),
        };
        ReclampDiscount();
        Changed();
    }

    /// <summary>Per-item discount as a PERCENT — stored as the equivalent flat
    /// amount. The line carries no percent, so a later price edit neither
    /// inflates nor moves the discount: the percent is consumed into the
    /// amount once, here.</summary>
    public void UpdateItemDiscountPercent(long productId, decimal percent, long? batchId = null, bool loose = false)
    {
        State = State with
        {
            Items = State.Items.Select(i =>
            {
                if (i.Product.Id != productId || i.BatchId != batchId || i.IsLoose != loose) return i;
                // The percent is clamped to 0 to 100, so for example 150 gives a discount equal to
                // the full sale price. At 12.5% on 800 the stored amount is 100.
                var safe = Clamp(TillNumbers.Sanitize(percent), 0m, 100m);
                return i with { Discount = i.SalePrice * safe / 100m };
            }).ToList(),
        };
        ReclampDiscount();
        Changed();
    }

    public void SetCustomer(long? id, string? name, string? phone = null, string? address = null)
    {
        if (id is null && name is null)
        {
            // Passing neither id nor name clears the customer, including phone and address.
            State = State with { CustomerId = null, CustomerName = null, CustomerPhone = null, CustomerAddress = null };
            return;
        }

        // A null id or name keeps the current value, but phone and address are always overwritten,
        // so omitting them clears them.
        State = State with
        {
            CustomerId = id ?? State.CustomerId,
            CustomerName = name ?? State.CustomerName,
            CustomerPhone = phone,
            CustomerAddress = address,
        };
    }

    public void SetDiscount(decimal discount) =>
        State = State with { Discount = Clamp(TillNumbers.Sanitize(discount), 0m, State.Subtotal) };
    public void SetTax(decimal tax) => State = State with { Tax = TillNumbers.Sanitize(tax) };
    public void SetPaidAmount(decimal amount) => State = State with { PaidAmount = TillNumbers.Sanitize(amount) };
    /// <summary>
    /// Changing the payment mode drops any chosen account, so an account picked for one mode never
    /// carries over to another.
    /// </summary>
    public void SetPaymentMode(string mode) => State = State with { PaymentMode = mode, AccountId = null };
    public void SetAccountId(long? id) => State = State with { AccountId = id };
    /// <summary>
    /// This only records the type; stored line prices do not move. ApplyPricingMode is what
    /// reprices lines.
    /// </summary>
    public void SetSaleType(string type) => State = State with { SaleType = type };
    public void SetNotes(string? notes) => State = State with { Notes = notes };
    public void SetBackDate(DateTime? date) => State = State with { BackDate = date };

    public void Clear() => State = CartState.Empty;

    public void ReclampDiscount()
    {
        if (State.Discount > State.Subtotal)
            State = State with { Discount = State.Subtotal };
    }

    public IReadOnlyList<ParkedLine> ToParkedLines() =>
        State.Items.Select(i => new ParkedLine(i.Product.Id, i.BatchId, i.BatchNumber, i.PackSize, i.UnitType, i.Quantity, i.SalePrice, i.Discount, i.LooseKgPerBag)).ToList();

    public SaleDraft ToSaleDraft() => new()
    {
        CustomerId = State.CustomerId,
        CustomerName = State.CustomerName,
        CustomerPhone = State.CustomerPhone,
        CustomerAddress = State.CustomerAddress,
        SaleDate = State.BackDate,
        Subtotal = State.Subtotal,
        Discount = State.Discount,
        Tax = State.TotalTax,
        Total = State.GrandTotal,
        PaidAmount = State.PaidAmount,
        Balance = State.Balance,
        PaymentMode = State.PaymentMode,
        AccountId = State.AccountId,
        SaleType = State.SaleType,
        Notes = State.Notes,
        Items = State.Items.Select(i => i.ToSaleLine()).ToList(),
    };

    /// <summary>Restores a held ticket line-by-line: a line whose product is
    /// gone, inactive, out of stock or has no quantity is dropped and
    /// counted, and a line whose snapshotted quantity now exceeds live stock
    /// is clamped to what's available with its own overage count. Lines
    /// without a snapshotted price take <paramref name="saleType"/>'s list
    /// price.</summary>
    public (int SkippedProducts, int Overages) RestoreParked(
        ParkedCart cart, Func<long, Product?> products, long? customerId, string? customerName,
        string saleType = "Credit")
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(products);

        var items = new List<CartLine>();
        var skipped = 0;
        var overages = 0;
        foreach (var line in cart.Lines)
        {
            if (line is null) continue;

            // A line is dropped and counted as skipped when it has no product id, its product
            // cannot be found or is inactive, its quantity is missing or not positive, or live
            // stock is zero or below.
            if (line.ProductId is not { } productId) { skipped++; continue; }
            var product = products(productId);
            if (product is null || !product.IsActive) { skipped++; continue; }

            var qty = line.Quantity ?? 0m;
            if (qty <= 0) { skipped++; continue; }

            var stock = product.Quantity;
            if (stock <= 0) { skipped++; continue; }
            // For example, a held quantity of 10 against stock 6 restores 6 and counts one
            // overage.
            if (qty > stock) { qty = stock; overages++; }

            items.Add(new CartLine(
                product,
                line.BatchId,
                line.BatchNumber,
                line.PackSize,
                line.UnitType ?? product.UnitType,
                stock,
                qty,
                line.SalePrice ?? ListPriceFor(product, saleType),
                line.Discount ?? 0m,
                line.LooseKgPerBag));
        }

        // The state is rebuilt from scratch, so booking, account, phone, address and back-date
        // from the previous ticket do not carry over.
        State = new CartState
        {
            Items = items,
            CustomerId = customerId,
            CustomerName = customerName,
            Discount = cart.Discount ?? 0m,
            Tax = cart.Tax ?? 0m,
            PaidAmount = cart.PaidAmount ?? 0m,
            PaymentMode = cart.PaymentMode ?? "Cash",
            Notes = cart.Notes,
            SaleType = saleType,
        };
        // The held discount may exceed the restored subtotal once lines are dropped or clamped, so
        // it is pulled back down here.
        ReclampDiscount();

        return (skipped, overages);
    }

    /// <summary>
    /// Assumes lower is not above upper; otherwise the result is lower.
    /// </summary>
    internal static decimal Clamp(decimal value, decimal lower, decimal upper) =>
        value < lower ? lower : value > upper ? upper : value;
}

using QuavaRix.Core;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// The early half of checkout. It reads the till's cart and the cashier's answers, then decides whether the bill
/// may be saved, must be refused, or needs one more answer. It changes the till only to settle payment:
/// <list type="bullet">
/// <item>a cash bill with nothing entered is paid in full;</item>
/// <item>a cheque bill falls back to cash when the cheque module is off;</item>
/// <item>once a cheque's details are in, the cheque's amount is taken off the paid amount.</item>
/// </list>
/// </summary>
public static class CheckoutGate
{
    public const string TamperMessage = "Prices were changed. Only a Store Manager or Admin can give a discount.";

    /// <summary>
    /// Whether a line still sells at a rate the till gave it: the booking rate, the list price or, for a loose
    /// line, a per-kilo rate.
    /// </summary>
    public static bool AtTheTillsOwnRate(CartLine line, string saleType,
        IReadOnlyDictionary<long, decimal> bookingRates, CartScope scope)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(bookingRates);
        // Rates within 0.009 of each other count as equal, so 99.991 matches a rate of 100.00 but
        // 99.99 does not.
        bool Near(decimal rate) => Math.Abs(line.SalePrice - rate) <= 0.009m;

        var list = PosCart.ListPriceFor(line.Product, saleType, scope);
        // The booking rate and the list price are checked first; the loose rules apply only when
        // neither matches.
        if (Near(PosCart.ExpectedPriceFor(bookingRates, line, saleType, scope)) || Near(list)) return true;

        // A loose line may sell at the product's loose price. Without one, it may sell at the per-kilo share of
        // the bag's list price.
        return line.IsLoose && (line.Product.ParchoonPrice > 0 is true
            ? Near(line.Product.ParchoonPrice)
            : line.LooseKgPerBag is { } kg && Near(PosCart.PerKgOfBag(list, kg)));
    }

    /// <summary>Checks the cart against the checkout rules and tells the caller what to do next.</summary>
    /// <returns>A question for the cashier, or <c>Ready</c> with the cheque's amount and details.</returns>
    /// <exception cref="CheckoutRefusedException">When the bill may not be checked out.</exception>
    public static CheckoutDecision Evaluate(PosTill till, bool mayGiveDiscount, bool chequeModule,
        CheckoutAnswers answers, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(till);
        ArgumentNullException.ThrowIfNull(answers);
        var cart = till.Cart;
        var before = cart.State;

        // An empty cart is refused, whatever is in the payment box.
        if (before.IsEmpty) throw new CheckoutRefusedException("cart_empty", "Cart is empty!");

        // Without discount rights, every line must sell at the till's own rate and carry no discount.
        if (!mayGiveDiscount && before.Items.Any(i =>
                !AtTheTillsOwnRate(i, till.SaleType, before.BookingRates, CartScope.Retail) ||
                i.Discount > 0m)) throw new CheckoutRefusedException(
                    "prices_changed", TamperMessage);

        // A cash bill with nothing entered is paid in full. A short cash payment is refused.
        if (till.SaleType == "Cash")
        {
            if (before.PaidAmount <= 0)
            {
                // Nothing entered on a cash bill means it was paid exactly, so the paid amount
                // becomes the grand total.
                cart.SetPaidAmount(before.GrandTotal);
            }
            else if (before.PaidAmount < before.GrandTotal)
            {
                throw new CheckoutRefusedException(
                    "cash_underpaid", "Cash sale: paid amount cannot be less than total.");
            }
        }

        // Over-payment becomes advance on the customer's account. A walk-in has no account to hold it.
        var overpaid = before.PaidAmount - before.GrandTotal;
        // A tolerance of 0.009 ignores sub-paisa differences, so 100.005 paid on a 100.00 bill is
        // not an over-payment.
        if (overpaid > 0.009m)
        {
            if (till.CustomerId is null)
            {
                throw new CheckoutRefusedException(
                    "walk_in_overpaid",
                    $"Paid {LegacyFormatters.Currency(before.PaidAmount, symbol)} on a " +
                    $"{LegacyFormatters.Currency(before.GrandTotal, symbol)} bill. " +
                    "Select a customer to hold the extra as advance, or correct the amount.");
            }

            // Without the cashier's consent the bill pauses, and it is evaluated again with
            // KeepAsAdvance set.
            if (!answers.KeepAsAdvance)
            {
                return new CheckoutDecision.ConfirmAdvance(
                    before.GrandTotal, before.PaidAmount, overpaid,
                    "More than the bill",
                    $"Bill is {LegacyFormatters.Currency(before.GrandTotal, symbol)} and " +
                        $"{LegacyFormatters.Currency(before.PaidAmount, symbol)} is being paid.",
                    $"{LegacyFormatters.Currency(overpaid, symbol)} extra",
                    "Keeping it puts that much advance on their khata, and it comes off their next bill by " +
                        "itself.");
            }
        }

        // A partial sale needs an amount being paid.
        if (till.SaleType == "Partial" && before.PaidAmount <= 0)
        {
            throw new CheckoutRefusedException(
                "partial_unpaid", "Partial sale: please enter the amount being paid.");
        }

        // Credit and partial sales leave a balance, and the balance needs a customer to go to.
        if (till.CustomerId is null && till.SaleType != "Cash")
        {
            // opensCustomerPicker tells the caller to offer a customer picker rather than only showing the
            // message.
            throw new CheckoutRefusedException(
                "customer_required",
                till.SaleType == "Credit"
                    ? "A credit sale needs a customer — who is it billed to?"
                    : "A partial payment needs a customer — whose account does the balance go to?",
                opensCustomerPicker: true);
        }

        // A named customer's credit limit is checked against the bill's balance.
        if (till.Customer is { } customer)
        {
            // A non-null result is the refusal message itself, and it is shown to the cashier as
            // given.
            if (CreditLimits.RetailSale(customer, cart.State.Balance) is { } limit)
            {
                throw new CheckoutRefusedException("credit_limit", limit);
            }
        }

        // With the cheque module off, a cheque bill falls back to cash.
        if (!chequeModule && before.PaymentMode == "Cheque")
        {
            // This changes the till, so the state read after this point sees the bill as cash.
            cart.SetPaymentMode("Cash");
        }

        // The state is read again because the cheque fallback above may have switched the payment
        // mode to cash.
        var after = cart.State;
        if (chequeModule && after.PaymentMode == "Cheque"
            && after.PaidAmount > 0.009m)
        {
            // A cheque needs a customer whose account it settles when it clears.
            if (till.CustomerId is null)
            {
                throw new CheckoutRefusedException(
                    "cheque_needs_customer",
                    "A cheque needs a customer — whose khata does it settle when it clears?",
                    opensCustomerPicker: true);
            }

            // Without the cheque's details, the bill pauses to ask for them.
            if (answers.Cheque is null)
            {
                // Only a payment above 0.009 reaches here, so a cheque is never asked for on a
                // bill with nothing paid.
                return new CheckoutDecision.AskCheque(after.PaidAmount, till.CustomerName);
            }

            var paid = after.PaidAmount;
            // The cheque's amount is taken off the paid amount, so the cash side records nothing
            // and the cheque is carried only by Ready.
            cart.SetPaidAmount(0m);

            return new CheckoutDecision.Ready(paid, answers.Cheque);
        }

        // No cheque is involved, so the cheque amount is zero and there are no details.
        return new CheckoutDecision.Ready(0m, null);
    }
}

/*
 * Decides whether the till's wholesale cart can be charged by running checks in a fixed order:
 * empty cart, party chosen, rates, cash payment, overpayment, partial payment, credit limit,
 * cheque details. A failed check throws CheckoutRefusedException with a code and message. A check
 * that needs an answer returns ConfirmAdvance or AskCheque, and the caller calls again with the
 * answer filled in. Only when every check passes does it build a WholesaleBillDraft from the cart
 * state and party. It can change the till: it fills the paid amount on a cash bill and refreshes
 * the party.
 */
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// The wholesale checkout lifecycle, without the screen. Takes the till's cart
/// and answers come Charge or more questions — accept a bill larger than the
/// cart, ask for the cheque's details — and returns either a decision or a draft
/// ready to file. The screen keeps the rest: the draft, the reads, the filing.
/// </summary>
public static class WholesaleCheckoutGate
{
    public const string PartyRequiredMessage = "Who is this bill for? Select a shop or supplier.";
    public const string TamperMessage = "Rates were changed. Only a Store Manager or Admin can give a discount.";
    public const string CashShortMessage = "Cash bill: paid amount cannot be less than the total.";
    public const string PartialUnpaidMessage = "How much was received? Enter the paid amount.";

    /// <summary>
    /// readShop fetches the shop by party id so the credit check uses its current limit. symbol is
    /// used only in the overpayment text, and chequeModule turns the cheque step on.
    /// </summary>
    public static WholesaleDecision Evaluate(WholesaleTill till, bool mayGiveDiscount, CheckoutAnswers answers,
        Func<long, QuavaRix.Domain.Parties.Shop?> readShop, string symbol = "Rs.", bool chequeModule = false)
    {
        ArgumentNullException.ThrowIfNull(till);
        ArgumentNullException.ThrowIfNull(answers);
        ArgumentNullException.ThrowIfNull(readShop);

        var cart = till.Cart;
        var snapshot = cart.State;
        if (snapshot.IsEmpty) return new WholesaleDecision.Ignored();
        if (till.Party is null) throw new CheckoutRefusedException("party_required", PartyRequiredMessage);
        // Without discount rights, a single line away from the till's own rate for this sale type,
        // or carrying a line discount, refuses the whole bill.
        if (!mayGiveDiscount && snapshot.Items.Any(i =>
                !CheckoutGate.AtTheTillsOwnRate(i, till.SaleType, snapshot.BookingRates, CartScope.Wholesale)
                || i.Discount > 0))
        {
            throw new CheckoutRefusedException("prices_changed", TamperMessage);
        }

        if (till.SaleType == "Cash")
        {
            // A cash bill with nothing paid counts as paid in full, and the state is read again so
            // later steps see it. The 0.001 tolerance absorbs rounding: with a total of 500, a
            // payment of 499.9995 passes but 499.99 is refused.
            if (snapshot.PaidAmount <= 0)
            {
                cart.SetPaidAmount(snapshot.GrandTotal);
                snapshot = cart.State;
            }
            else if (snapshot.PaidAmount < snapshot.GrandTotal - 0.001m)
            {
                throw new CheckoutRefusedException("cash_underpaid", CashShortMessage);
            }
        }

        // Paying more than the bill is common with shopkeepers, so it is an
        // answer, not a refusal.
        var overpaid = snapshot.PaidAmount - snapshot.GrandTotal;
        // With a total of 1000 and 1200 paid, overpaid is 200. The till asks unless KeepAsAdvance
        // is already set; if it is, the draft carries a balance of -200.
        if (overpaid > 0.001m && !answers.KeepAsAdvance)
        {
            return new WholesaleDecision.ConfirmAdvance(snapshot.GrandTotal, snapshot.PaidAmount, overpaid,
                "More than the bill",
                $"Bill is {QuavaRix.Core.LegacyFormatters.Currency(snapshot.GrandTotal, symbol)}"
                    + $" and {QuavaRix.Core.LegacyFormatters.Currency(snapshot.PaidAmount, symbol)} is being paid.",
                QuavaRix.Core.LegacyFormatters.Currency(overpaid, symbol) + " extra",
                "Keeping it puts that much advance on their khata, and it comes off their next bill by itself.");
        }

        if (till.SaleType == "Partial" && snapshot.PaidAmount <= 0)
            throw new CheckoutRefusedException("partial_unpaid", PartialUnpaidMessage);

        // With a total of 1000 and 400 paid, the 600 outstanding is checked against the limit.
        // Suppliers skip this check.
        var outstanding = cart.State.GrandTotal - cart.State.PaidAmount;
        if (outstanding > 0.001m && !till.Party.IsSupplier)
        {
            // A bill left open can carry a limit set since it opened.
            var shop = readShop(till.Party.Id);
            // If no shop is found, the party already on the till is checked instead. Since the
            // draft reads till.Party, refreshing it also updates the filed party details.
            var limited = shop is null ? till.Party : QuavaRix.Domain.Parties.WholesaleParty.FromShop(shop);
            till.RefreshParty(limited);
            var refusal = QuavaRix.Domain.Parties.CreditLimits.WholesaleSale(limited, outstanding);
            if (refusal is not null) throw new CheckoutRefusedException("credit_limit", refusal);
        }

        ChequeDetails? chequeDetails = null;
        decimal chequeAmount = 0m;
        if (chequeModule && snapshot.PaymentMode == "Cheque" && snapshot.PaidAmount > 0.001m)
        {
            if (till.Party.IsSupplier)
                throw new CheckoutRefusedException("supplier_cheque",
                    "A cheque from a supplier cannot be tracked in the register — record it as a bank transfer once it has cleared.");

            if (answers.Cheque is null)
                return new WholesaleDecision.AskCheque(snapshot.PaidAmount, till.Party.Name);

            chequeDetails = answers.Cheque;
            chequeAmount = snapshot.PaidAmount;
        }

        var party = till.Party;
        // A cheque payment is filed as unpaid with no account. With a 1000 cheque on a 1000 bill,
        // PaidAmount is 0, Balance is 1000 and ChequeAmount is 1000.
        var paid = chequeDetails is null ? snapshot.PaidAmount : 0m;
        var draft = new WholesaleBillDraft
        {
            PartyType = party.Type,
            PartyId = party.Id,
            PartyName = party.Name,
            PartyPhone = party.Phone,
            PartyAddress = party.Address,
            SaleDate = snapshot.BackDate,
            Subtotal = snapshot.Subtotal,
            Discount = snapshot.Discount,
            Tax = snapshot.TotalTax,
            Total = snapshot.GrandTotal,
            PaidAmount = paid,
            Balance = snapshot.GrandTotal - paid,
            PaymentMode = snapshot.PaymentMode,
            AccountId = chequeDetails is null ? snapshot.AccountId : null,
            SaleType = till.SaleType,
            Notes = till.ReceivedByNote,
            Items = snapshot.Items.Select(i => i.ToSaleLine()).ToList(),
        };
        return new WholesaleDecision.Ready(draft, chequeAmount, chequeDetails);
    }
}

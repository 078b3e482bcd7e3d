namespace QuavaRix.Domain.Banking;

/// <summary>
/// A bank transaction's origin (<c>bank_transactions.source_type</c>) — the
/// same words build 7 wrote into <c>BankAmount.SourceType</c>. The source
/// row id lives on the transaction itself, so one source can have several money
/// movements, or its movement can move between accounts, without losing its link.
/// </summary>
public static class BankSourceTypes
{
    /// <summary>
    /// Stored source_type words; existing rows keep these exact strings, so the values must not
    /// change.
    /// </summary>
    public const string Sale = "sale";

    public const string WholesaleSale = "wholesale_sale";

    public const string Recovery = "recovery";

    public const string Loan = "loan";

    public const string Purchase = "purchase";

    public const string SupplierPayment = "supplier_payment";

    public const string Expense = "expense";

    public const string DayBook = "day_book";

    /// <summary>
    /// A party-settlement journal row that carries no cheque and no expense —
    /// the extra money a Supplier/Customer STATEMENT records, or a settlement
    /// withdrawn from an account. The money lands in the shop's till, not at a
    /// bank, so build 7's summary puts it into neither the cash nor the bank
    /// total it is NET of, and build 7's Accounts ledger does not show it as
    /// a bank line either. Settlements arrive in cash (supplier_payments /
    /// recoveries), cheque (cheques), or as an expense (expenses) — none of
    /// which is this type — so everything booked here is the residual, and
    /// every amount typed at the till stays in the bank balance. Customer
    /// write-offs are not stored: the residual is charged to the customer's
    /// own ledger (<c>shop_recoveries.inline_settlements</c>), where cash,
    /// inline cheques, and this residual net out as the same money — never a
    /// separate shop expense, and never put back into the Expense report.
    /// </summary>
    public const string ShopPayment = "shop_payment";
}

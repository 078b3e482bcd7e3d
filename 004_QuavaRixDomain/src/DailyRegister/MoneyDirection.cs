using QuavaRix.Core;
using static QuavaRix.Domain.Sales.SaleTypes;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// Which side of the till a day-book transaction falls on — build 7's
/// DayBookDirectionMode.
///
/// <para><b>The three values are not interchangeable, and the middle one is the
/// trap.</b> <see cref="Khata"/> is "sold on credit": the column is labelled
/// "Khata" and the shape selector is word-for-word build 7's
/// "Cash + khata=khata", because to the person using the till a credit sale IS
/// khata — money due, not money to count. It must NOT be folded into
/// <see cref="Out"/> because the report's KPI strip splits the two: build 7
/// showed "paid out" and "khata", and the shift must still close on hand.
/// The DB's TransactionType vocabulary (In/Out/Khata) is the same trio under
/// its other name and is the proof that Out and Khata were never one bucket.
/// </para>
///
/// <para>The register's own column heading is build 7's shop-wide "Context / Meaning"
/// vocabulary, mapped onto the same three values:
/// "Cash Out" holds both money-out family labels — actual Cash
/// (<see cref="Expense"/>) AND Supplier — so a supplier withdrawal still lands
/// under <see cref="Out"/>; "Credit" is <see cref="Khata"/>; and "Cash In"
/// joins the three in-family labels (payments and recoveries).</para>
/// </summary>
public enum MoneyDirection
{
    /// <summary>Money into the shop's own till — a payment or a recovery received.</summary>
    In,

    /// <summary>Money out of the till — a real Expense or a Supplier payment.</summary>
    Out,

    /// <summary>
    /// A CREDIT SALE (<see cref="Credit"/>): a sale on khata plus the sale's
    /// own `khata_transactions` charge — the day-book transaction type word.
    /// Money due, not money out; a shift can net on hand at zero while still
    /// holding one of these. The sale's cash leg charges payment-channel
    /// revenue exactly like a credit/mixed wholesale sale (build 7's
    /// `CashPaidAmount`), so a mixed sale counts on BOTH sides.
    /// </summary>
    Khata,
}

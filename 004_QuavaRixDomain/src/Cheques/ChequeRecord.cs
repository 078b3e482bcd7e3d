using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Audit;
using static QuavaRix.Domain.Access.UserAccount;
using Npgsql;
namespace QuavaRix.Domain.Cheques;

/// <summary>
/// Who the cheque is payable to: <see cref="Customer"/> is money owed to the
/// shop by a customer; <see cref="Shop"/> is money the shop owes to a supplier.
/// The two drive whether settling the cheque books money in (a customer cash in)
/// or money out (payment raised against the shop).
/// </summary>
public static class ChequeParty
{
    /// <summary>
    /// The party decides the cheque's direction when it settles: Customer books money in, and Shop
    /// books money out.
    /// </summary>
    public const string Customer = "customer";

    public const string Shop = "shop";
}

/// <summary>
/// How a cheque is cleared: <see cref="Cash"/> by handing over money,
/// <see cref="Account"/> into a shop account, or <see cref="Endorsed"/> by
/// back-to-back — signed over and passed to the supplier as the payment, moving
/// nothing through the shop's cash or bank.
/// </summary>
public static class ChequeSettlement
{
    public const string Cash = "cash";

    public const string Account = "account";

    /// <summary>
    /// An endorsed cheque moves no cash or bank money, so settling it should book no till or
    /// account movement.
    /// </summary>
    public const string Endorsed = "endorsed";
}

/// <summary>
/// Where the cheque came from: inline with a sale, recovery, payment,
/// wholesale sale, or advance booking.
/// </summary>
public static class ChequeSource
{
    /// <summary>
    /// Stored source words; they must keep matching the values already written to cheque rows.
    /// </summary>
    public const string Sale = "sale";

    public const string Recovery = "recovery";

    public const string Payment = "payment";

    public const string WholesaleSale = "wholesale_sale";

    public const string Booking = "booking";
}

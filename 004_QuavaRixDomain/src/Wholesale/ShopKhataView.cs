namespace QuavaRix.Domain.Wholesale;

using System;
using QuavaRix.Core;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;

/// <summary>
/// The shop khata's display text, kept apart from any screen so a view
/// model and a test can both reach it: the list's one-line ledger, the
/// two titles, the money lines, the khata table's money cells, and the way
/// amounts are typed.
/// </summary>
public static class ShopKhataView
{
    public static string ListSubtitle(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);

        // A zero balance reads as "Clear".
        return WholesaleTill.BalanceLabel(shop.Balance, "Clear");
    }

    public const string EmptyPrompt = "Pick a shop to see its khata";
    public const string EmptyKhata = "Nothing on this khata yet.";
    public const string NoShops = "No shops yet.";

    public static string ReceiveHeader(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);

        // Only a positive balance, which the shop owes, is shown; zero or credit shows the name
        // alone.
        return shop.Balance > 0m
            ? shop.ShopName + " owes " + LegacyFormatters.Currency(shop.Balance, "Rs.")
            : shop.ShopName;
    }

    public static string PayHeader(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);

        // A negative balance means the shop is owed; it is shown as a positive amount, so -1,200
        // reads as "is owed Rs. 1,200".
        return shop.Balance < 0m
            ? shop.ShopName + " is owed " + LegacyFormatters.Currency(Math.Abs(shop.Balance), "Rs.")
            : shop.ShopName;
    }

    public const string TwoWayNote = "Also a supplier — one khata, netted both ways";

    public static string PaidMessage(decimal amount, string shopName) =>
        "Paid " + LegacyFormatters.Currency(amount, "Rs.") + " to " + shopName;

    public static string ReceivedMessage(decimal amount, string shopName) =>
        "Received " + LegacyFormatters.Currency(amount, "Rs.") + " from " + shopName;

    public static string ChequeFiledMessage(decimal amount, string shopName) =>
        $"Cheque for {LegacyFormatters.Currency(amount, "Rs.")} from {shopName} "
        + "filed in the cheque register. The khata moves when it clears.";

    public static string HeaderDetail(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);

        string?[] parts = [shop.ProprietorName, shop.Area, shop.Phone];

        // Null or empty parts are dropped so no doubled separators appear; whitespace-only parts
        // are kept here, unlike on the slip.
        return string.Join("  |  ", Array.FindAll(parts, part => !string.IsNullOrEmpty(part)));
    }

    public static string SlipDetail(Shop shop)
    {
        ArgumentNullException.ThrowIfNull(shop);

        string?[] parts = [shop.ProprietorName, shop.Area];

        // The slip drops whitespace-only parts too and leaves out the phone.
        return string.Join(" · ", Array.FindAll(parts, part => !DartText.IsBlank(part)));
    }

    public static string BalanceTile(ShopStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        // A shop that is also a supplier reads as a net position.
        return statement.Purchases is not null ? "Net balance" : "Outstanding";
    }

    /// <summary>
    /// The money cell exactly as the khata table prints it: a dash for a
    /// zero, and an absolute value otherwise.
    /// </summary>
    public static string AmountCell(decimal amount) =>
        amount == 0m ? "—" : LegacyFormatters.Currency(Math.Abs(amount), "Rs.");

    /// <summary>
    /// A typed amount, read the way the till reads one; the caller refuses
    /// a zero rather than posts it.
    /// </summary>
    public static decimal ParseAmount(string? text) => TillNumbers.ParseAmount(text);
}

using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Domain.Transfers;

/// <summary>
/// The refusals a transfer step gives, and the quantity text the transfer screens show.
/// </summary>
public static class TransferRules
{
    /// <summary>A refusal to throw: the code names the rule, the message is shown as it is.</summary>
    public static DomainException Refuse(string code, string message) => new(code, message);

    public static string BranchClosed(string name) =>
        $"{name} is closed, so it cannot be sent stock. Choose another branch.";

    public static string QuantityAboveZero(string name) =>
        $"Enter a quantity above 0 for {name}.";

    public static string BelowZero(string name) =>
        $"The quantity received for {name} cannot be below 0.";

    public static string MoreThanSent(string name, decimal sent) =>
        $"Only {Qty(sent)} of {name} was sent, so no more than that can be received.";

    /// <summary>A quantity as the screens write it: up to three decimals, no trailing zeros.</summary>
    public static string Qty(decimal quantity) =>
        Math.Round(quantity, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
}

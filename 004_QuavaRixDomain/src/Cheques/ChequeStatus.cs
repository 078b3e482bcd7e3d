/*
 * Holds the stored status strings, their full list and the labels shown for them.
 */
namespace QuavaRix.Domain.Cheques;

public static class ChequeStatus
{
    public const string InHand = "in_hand", Cleared = "cleared", Bounced = "bounced", Endorsed = "endorsed";

    public static readonly IReadOnlyList<string> All = [InHand, Cleared, Bounced, Endorsed];

    /// <summary>
    /// An unknown status is returned as its own label. Endorsed shows as "Given to supplier".
    /// </summary>
    public static string Label(string status) => status switch
    {
        InHand => "In hand",
        Cleared => "Cleared",
        Bounced => "Bounced",
        Endorsed => "Given to supplier",
        _ => status,
    };
}

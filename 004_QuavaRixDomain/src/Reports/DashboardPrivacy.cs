using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// The "Hide figures" privacy control. A person switching sides with
/// the owner's phone in hand hides the money at the touch of one toggle, instead of
/// switching the account off and back on. Money is hidden when the signed-in user
/// may not see it, and hidden on choice even for users who can.
/// </summary>
public static class DashboardPrivacy
{
    /// <summary>The preference that remembers the choice across launches.</summary>
    public const string PreferenceKey = "dashboard_figures_hidden";

    /// <summary>Every money figure that a hidden dashboard masks.</summary>
    public static readonly IReadOnlyList<string> MoneyTiles =
    [
        "Today's Sales", "Cash Sales", "Credit Sales",
        "Pending Recovery", "Stock Value", "Supplier Payable",
    ];

    /// <summary>Are the figures masked? Always true when the user is denied funds.</summary>
    public static bool MaskFigures(Permissions permissions, UserAccount? user, bool figuresHidden)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Lacking the permission masks the figures whatever the stored choice, so a denied user
        // can never unmask them.
        return !permissions.Can(user, AppAction.ViewFinancials) || figuresHidden;
    }

    /// <summary>Does this user get to press the eye?</summary>
    public static bool ShowsEye(Permissions permissions, UserAccount? user)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Only users who may see the money get the toggle, since for anyone else masking is forced
        // and a press would change nothing.
        return permissions.Can(user, AppAction.ViewFinancials);
    }

    /// <summary>The eye's tooltip — it names what a press will do.</summary>
    public static string EyeTooltip(bool figuresHidden)
        => figuresHidden ? "Show the money figures" : "Hide the money figures";

    /// <summary>
    /// The stored preference, defaulting to shown — the shop has always opened with the
    /// dashboard showing, so a reinstall changes nothing for the owner.
    /// </summary>
    public static bool Restore(bool? stored) => stored ?? false;
}

/// <summary>One number shown on the dashboard.</summary>
public sealed record KpiTile(
    string Title, string Value, string Subtitle, string Tone, bool IsMoney,
    AppAction? Destination, string? Route, bool Tappable);

/// <summary>A product row on the low-stock and expiry lists.</summary>
public sealed record AlertRow(long ProductId, string Name, string Pill, bool Danger);

using QuavaRix.Core;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// Where the Delete button shows, what it asks, what it refuses, and which tables it
/// removes. Ported from <c>customers_supplier.dart :: _deletePartyPermanently</c>,
/// which inlined all of this in the page.
/// </summary>
public static class PartyDeleteRules
{
    /// <summary>The Dart message <c>DeletePartyResult.message</c> carries when the
    /// party goes.</summary>
    public const string Deleted = "Deleted. Stock from those bills is back in inventory.";

    /// <summary>
    /// The Dart message <c>DeletePartyResult.message</c> carries when the row
    /// vanished between the preview and the delete. Defined beside the others so
    /// the view does not carry a bare string.
    /// </summary>
    public const string Missing = "That record no longer exists.";

    /// <summary>
    /// Shown when several branches share the catalogue. Branches are deliberately
    /// unsynced, so each branch keeps its own copy of these tables; a permanent
    /// delete only removes the rows on THIS device and the others would keep a
    /// full copy indefinitely. Soft-deleting (which does sync) is the safe path.
    /// </summary>
    public const string SeveralBranchesRefusal =
        "This shop has several branches, so customers, shops and suppliers cannot be "
        + "deleted: their bills belong to different branches' books.";

    public const string SwitchedOff = "Permanent delete is switched off in Settings.";

    public const string NameMismatch = "Type the name exactly as shown to confirm.";

    public const string StockNote =
        "Stock from these bills goes back onto the shelf, so your inventory stays correct. "
        + "Everything else about this party is gone for good — it will not be in any report "
        + "or register afterwards.";

    /// <summary>The preconditions the view must also enforce before offering the
    /// button: the settings switch and the action.</summary>
    public static bool ShowsButton(ShopSettings settings, UserAccount? user, Permissions permissions)
    {
        // Settings and permissions must be supplied. A null user is passed on to the permission
        // check rather than rejected here.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(permissions);
        // Both the switch and the DeleteParty permission are required. Either one alone hides the
        // button.
        return settings.PermanentDeleteEnabled && permissions.Can(user, AppAction.DeleteParty);
    }

    /// <summary>
    /// Trim and lower-case then exact — the same normalisation the Dart dialog used
    /// before comparing.
    /// </summary>
    public static bool NameMatches(string typed, string name) =>
        string.Equals(
            DartText.Trim(typed).ToLowerInvariant(),
            DartText.Trim(name).ToLowerInvariant(),
            StringComparison.Ordinal);

    /// <summary>
    /// The kind is shown through its label, so the title reads "customer" or "supplier" rather than
    /// the raw kind string.
    /// </summary>
    public static string Title(string kind) => $"Delete this {PartyKinds.Label(kind)} permanently?";

    /// <summary>The counts block, one bullet per non-empty line, in the Dart order:
    /// bills, returns, bookings, khata entries, balance.</summary>
    public static IReadOnlyList<string> Lines(PartyDeletePreview p, string symbol = "Rs.")
    {
        // A null preview throws instead of producing an empty list.
        ArgumentNullException.ThrowIfNull(p);

        // Bills and khata entries are always listed, even when they are zero. Returns and bookings
        // appear only when they are positive.
        var lines = new List<string> { $"{p.Bills} bills" };
        if (p.Returns > 0) lines.Add($"{p.Returns} returns");
        if (p.Bookings > 0) lines.Add($"{p.Bookings} bookings");
        lines.Add($"{p.LedgerEntries} khata entries");
        // The balance line is skipped under the same threshold as HasBalance, so a rounding
        // remainder never shows.
        if (p.HasBalance)
        {
            // A positive balance means the party owes the shop. A negative one is shown as its
            // absolute value with the direction reversed, so -250 reads as 250 you owe them.
            lines.Add(p.Balance > 0
                ? LegacyFormatters.Currency(p.Balance, symbol) + " they owe you"
                : LegacyFormatters.Currency(Math.Abs(p.Balance), symbol) + " you owe them");
        }
        return lines;
    }

    /// <summary>The money-language warning shown only when there is an advance to
    /// lose. Null otherwise.</summary>
    public static string? HeldAdvanceWarning(PartyDeletePreview p, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(p);
        // The warning is null whenever HasHeldAdvance is false, including for negative advances.
        if (!p.HasHeldAdvance) return null;
        return $"{LegacyFormatters.Currency(p.HeldAdvance, symbol)} is still held against goods "
             + "this customer has paid for and not collected. Deleting them destroys that "
             + "record, and there is no account left to return the money to.";
    }

    /// <summary>The red note shown when the party is linked; deletion is refused and
    /// the dialog's accept button is disabled.</summary>
    public static string? LinkedNote(PartyDeletePreview p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The note is null only when there is no linked partner name. An empty partner name still
        // produces the refusal.
        return p.LinkedPartyName is { } partner ? LinkedRefusal(p.Name, partner) : null;
    }

    public static string LinkedRefusal(string name, string partner) =>
        $"{name} is linked with {partner} and they share one khata. It cannot be deleted "
        + "permanently, because the shared history cannot be split.";

    /// <summary>The dialog's confirmation field label.</summary>
    public static string ConfirmLabel(PartyDeletePreview p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The quoted name is the original one, not normalised. NameMatches ignores case and
        // surrounding whitespace when checking what was typed.
        return $"Type \"{p.Name}\" to confirm";
    }
}

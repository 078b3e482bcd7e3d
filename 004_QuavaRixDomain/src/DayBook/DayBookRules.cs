using QuavaRix.Core;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.DayBook;

/// <summary>What the shopkeeper is shown: the words and the first figures that run through them. Pure; the numbers and the account are added by the caller.</summary>
public static class DayBookRules
{
    /// <summary>The headline of an open day: cash should be in the drawer.</summary>
    public const string HeadlineOpen = "Drawer should hold";

    /// <summary>The headline of a closed day that balances.</summary>
    public const string HeadlineMatched = "Counted and matched";

    /// <summary>The headline of a closed day that is short.</summary>
    public const string HeadlineShort = "Cash is short";

    /// <summary>The headline of a closed day that is over.</summary>
    public const string HeadlineOver = "Cash is over";

    /// <summary>The caption beneath the readout of an open day.</summary>
    public const string CaptionOpen = "Cash that should be in the drawer right now";

    /// <summary>The caption beneath the readout of a closed day.</summary>
    public const string CaptionClosed = "Expected in the drawer at close";

    /// <summary>Said when the drawer holds less than the day's bills account for.</summary>
    public const string AdviceShort = "Less cash in the drawer than the bills account for. Check for a payment taken without a bill, or cash removed without an expense entry.";

    /// <summary>Said when the drawer holds more than the day's bills account for.</summary>
    public const string AdviceOver = "More cash than the bills account for. Usually a sale billed as udhaar that was actually paid, or an expense entered twice.";

    /// <summary>The heading of the actions panel on an open day.</summary>
    public const string ActionsTitleOpen = "Closing the day";

    /// <summary>The heading of the actions panel on a closed day.</summary>
    public const string ActionsTitleClosed = "This day is closed";

    /// <summary>The confirmation title before a day is reopened.</summary>
    public const string ReopenTitle = "Reopen this day?";

    /// <summary>The confirmation message before a day is reopened.</summary>
    public const string ReopenMessage = "The counted figure will be cleared and the day can be closed again. The change is recorded.";

    /// <summary>The heading over the drawer breakdown on a shop that keeps its takings separate.</summary>
    public const string DrawersTitle = "Drawers on this day";

    /// <summary>Said above the breakdown.</summary>
    public const string DrawersCaption =
        "Each counter counts and closes its own drawer. The whole shop's line is the shop's day book, which the reports and older QuavaRix read: the drawers added up.";

    /// <summary>The line that belongs to the whole shop rather than to a counter.</summary>
    public const string ShopLine = "Whole shop";

    /// <summary>
    /// Can the picture move forward a day. Today is the last day there is, so the arrow stops there.
    /// </summary>
    public static bool CanGoNext(DateOnly shown, DateOnly today) => shown != today;

    /// <summary>Is the picture showing today.</summary>
    public static bool ShowsToday(DateOnly shown, DateOnly today) => shown == today;

    /// <summary>The words above the readout for a day.</summary>
    public static string Headline(DayBookDay book)
    {
        // An open day has no count yet, so none of the matched, short or over headlines can apply
        // to it.
        if (!book.IsClosed)
        {
            return HeadlineOpen;
        }

        // Balances is checked before the sign of the variance, so the day's own rule for a match
        // wins over the raw difference.
        if (book.Balances)
        {
            return HeadlineMatched;
        }

        // Only a closed day reaches here, and an unbalanced one; a variance of exactly zero that
        // still does not balance falls to over, since only a negative variance reads as short.
        return book.Variance < 0m ? HeadlineShort : HeadlineOver;
    }

    /// <summary>
    /// What the difference is called, which depends on whether the day balanced and, if not, which way it went.
    /// </summary>
    public static string DifferenceLabel(DayBookDay book) =>
        book.Balances ? "Difference" : book.Variance < 0m ? "Short by" : "Over by";

    /// <summary>The number beside the label. Always positive; the label carries the sign.</summary>
    public static decimal DifferenceAmount(DayBookDay book) => Math.Abs(book.Variance ?? 0m);

    /// <summary>What to do about a difference, of which there is always more than one cause. Null when there is nothing to do.</summary>
    public static string? Advice(DayBookDay book)
    {
        // A balanced day has nothing to put right, so the screen shows no advice at all rather
        // than an empty line.
        if (book.Balances)
        {
            return null;
        }

        // A missing variance is read as zero, which lands on the over advice; only a negative
        // variance gives the short advice.
        return (book.Variance ?? 0m) < 0m ? AdviceShort : AdviceOver;
    }

    /// <summary>The note to show on a closed day. Null when there is none worth showing.</summary>
    public static string? ClosingNote(DayBookDay book) =>
        book.IsClosed && !DartText.IsBlank(book.Notes) ? DartText.Trim(book.Notes!) : null;

    /// <summary>
    /// Whether to show cash the day lent, as its own line. It leaves the drawer as an expense does,
    /// so on a day that lent and nothing else it is the whole reason the drawer is short; hiding it
    /// leaves a figure the shopkeeper cannot account for.
    /// </summary>
    public static bool ShowsCashLoans(DayBookDay book) => book.CashLoans > 0.009m;

    /// <summary>
    /// Whether to say today's sales include some sold on udhaar, beside the drawer's figure.
    /// Always said when present, because the difference it explains is the largest there is
    /// between the two.
    /// </summary>
    public static bool ShowsCreditFootnote(DayBookDay book) => book.CreditSales > 0.009m;

    /// <summary>
    /// Whether today sold against an advance an earlier day paid. That money is already in an
    /// earlier day's drawer, so counting it again here is the overstatement this footnote names.
    /// </summary>
    public static bool ShowsAdvanceFootnote(DayBookDay book) => book.HasAdvanceSales;

    /// <summary>
    /// The footnote under today's sales total. It names the money that has not arrived so the two
    /// figures cannot be mistaken for a duplicate.
    /// </summary>
    public static string AdvanceFootnote(string symbol, string formattedAdvance, string formattedTotal) =>
        $"{symbol} {formattedAdvance} of today's {symbol} {formattedTotal} sales was lifted against advances paid earlier. That money was counted on the day it was paid, so it is not counted here.";

    /// <summary>
    /// The footnote under the same figure. Phrased as a fact, not a reproach, because a slow
    /// payer is the normal way a metro udhaar behaves and the user needs the number, not a scolding.
    /// </summary>
    public static string CreditFootnote(string symbol, string formattedAmount) =>
        $"{symbol} {formattedAmount} was sold on udhaar today. That is on the khata, not in the drawer, so it is not counted here.";

    /// <summary>Whether to show money that came into the accounts, as its own line.</summary>
    public static bool ShowsWithoutCashCard(DayBookDay book) => book.BankedIn > 0.009m;

    /// <summary>Whether to show cash banked today, as the drawer's own card. It leaves the drawer as an expense does, and the day cannot balance while it is hidden.</summary>
    public static bool ShowsDepositLine(DayBookDay book) => book.BankDeposit > 0.009m;

    /// <summary>
    /// Whether to show cash paid towards the shop's own bills on this day, as its own line.
    /// It leaves the drawer as an expense does, and the day cannot balance while it is hidden.
    /// </summary>
    public static bool ShowsCashShopPayments(DayBookDay book) => book.CashShopPayments > 0.009m;

    /// <summary>
    /// Whether to show shop bills paid out of an account, as its own line. They leave the accounts
    /// rather than the drawer, so the cash day cannot see them; showing them keeps the day's
    /// accounted figure honest.
    /// </summary>
    public static bool ShowsBankedShopPayments(DayBookDay book) => book.BankedShopPayments > 0.009m;

    /// <summary>Whether to show money lent out of an account on this day, as its own line.</summary>
    public static bool ShowsBankedLoans(DayBookDay book) => book.BankedLoans > 0.009m;

    /// <summary>The net of the day's accounts movement, and the words that say which way it went.</summary>
    public static (string Label, decimal Amount) Net(DayBookDay book) =>
        (book.BankedIn >= book.BankedOut ? "Net into accounts" : "Net out of accounts", Math.Abs(book.BankedIn - book.BankedOut));

    /// <summary>Whether this user may act on a day.</summary>
    public static bool MayAct(Permissions permissions, UserAccount user) =>
        permissions.Can(user, AppAction.CloseDay);

    /// <summary>The reason offered when a user may not act, in the words the shop's rules are written in.</summary>
    public static string NoPermissionText => Permissions.DenialReason(AppAction.CloseDay);

    /// <summary>What a drawer is called on the day book screen.</summary>
    /// <remarks>
    /// With no drawer named, there is a label only when the shop keeps separate drawers. A drawer
    /// that belongs to no counter and is called Shop is the shop's one drawer.
    /// </remarks>
    public static string? DrawerLabel(DrawerScope? drawer, bool shopKeepsSeparateDrawers) =>
        drawer is null ? shopKeepsSeparateDrawers ? "Kept with one drawer for the shop" : null
        : drawer.CounterId is not null || drawer.DrawerId is not null ? drawer.Name + "'s drawer"
        : drawer.Name == "Shop" ? "One drawer for the shop"
        : drawer.Name + "'s drawer";

    /// <summary>The words on a drawer's status chip, and its tone.</summary>
    public static (string Text, string Tone) DrawerStatus(DayBookDay day, bool started)
    {
        // The closed state decides the chip before anything else, so a closed drawer never reads
        // as open or not opened whatever was started.
        if (day.IsClosed)
        {
            if (day.Balances)
            {
                return ("Closed · matched", "success");
            }

            // Short is the danger tone and over only a warning: less cash than the bills is the
            // one worth acting on first.
            return day.Variance < 0m ? ("Closed · short", "danger") : ("Closed · over", "warning");
        }

        // Started separates an open drawer with entries from one nobody has touched yet, which
        // both hold no count.
        return started ? ("Open", "brand") : ("Not opened", "neutral");
    }

    /// <summary>The earliest day the date picker offers.</summary>
    public static readonly DateOnly FirstPickableDay = new(2020, 1, 1);

    /// <summary>
    /// Reads one correcting entry. Blank is zero, not an error; anything else must be a number,
    /// and the sign is meaningful: a plus adds to what the day already holds, a minus is what
    /// takes a genuinely wrong entry back the way it came.
    /// </summary>
    public static decimal ParseAmount(string? text) =>
        decimal.TryParse(DartText.Trim(text), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// The words above the counting box on a day with entries already recorded: what it holds today,
    /// say the counting adds to rather than replaces it, and that a minus number takes an entry back.
    /// <paramref name="soFarLabel"/> differs with the money: "Opening cash so far" for the drawer,
    /// "Cash banked so far" for the one account a day can name.
    /// </summary>
    public static string EntryHint(string soFarLabel, string soFar) =>
        soFarLabel + ": " + soFar + ". This entry is added to it; a minus figure takes back a wrong one.";

    /// <summary>What the counting box opens showing for an amount already recorded: blank when nothing is, whole units otherwise.</summary>
    public static string AmountPrefill(decimal initial) =>
        initial == 0m ? string.Empty : DartText.ToStringAsFixed(initial, 0);

    /// <summary>Reads the counted figure as typed. Blank is not zero: it is not counted.</summary>
    public static decimal? ParseCounted(string? text) =>
        decimal.TryParse(DartText.Trim(text), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>The closing note as it is saved: trimmed, and absent when there is nothing written.</summary>
    public static string? CloseNote(string? text) =>
        DartText.IsBlank(text) ? null : DartText.Trim(text!);

    /// <summary>
    /// The sentence under the counting box: how far the counting was from what the drawer should
    /// hold. Less than one unit either way counts as a match.
    /// </summary>
    public static string CountVerdict(decimal counted, decimal expected, string symbol, Func<decimal, string> format)
    {
        // The format delegate is called on every path except a match, so it is checked up front
        // rather than failing halfway.
        ArgumentNullException.ThrowIfNull(format);
        var difference = counted - expected;
        // Anything under one unit either way is a match, so a counted 999.50 against an expected
        // 1000 reads as matched; a difference of exactly 1.00 does not.
        if (Math.Abs(difference) < 1.0m)
        {
            return "Matches.";
        }

        // The amount passed to format is always positive, with the words carrying the direction:
        // counted 950 against 1000 gives "Short by" and 50.
        return difference < 0m
            ? "Short by " + symbol + " " + format(Math.Abs(difference))
            : "Over by " + symbol + " " + format(difference);
    }
}

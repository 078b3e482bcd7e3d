using System.Text.RegularExpressions;
using QuavaRix.Core;

namespace QuavaRix.Domain.Ledger;

/// <summary>Reads a ledger entry's <c>description</c> and renders it for display: the heading with
/// its item list dropped, the particulars cell, the heading without its reference, and the reference
/// itself.</summary>
public static class LedgerNote
{
    /// <summary>
    /// ECMAScript makes \b and the character classes ASCII-only, so the reference patterns never
    /// match non-ASCII letters or digits.
    /// </summary>
    private const RegexOptions Options = RegexOptions.ECMAScript | RegexOptions.CultureInvariant;

    /// <summary>
    /// Built without ECMAScript, presumably because the pattern has an em dash; it accepts either "
    /// — " or " - " between the reference and the rest.
    /// </summary>
    private static readonly Regex HeadingReference = new("^(?:Sale Invoice|Purchase|Return|Paid (?:on|with bill)):? [A-Za-z0-9\\-/]+ +[—-] +", RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: the first pattern that matches decides, so the anchored heading forms come
    /// before the unanchored "invoice" search.
    /// </summary>
    private static readonly Regex[] ReferencePatterns = [new Regex("^Return:? ([A-Za-z0-9\\-/]+)", Options), new Regex("^Sale Invoice:? ([A-Za-z0-9\\-/]+)", Options), new Regex("^Purchase:? ([A-Za-z0-9\\-/]+)", Options), new Regex("^Paid (?:on|with bill) ([A-Za-z0-9\\-/]+)", Options), new Regex("^Booking ([A-Za-z0-9\\-/]+)", Options), new Regex("\\binvoice ([A-Za-z0-9\\-/]+)", Options)];

    /// <summary>
    /// Anchored, so a counter only counts when it follows the item list directly, as in " +3 more".
    /// </summary>
    private static readonly Regex MoreCounter = new("^ \\+[0-9]+ more", Options);

    /// <summary>The heading with its item list dropped. The list is only removed when the text after
    /// the first " — " starts with the first item; otherwise the trimmed description comes back
    /// unchanged.</summary>
    public static string Headline(string description, IReadOnlyList<string> items)
    {
        string txt = DartText.Trim(description);

        if (txt.Length == 0 || items.Count == 0)
        {
            return txt;
        }

        int idx = txt.IndexOf(" — ", StringComparison.Ordinal);
        if (idx < 0)
        {
            return txt;
        }

        // The offset of 3 is the length of " — ".
        string after = txt.Substring(idx + 3);

        // Ordinal and case-sensitive, so a heading whose item text differs in case keeps its list.
        if (!after.StartsWith(items[0], StringComparison.Ordinal))
        {
            return txt;
        }

        string prefix = txt.Substring(0, idx);
        string tail = TailAfterItems(after, items);

        return tail.Length == 0 ? prefix : $"{prefix} {tail}";
    }

    /// <summary>The remainder of the heading after the item list: skips the first (up to two) items
    /// joined by ", " and a following " +N more" counter.</summary>
    private static string TailAfterItems(string after, IReadOnlyList<string> items)
    {
        int start = 0;
        // With items ["Urea", "DAP", "Seed"] this is "Urea, DAP", the form a heading prints before
        // " +1 more".
        string firstTwo = string.Join(", ", items.Take(2));

        if (after.StartsWith(firstTwo, StringComparison.Ordinal))
        {
            // If only the first item matches, start stays 0 and the item text is kept in the tail.
            start = firstTwo.Length;
        }

        string rest = after.Substring(start);
        Match counter = MoreCounter.Match(rest);

        if (counter.Success)
        {
            // counter.Index is always 0 here because the pattern is anchored, so this just skips
            // the counter.
            start += counter.Index + counter.Length;
        }

        return DartText.Trim(after.Substring(start));
    }

    /// <summary>The particulars column: the items followed by whatever status the heading adds after
    /// its reference. Without items, the heading without its reference, or <paramref name="fallback"/>
    /// when that is empty.</summary>
    public static string Particulars(string description, IReadOnlyList<string> items, string fallback = "—")
    {
        string head = Headline(description, items);

        if (items.Count == 0)
        {
            string? literal = WithoutReference(head);
            // Empty or null both fall back, so a reference-only note shows the fallback.
            return literal is { Length: > 0 } ? literal : fallback;
        }

        string itemList = string.Join(", ", items);
        // Two spaces separate the item list from the status in the output.
        string status = StatusOnly(AfterReference(head), items);

        return status.Length == 0 ? itemList : $"{itemList}  {status}";
    }

    /// <summary>The heading with its reference cut — what the Particulars column keeps once
    /// the number has its own column.</summary>
    public static string WithoutReference(string description)
    {
        string txt = DartText.Trim(description);
        if (txt.Length == 0)
        {
            return txt;
        }

        Match match = HeadingReference.Match(txt);
        if (!match.Success)
        {
            return txt;
        }

        string tail = DartText.Trim(txt.Substring(match.Index + match.Length));
        // If removing the reference leaves nothing, the whole note is kept rather than an empty
        // cell.
        return tail.Length != 0 ? tail : txt;
    }

    /// <summary>The status part of a heading's tail: leading dashes are dropped, a tail starting with
    /// "(" or "·" is kept as is, a tail that only repeats an item name gives "", and a repeated item
    /// name followed by a parenthesis keeps only the parenthesised part.</summary>
    private static string StatusOnly(string tail, IReadOnlyList<string> items)
    {
        string status = DartText.Trim(tail);
        while (status.StartsWith('—') || status.StartsWith('-'))
        {
            status = DartText.Trim(status.Substring(1));
        }

        if (status.Length == 0)
        {
            return string.Empty;
        }

        if (status.StartsWith('(') || status.StartsWith('·'))
        {
            return status;
        }

        foreach (string item in items)
        {
            string lower = item.ToLowerInvariant();
            string statusLower = status.ToLowerInvariant();

            // The item must start with the status, so a status of "ure" on item "Urea" counts as a
            // repeat and gives "".
            if (lower.StartsWith(statusLower, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            int paren = status.IndexOf('(', StringComparison.Ordinal);

            // paren is an index into status, but it is applied to statusLower; ToLowerInvariant
            // keeps the length the same for most text, so the same cut is intended.
            if (paren > 0 && lower.StartsWith(DartText.Trim(statusLower.Substring(0, paren)), StringComparison.Ordinal))
            {
                return DartText.Trim(status.Substring(paren));
            }
        }

        return status;
    }

    /// <summary>The heading after the first matching reference pattern, or "" when none matches.
    /// The patterns are tried in declaration order and the first match wins.</summary>
    private static string AfterReference(string head)
    {
        foreach (Regex pattern in ReferencePatterns)
        {
            Match match = pattern.Match(head);

            if (match.Success)
            {
                return DartText.Trim(head.Substring(match.Index + match.Length));
            }
        }

        return string.Empty;
    }

    /// <summary>The reference the note names, or null when there is none.</summary>
    public static string? Reference(string description)
    {
        string txt = DartText.Trim(description);
        if (txt.Length == 0)
        {
            return null;
        }

        foreach (Regex pattern in ReferencePatterns)
        {
            Match match = pattern.Match(txt);
            if (match.Success)
            {
                // A non-empty trimmed capture ends the search; an empty one lets later patterns
                // try.
                string found = DartText.Trim(match.Groups[1].Value);
                if (found.Length > 0)
                {
                    return found;
                }
            }
        }

        return null;
    }
}

using QuavaRix.Domain.Ledger;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>One running-balance row, put in the words the two ledgers share elsewhere.</summary>
public sealed class StatementRow
{
    public StatementRow(StatementLine line, bool supplier)
    {
        Line = line;
        IsSupplier = supplier;

        // A supplier's bill is shortened to two items while the whole list stays on the tooltip;
        // a customer's bill lists every item.
        var items = line.Items;
        // A supplier's inline text shows at most two names; with five items it shows two and then
        // "+3 more".
        var names = supplier ? items.Take(2) : items;
        // No items gives null rather than an empty string, so the row can carry no items text at
        // all.
        ItemsText = items.Count == 0
            ? null
            : string.Join(supplier ? "   ·   " : ",  ", names)
              + (supplier && items.Count > 2 ? $"   +{items.Count - 2} more" : string.Empty);
        // The tooltip always carries the headline, and then every item on its own line, even when
        // the inline text is cut short.
        Tooltip = items.Count == 0
            ? line.Headline
            : line.Headline + Environment.NewLine + string.Join(Environment.NewLine, items);
    }

    public StatementLine Line { get; }
    public bool IsSupplier { get; }

    /// <summary>The row's day — what the day range filters. A line with no date falls outside
    /// any range that is set.</summary>
    public DateOnly? Day => Line.Entry.TransactionDateValue is { } at ? DateOnly.FromDateTime(at) : null;

    public string DateText => KhataText.DateTime(Line.Entry.TransactionDate);
    public string Headline => Line.Headline;
    public string? ItemsText { get; }
    public string Tooltip { get; }
    public string TagLabel => Line.Tag.Label;
    public string TagTone => KhataText.Tone(Line.Tag.Tone);
    public string DebitText => Line.Debit is { } amount ? Fmt.Money(amount) : "—";
    public string CreditText => Line.Credit is { } amount ? Fmt.Money(amount) : "—";
    public string BalanceText => Fmt.Money(Line.Balance);

    /// <summary>The balance reads like everywhere else — green settled, red or amber while something is owed.</summary>
    public string BalanceTone => Line.Balance <= 0m ? "success" : IsSupplier ? "warning" : "danger";

    /// <summary>The tone of the debit column on each side's ledger.</summary>
    public string DebitTone => IsSupplier ? "warning" : "danger";

    /// <summary>The payment this row stands for, where there is one.</summary>
    public long? PaymentId { get; set; }

    /// <summary>The PR number this row was given — what the row reads and prints.</summary>
    public string? PrNumber { get; set; }

    public bool HasPr => PrNumber is not null;
    /// <summary>
    /// The button offers to add a PR until the row has a number, then to edit it.
    /// </summary>
    public string PrButton => PrNumber is null ? "Add PR" : "Edit";
}

/*
 * Read-only dialog view models that show a customer's promise history. The dialog turns each
 * promise into a row that judges lateness against the same today and adds a credit-score summary
 * line. It closes with a true result that carries no data.
 */
using System.Windows.Input;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>Read-only list of a customer's payment dates.</summary>
public sealed partial class PromiseHistoryDialog : KhataDialog<bool>
{
    private int _score;

    public PromiseHistoryDialog(Customer customer, IReadOnlyList<RecoveryPromise> promises, DateOnly today, int score)
    {
        _score = score;
        Customer = customer;
        // Rows are built once here, in the given order, each holding the same today for its
        // late-or-open check.
        Rows = promises.Select(p => new PromiseHistoryRow(p, today)).ToList();
    }

    public Customer Customer { get; }

    public IReadOnlyList<PromiseHistoryRow> Rows { get; }

    public override string Title => "Payment dates";
    public override string Subtitle => Customer.Name;
    public override string Icon => "history";
    public override double Width => 560;

    public bool IsEmpty => Rows.Count == 0;

    public string ScoreLine => $"Credit score {CreditScore.ChipText(_score)} — {CreditScore.StandingLabel(CreditScore.StandingFor(_score))}. Each missed date costs a point.";

    public override ICommand? Primary => CloseCommand;

    [RelayCommand]
    private void Close() => Complete(true);
}

/// <summary>One line in the payment-date history list.</summary>
public sealed class PromiseHistoryRow
{
    private DateOnly _today;

    public PromiseHistoryRow(RecoveryPromise promise, DateOnly today)
    {
        Promise = promise;
        _today = today;
    }

    public RecoveryPromise Promise { get; }

    public string DueText => Fmt.Date(Promise.DueDate);

    /// <summary>
    /// Kept, Missed and Replaced are final labels; any other status is treated as still open and
    /// shows as Late once the promise is overdue on today.
    /// </summary>
    public string StatusText => Promise.Status switch
    {
        PromiseStatus.Kept => "Kept",
        PromiseStatus.Missed => "Missed",
        PromiseStatus.Replaced => "Replaced",
        _ => Promise.IsOverdueOn(_today) ? "Late" : "Open",
    };

    public string StatusTone => Promise.Status switch
    {
        PromiseStatus.Kept => "success",
        PromiseStatus.Missed => "danger",
        PromiseStatus.Replaced => "neutral",
        _ => Promise.IsOverdueOn(_today) ? "danger" : "info",
    };

    /// <summary>
    /// Zero, as saved when no amount was typed, reads as "no amount said".
    /// </summary>
    public string AmountText => Promise.Amount > 0 ? $"promised {Fmt.Money(Promise.Amount)}" : "no amount said";

    public string? PaidText => Promise.PaidAmount > 0 ? $"paid {Fmt.Money(Promise.PaidAmount)}" : null;

    public string? Note => Promise.Note;

    public string TakenText => $"taken {KhataText.DateTime(Promise.CreatedAt)}";

    /// <summary>
    /// Combines the taken time with the paid text, which is null when nothing was paid.
    /// </summary>
    public string Details => KhataText.Join("  ·  ", TakenText, PaidText);
}

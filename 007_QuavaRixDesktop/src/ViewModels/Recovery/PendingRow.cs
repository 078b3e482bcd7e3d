/*
 * A list-row view model wrapping one customer for the reminder queue. It exposes display strings
 * for name, contact details, balance and any open promise, plus a selectable flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>A debtor queued for reminders, optionally with the open payment date behind the queue position.</summary>
public sealed partial class PendingRow : ObservableObject
{
    private DateOnly? _today;

    public PendingRow(Customer customer, RecoveryPromise? promise = null, DateOnly? today = null)
    {
        Customer = customer;
        Promise = promise;
        _today = today;
    }

    public Customer Customer { get; }
    public string Name => Customer.Name;
    public string Initial => KhataText.Initial(Customer.Name);
    /// <summary>
    /// A blank or missing village or phone shows as a dash, so a customer with no phone reads
    /// "&lt;village&gt; · —".
    /// </summary>
    public string Details => $"{(Customer.Village is { Length: > 0 } village ? village : "—")} · {(Customer.Phone is { Length: > 0 } phone ? phone : "—")}";
    public string BalanceText => Fmt.Money(Customer.Balance);
    public RecoveryPromise? Promise { get; }

    /// <summary>
    /// Null when there is no promise; a note is appended only if it is non-blank after trimming.
    /// </summary>
    public string? PromiseText => Promise is null
        ? null
        : $"Promised {Fmt.Date(Promise.DueDate)}" + ((Promise.Note ?? string.Empty).Trim() is { Length: > 0 } note ? "  ·  " + note : string.Empty);

    /// <summary>
    /// False whenever no promise or no today was given; otherwise the promise itself decides
    /// lateness.
    /// </summary>
    public bool PromiseLate => Promise is not null && _today is { } t && Promise.IsOverdueOn(t);

    [ObservableProperty] private bool _isSelected;
}

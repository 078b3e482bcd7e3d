using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Domain.Payments;
using QuavaRix.Desktop.ViewModels.Purchases;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// One payment choice in the picker, marked when it is the chosen one.
/// </summary>
public sealed partial class MethodOption : ObservableObject
{
    public MethodOption(string method) => Method = method;
    public string Method { get; }
    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Method first, then its own number: one option per offered method, Cash
/// chosen at the start, with the account field kept in step with the choice.
/// </summary>
public sealed partial class MethodPicker : ObservableObject
{
    private readonly bool _chequeModule;

    public MethodPicker(bool chequeModule, AccountField account)
    {
        _chequeModule = chequeModule;
        Account = account;
        // Cash starts selected to match the initial Method value; if Cash is not offered, no
        // option is marked.
        Options = [.. PaymentMethods.Offered(chequeModule).Select(m => new MethodOption(m) { IsSelected = m == "Cash" })];
        // The account field must learn the starting method at construction, since Pick is the only
        // other place that updates it.
        Account.SetMethod(Method);
    }

    public IReadOnlyList<MethodOption> Options { get; }
    public AccountField Account { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Explain))]
    private string _method = "Cash";

    /// <summary>
    /// A cheque posted now is PENDING: no movement yet, it lands in the
    /// Cheque Register instead. Filed straight away only when the Cheques
    /// module is switched off — the one case where no register exists for it
    /// to wait in (lib/pages/purchases_page.dart _chequeDraw).
    /// </summary>
    public bool IsPendingCheque => Method == "Cheque" && _chequeModule;

    /// <summary>
    /// What the choice costs in the numbers, said plainly. Banked methods and
    /// pending cheques do not come out of the cash drawer, so they must be
    /// said, not hidden.
    /// </summary>
    public string? Explain =>
        IsPendingCheque ? "The khata does not move until this cheque clears. You will be asked for its number next, and it goes into the Cheque Register."
        : PaymentMethods.IsBanked(Method) ? "This money will not be counted in the cash drawer at day close, because it did not go into it."
        : null;

    [RelayCommand]
    public void Pick(MethodOption option)
    {
        // A null option leaves the current choice and the account field untouched.
        if (option is null) return;
        Method = option.Method;
        foreach (var candidate in Options) candidate.IsSelected = candidate.Method == option.Method;
        // The pending flag is set before SetMethod so the account field sees both values together
        // when it reacts to the new method.
        Account.IsPendingCheque = IsPendingCheque;
        Account.SetMethod(option.Method);
    }
}

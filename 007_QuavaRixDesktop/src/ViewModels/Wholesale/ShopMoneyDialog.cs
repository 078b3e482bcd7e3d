using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// Record a payment to this shop, or a receipt from them.
///
/// The method is the question that decides where the money lands. Cash hits the
/// shop's till. A bank, card, wallet or online payment lands in a bank account, so it asks
/// which one. Cheque taken in files its details instead, and the khata moves when the
/// cheque clears.
/// </summary>
public sealed partial class ShopMoneyDialog : PosDialog<bool>
{
    private readonly Func<ShopMoneyDialog, bool> _record;
    private readonly ShopMoneyOptions _options;

    /// <summary>The moment the entry reads as being made at: a past date keeps today's clock.</summary>
    [ObservableProperty] private DateTime? _date;

    /// <summary>How the money changed hands. Cash by default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAccount), nameof(TakesCheque), nameof(MethodNote))]
    private string _method = "Cash";

    public ShopMoneyDialog(Shop shop, bool receive,
        Func<ShopMoneyDialog, bool> record, ShopMoneyOptions? options = null)
    {
        Shop = shop;
        IsReceive = receive;
        _record = record;
        // Without options the dialog offers cash only and takes today from the local clock.
        _options = options ?? ShopMoneyOptions.CashOnly(DateOnly.FromDateTime(DateTime.Now));
        // The date starts at today's midnight, and When treats today's date as no back-dating.
        _date = _options.Today.ToDateTime(TimeOnly.MinValue);
        // A receipt offers only what the cheque module allows; a payment offers every method. The
        // first chip starts selected, so it should match the field's "Cash" default.
        Methods = (receive ? PaymentMethods.Offered(_options.ChequeModule) : PaymentMethods.All)
            .Select((m, i) => new MethodChip(m, i) { IsSelected = i == 0 }).ToList();
        // The account choice is built with the starting method and is kept in step by
        // OnMethodChanged afterwards.
        Account = new AccountChoice(_options.Accounts, _options.AutoPost, _method,
            shownDefault: _options.DefaultFor);
    }

    public IReadOnlyList<MethodChip> Methods { get; }

    /// <summary>The bank account an online payment lands in. Pick-only: no account is
    /// created here.</summary>
    public AccountChoice Account { get; }

    /// <summary>True when this entry asks for a cheque's details: taking one in, with the
    /// cheque module on.</summary>
    public bool TakesCheque => IsReceive && Method == "Cheque" && _options.ChequeModule;

    /// <summary>The account list shows only when the entry will move the account's own balance.</summary>
    public bool ShowsAccount => Account.IsShown && !TakesCheque;

    /// <summary>The picked account, null while the list is hidden.</summary>
    public long? AccountId => ShowsAccount ? Account.Reported : null;

    /// <summary>The one line a cheque pick earns: what the entry will do, said in the owner's
    /// words. Every other method says nothing.</summary>
    public string? MethodNote => TakesCheque
        ? "The cheque is filed in the cheque register. The khata moves when it clears."
        : null;

    /// <summary>The earliest date the picker offers.</summary>
    public DateTime FirstDate => ShopKhataService.FirstPickableDate.ToDateTime(TimeOnly.MinValue);

    /// <summary>The newest date accepted: today in the owner's own clock.</summary>
    public DateTime LastDate => _options.Today.ToDateTime(TimeOnly.MinValue);

    /// <summary>The moment to record: a back-dated pick with the current time of day. Null when
    /// no date is picked or the pick is today, and the engine keeps its own clock.</summary>
    public DateTime? When(DateTime now)
    {
        // Null hands the clock back to the engine: nothing picked, or the pick falls on the same
        // calendar day as now.
        if (Date is not { } picked || DateOnly.FromDateTime(picked) == DateOnly.FromDateTime(now))
            return null;
        // A back-dated entry keeps the current time of day, so picking the 3rd at 14:05:09 records
        // the 3rd at 14:05:09; sub-second ticks are dropped.
        return new DateTime(picked.Year, picked.Month, picked.Day, now.Hour, now.Minute, now.Second);
    }

    /// <summary>Clicking a method chip picks that exact method.</summary>
    [RelayCommand]
    public void PickMethod(string? method)
    {
        // Ignores null and any method not on the chips, so Method always names an offered chip.
        if (method is null || Methods.All(m => m.Method != method)) return;
        Method = method;
        // Exactly one chip ends up selected, the one matching the method.
        foreach (var chip in Methods) chip.IsSelected = chip.Method == method;
    }

    /// <summary>Watches the method: the account follows it, and the picked account is
    /// re-read.</summary>
    partial void OnMethodChanged(string value)
    {
        // The account list must follow the method before AccountId is re-read, or the old account
        // would be reported.
        Account.Method = value;
        // AccountId depends on Account's own state, which the generated notifications for Method
        // do not cover.
        OnPropertyChanged(nameof(AccountId));
    }

    /// <summary>True when the business took the money in, false when it paid.</summary>
    public bool IsReceive { get; }

    /// <summary>The shop being paid to or from, and the dialog says which.</summary>
    public Shop Shop { get; }

    public override string Title => IsReceive ? "Money received" : "Money paid";

    public override string Icon => IsReceive ? "hand-coins" : "banknote";

    public override double Width => 480;

    public string Header => IsReceive ? ShopKhataView.ReceiveHeader(Shop) : ShopKhataView.PayHeader(Shop);

    public string AmountLabel => IsReceive ? "Amount received" : "Amount paid";

    public string NoteLabel => IsReceive ? "Note" : "Note (optional)";

    public string SaveLabel => IsReceive ? "Record" : "Save";

    /// <summary>Drawn on screen as the written symbol, prefixed to the amount.</summary>
    public string SymbolLabel => Fmt.CurrencySymbol;

    /// <summary>Cheque number, drawee bank, cheque date: what the register row carries.
    /// The bank is a text column, taken as typed; nothing is matched and none is made.</summary>
    [ObservableProperty] private string _chequeNumber = string.Empty;
    [ObservableProperty] private string _chequeBank = string.Empty;
    [ObservableProperty] private System.DateTime? _chequeDate;

    [ObservableProperty] private string _amount = string.Empty;
    [ObservableProperty] private string _receivedBy = string.Empty;
    [ObservableProperty] private string _note = string.Empty;

    /// <summary>The message the dialog shows under the fields: the refusal in the owner's words.</summary>
    [ObservablePropertyAttribute] private string? _error;

    public decimal Value => ShopKhataView.ParseAmount(Amount);

    [RelayCommand]
    public void Save()
    {
        // Clears the previous refusal so a retry does not show a stale message.
        Error = null;
        try
        {
            // The dialog closes with whatever the record callback returns; a false result still
            // closes it.
            Complete(_record(this));
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            // Only these three kinds become an on-screen message; any other exception escapes the
            // dialog.
            Error = ex.Message;
        }
    }

    public override bool HandleKey(System.Windows.Input.Key key, ModifierKeys modifiers, bool inText)
    {
        // Plain Enter saves even from a text field; Enter with any modifier is left to the caller.
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            Save();
            return true;
        }
        return false;
    }
}

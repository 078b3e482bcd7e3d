using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Returns;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// The RETURN DIALOG — not a Retail-only form: Retail Sale, Wholesale Bill and the Returns
/// tab all open it over their bill. It owns the DRAFT and its sum rule; <see cref="Dialog"/>
/// is the domain side (the host's reads and the save): rows are in the selling unit, and the
/// one real choice is refund by balance or in cash ([SC-018]). One save per confirm.
/// </summary>
public sealed partial class SaleReturnDialog : PosDialog<QuavaRix.Domain.Returns.SaleReturn>
{
    private readonly Func<ReturnDialog, QuavaRix.Domain.Returns.SaleReturn> _record;

    public SaleReturnDialog(ReturnDialog dialog, Func<ReturnDialog, QuavaRix.Domain.Returns.SaleReturn> record)
    {
        Dialog = dialog;
        _record = record;
        Lines = dialog.Lines.Select((l, i) => new ReturnLineRow(this, l, i)).ToList();
    }

    public ReturnDialog Dialog { get; }

    public IReadOnlyList<ReturnLineRow> Lines { get; }

    public override string Title => Dialog.Title;
    public override string Subtitle => Dialog.Subtitle;
    public override string Icon => "undo-2";
    /// <summary>A return is a debit: the warning band.</summary>
    public override string Tone => "warning";
    public override double Width => 760;

    /// <summary>The radio buttons' selected state — <see cref="SelectRefund"/> sets both.</summary>
    public bool IsBalance => Dialog.RefundMode == "Balance";
    public bool IsCash => Dialog.RefundMode == "Cash";
    /// <summary>False when no sale anchor allows balance.</summary>
    public bool BalanceEnabled => Dialog.BalanceEnabled;
    public bool CashEnabled => Dialog.CashEnabled;
    public string BalanceSubtitle => Dialog.BalanceSubtitle;
    public string CashSubtitle => Dialog.CashSubtitle;
    /// <summary>Condition toggle — good goods go back to stock, damaged ones don't.</summary>
    public bool IsGood => Dialog.Restock;
    public bool IsDamaged => !Dialog.Restock;

    public string Reason
    {
        get => Dialog.Reason;
        set { Dialog.Reason = value ?? string.Empty; OnPropertyChanged(nameof(Reason)); }
    }

    public string SummaryHeading => Dialog.SummaryHeading;
    public string SummaryNote => Dialog.SummaryNote;
    public string TotalText => Fmt.Money(Dialog.TotalRefund);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmLabel), nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isSaving;

    [ObservableProperty]
    private string? _error;

    public bool CanConfirm => Dialog.CanConfirm && !IsSaving;
    /// <summary>Save in flight ([SC-102]): disabled so a second click can't re-save.</summary>
    public string ConfirmLabel => IsSaving ? "Processing..." : "Confirm Return";

    /// <summary>The bottom strip's keyboard legend.</summary>
    public string Hint => "Tab: next box  ·  Ctrl+Enter: Confirm Return  ·  Esc: close without returning";

    internal void Recalculate()
    {
        Error = null;
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(CanConfirm));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    public void SelectRefund(string? mode)
    {
        // A null mode falls back to balance.
        Dialog.SelectRefundMode(mode ?? "Balance");
        Error = null;
        OnPropertyChanged(nameof(IsBalance));
        OnPropertyChanged(nameof(IsCash));
        OnPropertyChanged(nameof(SummaryHeading));
    }

    [RelayCommand]
    public void SetRestock(string? restock)
    {
        // Any value except the exact string "false" means restock, including null.
        Dialog.Restock = restock != "false";
        OnPropertyChanged(nameof(IsGood));
        OnPropertyChanged(nameof(IsDamaged));
        OnPropertyChanged(nameof(SummaryNote)); // the no-restock note derives from the flag
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public void Confirm()
    {
        // The command's CanExecute already blocks re-entry, but HandleKey calls Confirm directly,
        // so the flag is rechecked here.
        if (IsSaving)
        {
            return; // double-click guard
        }
        Error = null;
        // Setting IsSaving disables the confirm command and swaps the label before the save runs.
        IsSaving = true;
        try
        {
            // The save runs once per confirm; on success Complete closes the dialog with the saved
            // return.
            var result = _record(Dialog);
            Complete(result);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            Error = ex.Message;
        }
        finally
        {
            // Cleared on both paths so a failed save can be retried.
            IsSaving = false;
        }
    }

    /// <summary>Ctrl+Enter saves only when a return is confirmable — otherwise the error line
    /// says why, and the dialog stays open on the current draft.</summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (key == Key.Enter && modifiers == ModifierKeys.Control)
        {
            if (CanConfirm)
            {
                Confirm();
            }
            else if (!Dialog.CanConfirm)
            {
                Error = "Enter a return quantity for at least one item";
            }
            // Ctrl+Enter is always consumed, even when nothing is saved.
            return true;
        }
        return false;
    }
}

/*
 * Dialog view model that lets the user pick a first and last day and completes with that pair, or
 * null on cancel. Changing either date raises change notices for its display text, for Error and
 * for the Apply command's enabled state, so the view re-checks the range on every edit. Apply and
 * the Enter key both go through CanApply, so neither accepts a missing date or a first day after
 * the last.
 */
using System;
using System.Windows;
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>
/// Pick a closed day range for the sale history. Result is the
/// inclusive range, or <c>null</c> on cancel.
/// </summary>
public sealed partial class DateRangeDialog : PosDialog<(DateTime From, DateTime To)?>
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Error))]
    [NotifyPropertyChangedFor(nameof(FromText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private DateTime? _from;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Error))]
    [NotifyPropertyChangedFor(nameof(ToText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private DateTime? _to;

    /// <summary>
    /// Times of day are dropped so that comparisons and the completed range work on whole days.
    /// Last keeps only the date part of today.
    /// </summary>
    public DateRangeDialog(DateTime from, DateTime to, DateTime today) {
        _from = from.Date;
        _to = to.Date;
        Last = today.Date;
    }

    public override string Title => "Show sales between two dates";
    public override string Icon => "calendar-range";
    public override double Width => 600;

    public string FromText => From is { } d ? Fmt.Date(d) : "—";
    public string ToText => To is { } d ? Fmt.Date(d) : "—";
    public DateTime First => new(2020, 1, 1);
    public DateTime Last { get; }

    /// <summary>Null when the range is apply-able; the validation message otherwise.</summary>
    public string? Error =>
        From is { } f && To is { } t && f > t ? "The first day must be on or before the last day." : null;

    private bool CanApply() => From != null && To != null && Error == null;

    [RelayCommand(CanExecute = nameof(CanApply))]
    public void Apply() => Complete((From!.Value.Date, To!.Value.Date));

    /// <summary>
    /// Enter counts as handled even when the range is invalid, so the key is consumed without
    /// completing the dialog. Any other key returns false.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText) {
        if (key == Key.Enter && modifiers == ModifierKeys.None) {
            if (CanApply()) {
                Apply();
            }
            return true;
        }
        return false;
    }
}

using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Returns;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// One return-list row as the history and the wholesale history show it ([SC-003]):
/// number, date, a subtitle with the returned items, and the total on the right.
/// </summary>
public sealed partial class ReturnsListItem : ObservableObject
{
    public ReturnsListItem(ReturnsListRow row)
    {
        Row = row;
    }

    public ReturnsListRow Row { get; }

    public string Number => Row.Number;

    /// <summary>
    /// A row without a date shows an empty date rather than a placeholder.
    /// </summary>
    public string DateText => Row.Date is { } d ? Fmt.Date(d) : string.Empty;

    /// <summary>The row's subtitle as the feed builds it.</summary>
    public string Subtitle => Row.Subtitle;

    /// <summary>The money the counter owed back, rupee display.</summary>
    public string TotalText => Fmt.Money(Row.Total);

    /// <summary>True while this return's reversal is committing — rows' actions idle (no re-pick).</summary>
    [ObservableProperty]
    private bool _isBusy;
}

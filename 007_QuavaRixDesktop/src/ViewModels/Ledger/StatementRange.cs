using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>The window's own "between these days" filter — the two inputs above the table.
/// Inclusive at both ends: the days picked are days printed.</summary>
public sealed partial class StatementRange : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSet))]
    private DateTime? _from;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSet))]
    private DateTime? _to;

    /// <summary>True once either end is set.</summary>
    public bool IsSet => From is not null || To is not null;

    /// <summary>Whether a day falls inside the range. With no range set every line passes; once
    /// one is set, a line without a day does not.</summary>
    public bool Includes(DateOnly? day)
    {
        // No day set on either end means no filter, so even undated lines pass.
        if (!IsSet)
            return true;
        // Once any end is set, a line without a day cannot be placed and is left out.
        if (day is not { } at)
            return false;
        // Only the date parts are compared, so any time of day on the picked values is ignored and
        // both ends stay inclusive.
        if (From is { } from && at < DateOnly.FromDateTime(from))
            return false;
        return To is not { } to || at <= DateOnly.FromDateTime(to);
    }

    public void Clear()
    {
        From = null;
        To = null;
    }
}

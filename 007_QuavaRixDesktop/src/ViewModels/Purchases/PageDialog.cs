using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// A dialog of the Purchases and Suppliers pages: the back-office dialog, plus the one error line
/// it shows, the save that runs through <see cref="Attempt"/>, and the arrow-key walk of its lists.
/// </summary>
public abstract partial class PageDialog : BackOffice.PageDialog
{
    /// <summary>What went wrong with the last attempt, shown under the form; null when nothing did.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>No save is running.</summary>
    public bool IsIdle => !IsBusy;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(IsBusy)) base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsIdle)));
    }

    /// <summary>Runs a save while the dialog is busy. False, with <see cref="Error"/> set, when it
    /// failed; false as well while another save is still running.</summary>
    protected bool Attempt(Action action)
    {
        if (IsBusy) return false;
        Error = null;
        IsBusy = true;
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The highlighted row after an arrow, Home or End key in a list of <paramref name="count"/> rows.</summary>
    public static int Move(int current, int count, Key key)
    {
        if (count <= 0) return 0;
        var next = key switch
        {
            Key.Up => current - 1,
            Key.Down => current + 1,
            Key.Home => 0,
            Key.End => count - 1,
            _ => current,
        };
        return Math.Clamp(next, 0, count - 1);
    }
}

/// <summary>A dialog that answers with a <typeparamref name="T"/>, or the default when cancelled.</summary>
public abstract class PageDialog<T> : PageDialog
{
    private readonly TaskCompletionSource<T?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<T?> Answer => _answer.Task;

    public override bool IsDone => _answer.Task.IsCompleted;

    public override void Cancel() => _answer.TrySetResult(default);

    protected void Complete(T value) => _answer.TrySetResult(value);
}

/// <summary>Rupee amounts as the purchase screens write them.</summary>
public static class Rs
{
    /// <summary>Whole rupees: "Rs. 1,250".</summary>
    public static string Whole(decimal value) => Support.Fmt.CurrencySymbol + " " + Math.Round(value, MidpointRounding.AwayFromZero).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Rupees with the paisa only when there are any: "Rs. 1,250" or "Rs. 12.50".</summary>
    public static string Tight(decimal value) => Support.Fmt.CurrencySymbol + " " + value.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
}

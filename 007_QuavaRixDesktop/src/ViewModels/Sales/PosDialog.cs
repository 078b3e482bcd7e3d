using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// A question the counter is asked while ringing a sale.
///
/// The dialog is awaited by the command that opened it, so the sale stays
/// exactly where it was while the counter decides.
/// </summary>
public abstract partial class PosDialog : ObservableObject
{
    public abstract string Title { get; }

    /// <summary>True once the question has been answered or withdrawn; the shell
    /// lifts the dialog off the screen when it becomes true.</summary>
    public abstract bool IsDone { get; }

    public virtual string? Subtitle => null;
    public virtual string Icon => "info";

    /// <summary>brand | success | warning | danger, decides the icon's colour.</summary>
    public virtual string Tone => "brand";

    public virtual double Width => 480;

    [RelayCommand]
    private void Dismiss() => Cancel();

    /// <summary>Withdraw the question. Resolves it with the dialog's "no" value,
    /// so awaiting the same helper that opened it does not hang.</summary>
    public abstract void Cancel();

    /// <summary>Let the dialog act on a key before anything else does.</summary>
    public virtual bool HandleKey(Key key, ModifierKeys modifiers, bool inText) => false;

    protected static int Move(int current, int count, Key key)
    {
        // An empty list has no valid position; -1 keeps Enter's range check from picking anything.
        if (count == 0)
        {
            return -1;
        }

        // Clamped at both ends, so Up on the first row and Down on the last stay put instead of
        // wrapping. With 3 rows, Down from 2 stays 2.
        return key == Key.Up ? Math.Max(0, current - 1) : Math.Min(count - 1, current + 1);
    }

    /// <summary>The zero-based index a digit key 1–9 stands for, or null for anything else.</summary>
    protected static int? Digit(Key key) => key is >= Key.D1 and <= Key.D9
        ? key - Key.D1
        : key is >= Key.NumPad1 and <= Key.NumPad9
            ? key - Key.NumPad1
            : null;
}

/// <summary>A dialog that returns an answer rather than only closing.</summary>
public abstract class PosDialog<T> : PosDialog
{
    /// <summary>
    /// Continuations run asynchronously so the awaiting command does not resume inside the key
    /// handler that answered.
    /// </summary>
    private readonly TaskCompletionSource<T?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<T?> Answer => _answer.Task;
    public override bool IsDone => _answer.Task.IsCompleted;

    /// <summary>
    /// TrySet keeps the first answer: a late Cancel after a pick, or a second pick, is ignored.
    /// </summary>
    public override void Cancel() => _answer.TrySetResult(default);

    protected void Complete(T value) => _answer.TrySetResult(value);
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// What the PC still owes. Each entry can be sent off to be filed again or taken off the list.
/// </summary>
public sealed partial class FollowUpsDialog : PosDialog<bool>
{
    public FollowUpsDialog(PosFollowUps store) => Store = store;

    public PosFollowUps Store { get; }

    public ObservableCollection<PosFollowUp> Items => Store.Items;

    public override string Title => "To file";
    public override string Subtitle => "Cheques and payment dates a bill asked for, kept on this PC until they can be filed";

    public override string Icon => "clipboard-list";

    public override string Tone => "warning";

    public override double Width => 640;

    /// <summary>"Try again": asks for the entry to be filed again.</summary>
    [RelayCommand]
    private void Retry(PosFollowUp? item)
    {
        // A null item, as from a row with no data behind it, raises nothing; the dialog only asks,
        // and whoever listens does the filing.
        if (item is not null) RetryRequested?.Invoke(this, item);
    }

    [RelayCommand]
    private void Remove(PosFollowUp? item)
    {
        // Taking the entry off is left to the listener, so the dialog never changes the queue
        // itself.
        if (item is not null) RemoveRequested?.Invoke(this, item);
    }

    [RelayCommand]
    private void Close() => Complete(true);

    public event EventHandler<PosFollowUp>? RetryRequested;
    public event EventHandler<PosFollowUp>? RemoveRequested;
}

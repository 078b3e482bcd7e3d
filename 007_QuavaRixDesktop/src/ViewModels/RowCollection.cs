using System.Collections.ObjectModel;
using System.ComponentModel;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// An <see cref="ObservableCollection{T}" /> that can be given a whole page of rows in one
/// notification. <see cref="ObservableCollection{T}" /> fires one per added item.
/// </summary>
public sealed class RowCollection<T> : ObservableCollection<T>
{
    public RowCollection()
    {
    }

    public RowCollection(IEnumerable<T> rows)
        : base(rows)
    {
    }

    public void ReplaceAll(IEnumerable<T> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // This throws if a CollectionChanged handler is in the middle of changing the collection.
        CheckReentrancy();

        // Items are changed underneath the collection so that no per-row events fire; listeners
        // get a single Reset, plus Count and indexer notices, after everything is in place.
        Items.Clear();
        foreach (T row in rows)
        {
            Items.Add(row);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

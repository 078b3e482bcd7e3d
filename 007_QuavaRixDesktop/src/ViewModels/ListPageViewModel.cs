using System.Collections.Generic;
using System.Threading.Tasks;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The list-page shell shared by the list pages: paging (Page / Prev / Next),
/// a Rows collection and a Meta readout. A page declares its filters as plain
/// properties on its own view model, says how to fetch one page, and inherits
/// the rest.
///
/// HasFilters is left for each page to override: whether a page has filters
/// is a fact this base can keep; how the page talks about them is not.
/// </summary>
public abstract partial class ListPageViewModel<TRow>(AppServices app) : PageViewModel(app)
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<TRow> _rows = [];

    [ObservableProperty] private PageMeta? _meta;

    /// <summary>Where we are, as the server means it (1-based). Reset to 1
    /// whenever the filters change, since page N of a different query is not
    /// the same rows.</summary>
    protected int PageNumber { get; set; } = 1;

    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    /// <summary>Whether clearing the filters would change anything — and
    /// therefore whether "Clear filters" should be offered at all.</summary>
    public virtual bool HasFilters => false;

    protected override async Task OnLoadAsync()
    {
        // Each page fills Rows from inside FetchAsync. Only the returned metadata is stored here,
        // so Meta and Rows stay from the same fetch.
        Meta = await FetchAsync(PageNumber);

        // IsEmpty also hangs on IsLoaded and HasFilters on the page's own properties. Neither is a
        // generated property, so both are raised by hand after every load.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasFilters));
    }

    /// <summary>One page, with the page's current filters. The derived class
    /// knows the typed contract; this base does not, and that is the point —
    /// there is no common Fetch every page could share, only LoadAsync,
    /// Meta and Rows, which is all the shell needs.</summary>
    protected abstract Task<PageMeta> FetchAsync(int page);

    /// <summary>Put every filter back to its default. Override on pages that
    /// have any — the default does nothing, which is right for a page without.</summary>
    protected virtual void ResetFilters()
    {
    }

    protected virtual Task OpenAsync(TRow row) => Task.CompletedTask;

    [RelayCommand]
    private Task Apply()
    {
        // A new filter set starts again at page 1, so the page number is not carried into a
        // different query.
        PageNumber = 1;
        return LoadAsync();
    }

    [RelayCommand]
    private Task Clear()
    {
        // Filters go back to their defaults before the page resets, so the reload asks with the
        // cleared values.
        ResetFilters();
        PageNumber = 1;
        return LoadAsync();
    }

    [RelayCommand]
    private Task Next()
    {
        // Meta is null before the first load, which makes this a no-op. That is also what stops
        // paging past the last page the server reports.
        if (Meta?.HasNext != true)
        {
            return Task.CompletedTask;
        }

        PageNumber++;
        return LoadAsync();
    }

    [RelayCommand]
    private Task Prev()
    {
        if (Meta?.HasPrevious != true)
        {
            return Task.CompletedTask;
        }

        // The server is 1-based. HasPrevious must be false on page 1, or PageNumber could reach 0.
        PageNumber--;
        return LoadAsync();
    }

    [RelayCommand]
    private Task Open(TRow row) => OpenAsync(row);
}

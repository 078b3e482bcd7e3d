using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Reports;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One summary tile shaped for the body's tile repeater.</summary>
public sealed record InspectionTile(string Label, string Value, string Tone, string Glyph);

/// <summary>
/// One movement-history row, with its icon name kebab-cased.
/// </summary>
public sealed record MovementLine(InspectionMovementRow Row, string Glyph);

/// <summary>
/// The back-office Item-Wise Inspection page: a search pane to find and pin
/// one product, then its summary tiles and its stock movement history.
/// </summary>
[Page("itemInspection")]
public sealed partial class ItemInspectionViewModel : BackOffice.BackOfficePage
{
    public ItemInspectionViewModel(AppServices app, BackOfficeData data)
        : base(app, data)
    {
    }

    public override string Title => "Item-Wise Inspection";
    public override string Subtitle => "Select a product to see its full stock history";
    public override string Icon => "search-code";
    public string SearchHint => "Search product by name, company, category...";
    public string EmptyTitle => "Search a product to inspect";
    public string EmptyHint => "See its batches, expiry, and full movement history";

    // Both flags are notified together whenever Selected changes.
    public bool HasSelection => Selected is not null;
    public bool ShowsEmpty => Selected is null;

    /// <summary>True while results are listed and nothing is pinned.</summary>
    public bool ShowsResults => Results.Count > 0 && Selected is null;

    /// <summary>True when a query found nothing and nothing is pinned.</summary>
    public bool ShowsNoMatch => Query.Trim().Length > 0 && Results.Count == 0 && Selected is null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowsEmpty))]
    private Product? _selected;

    [ObservableProperty]
    private ItemInspectionView? _detail;

    /// <summary>Every keystroke refreshes the result rows and the highlight.</summary>
    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<InspectionResult> _results = Array.Empty<InspectionResult>();

    /// <summary>Index of the result the keyboard cursor rests on; -1 when empty.</summary>
    [ObservableProperty]
    private int _highlight = -1;

    [ObservableProperty]
    private IReadOnlyList<InspectionTile> _stats = Array.Empty<InspectionTile>();

    [ObservableProperty]
    private IReadOnlyList<MovementLine> _movements = Array.Empty<MovementLine>();

    // Reloads the pinned product and its detail, if a product is pinned.
    protected override Task OnLoadAsync()
    {
        QuavaRix.Data.AgroDatabase db = this.Data.Db;
        // The pin is captured before the background read, so a later pick or clear does not change
        // which product this load fetches.
        QuavaRix.Domain.Catalog.Product? p = Selected;
        if (p is null)
        {
            return Task.CompletedTask;
        }
        return LoadDataAsync(
            () =>
            {
                // The product is read again by id, so a product deleted since it was pinned yields
                // a default tuple and the old detail stays on screen.
                QuavaRix.Domain.Catalog.Product? read = new ProductRepository(db).GetById(p.Id);
                return read is null
                    ? ((QuavaRix.Domain.Catalog.Product?, ItemInspectionView?))default
                    : (read, new ItemInspection(db).Detail(read));
            },
            read =>
            {
                QuavaRix.Domain.Catalog.Product? product = read.Item1;
                if (product is not null)
                {
                    // Item2 is non-null whenever Item1 is, because both come from the same branch
                    // of the read.
                    Show(product, read.Item2!);
                }
            },
            MainSlot);
    }

    /// <summary>
    /// Keyboard navigation through the results pane, clamped to the list.
    /// </summary>
    public void Move(int step)
    {
        if (Results.Count == 0)
        {
            return;
        }
        // Clamping makes a step past either end stop on the first or last row instead of wrapping.
        Highlight = Math.Clamp(Highlight + step, 0, Results.Count - 1);
        // Rows are rebuilt rather than mutated so the list reference changes and the bound rows
        // pick up the new highlight flag.
        Results = Results.Select((r, i) => r with { IsHighlighted = i == Highlight }).ToList();
    }

    /// <summary>Enter on the window: pick whatever the cursor rests on.</summary>
    public void PickHighlighted()
    {
        // Both bounds are checked, since Highlight is -1 when there are no results.
        if (Highlight >= 0 && Highlight < Results.Count)
        {
            Pick(Results[Highlight]);
        }
    }

    /// <summary>
    /// Pins a result: used by the markup's result rows and
    /// <see cref="PickHighlighted"/>.
    /// </summary>
    [RelayCommand]
    public void Pick(InspectionResult? result)
    {
        if (result is null)
        {
            return;
        }

        // Clearing the query reruns the search through OnQueryChanged, so the result list is
        // emptied twice and the highlight drops to -1.
        Query = string.Empty;
        Results = Array.Empty<InspectionResult>();
        Product product = result.Product;
        Show(product);
    }

    /// <summary>
    /// Re-runs the search on every query change and highlights the first match.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        // With the database closed the query text still changes, but the results and highlight
        // keep their previous values.
        if (!Data.IsOpen)
        {
            return;
        }

        IReadOnlyList<Product> matches = new ItemInspection(Data.Db).Search(value);
        // A non-empty search starts with the cursor on the first match; an empty one leaves -1, so
        // PickHighlighted does nothing.
        Highlight = matches.Count > 0 ? 0 : -1;
        Results = matches.Select((product, i) => new InspectionResult(product,
            ItemInspection.SearchRow(product), IsHighlighted: i == Highlight)).ToList();
        // Results and Query notify only themselves, so these derived flags have to be raised by
        // hand after each search.
        this.OnPropertyChanged(nameof(ShowsResults));
        this.OnPropertyChanged(nameof(ShowsNoMatch));
    }

    /// <summary>Clearing drops the pin and the detail data.</summary>
    [RelayCommand]
    public void ClearSelection()
    {
        Selected = null;
        Detail = null;
        Stats = Array.Empty<InspectionTile>();
        Movements = Array.Empty<MovementLine>();
        // The query is cleared last so that the search it triggers sees Selected already null.
        Query = string.Empty;
        this.OnPropertyChanged(nameof(ShowsResults));
        this.OnPropertyChanged(nameof(ShowsNoMatch));
    }

    /// <summary>
    /// Pin a product: the summary tiles and the movement table render into
    /// view-model properties the markup binds.
    /// </summary>
    private void Show(Product product) =>
        Show(product, new ItemInspection(Data.Db).Detail(product));

    private void Show(Product product, ItemInspectionView detail)
    {
        Selected = product;
        Detail = detail;
        // Tiles take their glyph by position, so detail.Stats must hold no more than four entries;
        // a fifth would throw IndexOutOfRangeException.
        string[] glyphs = { "package", "arrow-down-to-line", "arrow-up-from-line", "layers" };
        Stats = detail.Stats
            .Select((s, i) => new InspectionTile(s.Label, s.Value,
                KpiCard.ToneOf(s.Tone), glyphs[i]))
            .ToList();
        Movements = detail.Movements
            .Select(m => new MovementLine(m, InspectorViewModel.Kebab(m.Icon)))
            .ToList();
        // Selected notifies only HasSelection and ShowsEmpty, so the result and no-match panes are
        // refreshed here.
        this.OnPropertyChanged(nameof(ShowsResults));
        this.OnPropertyChanged(nameof(ShowsNoMatch));
    }
}

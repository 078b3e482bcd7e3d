using System.Windows.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Branches;
using QuavaRix.Desktop.ViewModels.Catalog;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using QuavaRix.Interop.Export;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// Inventory — a batch-wise view of <see cref="StockBackend"/>: the four tabs, the grouped grid
/// (expand for per-batch detail), the value strip, Adjust as a modal dialog, and movement
/// history. No stock maths here.
/// </summary>
[Page("inventory")]
public sealed partial class InventoryViewModel : DialogPageViewModel
{
    private readonly StockBackend _backend;
    private readonly PrintServices _printing;

    public InventoryViewModel(
        AppServices app, StockBackend backend, PrintServices printing, BranchSession? branches = null)
        : base(app)
    {
        _backend = backend;
        _printing = printing;
        Branches = new BranchFilter(
            branches ?? new BranchSession(),
            () => App.Shell.Can(BranchRights.Code(BranchAction.AllBranches)));
        // Every branch pick triggers a full reload, because the stashed lists belong to the
        // previous branch scope.
        Branches.Picked += (_, _) => LoadAsync();
    }

    public override bool ReloadsOnShopChange => true;
    public BranchFilter Branches { get; }

    // ---- state ---------------------------------------------------------------------------

    private readonly HashSet<long> _expanded = [];

    /// <summary>
    /// Backend results stashed by <see cref="OnLoadAsync"/> and read on the UI thread, so tab and
    /// search changes can rebuild the rows without a database read.
    /// </summary>
    private IReadOnlyList<ProductBatch> _inStock = [];
    private IReadOnlyList<ProductBatch> _expiring = [];
    private IReadOnlyList<ProductBatch> _expired = [];
    private IReadOnlyDictionary<long, decimal> _bagWeights = new Dictionary<long, decimal>();
    private IReadOnlySet<long> _lowIds = new HashSet<long>();
    private IReadOnlyDictionary<long, Product> _products = new Dictionary<long, Product>();
    private int _expiryDays = 30;
    // _lowThreshold is the store-wide floor; _lowIds is the same rule resolved per product
    // (a product's own reorder level wins).
    private int _lowThreshold = 10;

    public RowCollection<InventoryRow> Rows { get; } = [];

    [ObservableProperty] private InventoryRow? _selectedRow;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAll), nameof(IsLow),
        nameof(IsExpiring), nameof(IsExpired), nameof(EmptyTitle))]
    private InventoryTab _tab;

    [ObservableProperty] private string _searchText = string.Empty;

    [ObservableProperty] private string _productsText = "0 products";
    [ObservableProperty] private string _batchesText = "0 batches";
    [ObservableProperty] private string _valueText = string.Empty;

    [ObservableProperty] private bool _isEmpty = true;

    /// <summary>Where the page puts the cursor after a load or a tab switch — the window owns focus.</summary>
    public event EventHandler<InventoryFocus>? FocusRequested;

    // ---- presentation --------------------------------------------------------------------

    public override string Title => "Inventory";
    public override string Subtitle => "Batch-wise stock management";
    public override string Icon => "warehouse";

    public bool IsAll => Tab == InventoryTab.All;
    public bool IsLow => Tab == InventoryTab.Low;
    public bool IsExpiring => Tab == InventoryTab.Expiring;
    public bool IsExpired => Tab == InventoryTab.Expired;

    public string ExpiringTip => $"Expiring within {_expiryDays} days (Ctrl+3)";

    public string EmptyTitle => InventoryView.EmptyText(Tab switch
    {
        InventoryTab.Low => "low",
        InventoryTab.Expiring => "expiring",
        InventoryTab.Expired => "expired",
        _ => "all",
    });

    public string? EmptyMessage =>
        SearchText.Length == 0 ? null : "Nothing matches the search on this tab.";

    public bool CanAdjust => App.Shell.Can("adjustStock");

    /// <summary>The value caption and its numbers are admin-only (<c>viewFinancials</c>).</summary>
    public bool MaskValues => !App.Shell.Can("viewFinancials");

    // tab and search changes rebuild from the stashed data, with no database read. Partial methods
    // are part of CommunityToolkit.Mvvm's own contract; the generator wires them to the property.
    partial void OnTabChanged(InventoryTab value) => Rebuild();
    partial void OnSearchTextChanged(string value) => Rebuild();

    // ---- load ----------------------------------------------------------------------------

    /// <summary>
    /// Reads the stock off the UI thread inside the branch scope and builds the rows for the view
    /// state sampled on the UI thread before the load; if that state changed meanwhile, the rows
    /// are rebuilt from the fresh data for the current state.
    /// </summary>
    protected override Task OnLoadAsync()
    {
        // Sampled before the read starts so that the comparison after the read can detect changes
        // made while it ran.
        var view = ViewNow();
        Branches.Refresh();
        return LoadDataAsync(() =>
        {
            // The branch scope is disposed at the end of this lambda, so every backend read that
            // must respect the picked branch has to stay inside it.
            using var _ = Branches.Enter();
            var products = _backend.Products();
            var settings = _backend.Settings();
            int expiryDays = settings.ExpiryAlertDays;

            var stock = new StockData(
                _backend.InStockBatches(),
                _backend.ExpiringBatches(expiryDays),
                _backend.ExpiredBatches(),
                products.ToDictionary(p => p.Id),
                InventoryView.LowStockProductIds(products, settings.LowStockThreshold),
                products.Where(p => p.BagWeightKg > 0).ToDictionary(p => p.Id, p => p.BagWeightKg),
                expiryDays,
                settings.LowStockThreshold);

            // Rows are built here, off the UI thread, against the view sampled before the read, so
            // the common case costs the UI thread nothing but Show.
            return (stock, Build(stock, view));
        }, read =>
        {
            var (inStock, expiring, expired) = (read.stock.InStock, read.stock.Expiring, read.stock.Expired);
            _inStock = inStock;
            _expiring = expiring;
            _expired = expired;
            var (products, lowIds, bagWeights) = (read.stock.Products, read.stock.LowIds, read.stock.BagWeights);
            (_products, _lowIds, _bagWeights) = (products, lowIds, bagWeights);
            _expiryDays = read.stock.ExpiryDays;
            _lowThreshold = read.stock.LowThreshold;
            OnPropertyChanged(nameof(ExpiringTip));
            OnPropertyChanged(nameof(CanAdjust));
            // Reuse the rows built off the UI thread when the tab/search/expansion still matches
            // what this load read.
            Show(ViewNow() == view ? read.Item2 : Build(read.stock, ViewNow()));
        }, MainSlot);
    }

    /// <summary>The one UI-thread entry for filter changes — tab bar, search, or an expand/collapse.</summary>
    public void Rebuild() => Show(Build(new StockData(_inStock, _expiring, _expired,
        _products, _lowIds, _bagWeights, _expiryDays, _lowThreshold), ViewNow()));

    /// <summary>The slice of UI state a build depends on, as ONE value so the load can tell whether
    /// what it read still belongs on screen.</summary>
    private ViewState ViewNow() => new(
        Tab, SearchText.ToLowerInvariant(), MaskValues,
        _backend.IsOpen ? _backend.Now : DateTime.Now, new HashSet<long>(_expanded));

    private sealed record ViewState(
        InventoryTab Tab, string Query, bool Masked, DateTime Now, IReadOnlySet<long> Expanded)
    {
        /// <summary>
        /// Now is left out of equality and the hash, so a load whose clock moved on while it ran
        /// still counts as matching and keeps its prebuilt rows; the expiry badges then reflect the
        /// sample time of that load.
        /// </summary>
        public bool Equals(ViewState? other) => other is not null
            && Tab == other.Tab && Query == other.Query && Masked == other.Masked
            && Expanded.SetEquals(other.Expanded);

        /// <summary>
        /// The hash covers only the scalar members; two states with equal sets but different set
        /// instances must hash alike, and Expanded is compared by SetEquals in Equals instead.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Tab, Query, Masked);
    }

    /// <summary>Every query result <see cref="Build"/> reads, as one value.</summary>
    private sealed record StockData(
        IReadOnlyList<ProductBatch> InStock, IReadOnlyList<ProductBatch> Expiring, IReadOnlyList<ProductBatch> Expired,
        IReadOnlyDictionary<long, Product> Products, IReadOnlySet<long> LowIds,
        IReadOnlyDictionary<long, decimal> BagWeights, int ExpiryDays, int LowThreshold)
    {
        /// <summary>The reorder a group's rows are judged against — its own, over the store-wide floor.</summary>
        public decimal Reorder(long productId) =>
            StockAlerts.ReorderLevel(Products.TryGetValue(productId, out var product) ? product : null, LowThreshold);
    }

    /// <summary>What <see cref="Build"/> hands back: the rows plus the numbers for the footer.
    /// One value, so the footer is built from the SAME StockData as its rows.</summary>
    private sealed record BuiltRows(List<InventoryRow> Rows, int Products, int Batches, decimal Value, bool Masked);

    /// <summary>Groups and batch rows for a tab, from already-fetched data — no database reads. Static
    /// so the refresh thread and the UI thread can both build without this instance's mutable state.</summary>
    private static BuiltRows Build(StockData data, ViewState view)
    {
        var (now, q) = (view.Now, view.Query);
        var masked = view.Masked;
        List<InventoryRow> rows = [];

        // the two batch-level tabs are flat lists — each row is one batch already.
        if (view.Tab is InventoryTab.Expiring or InventoryTab.Expired)
        {
            var matching = (view.Tab == InventoryTab.Expiring ? data.Expiring : data.Expired)
                .Where(x => InventoryView.Matches(x, q)).ToList();
            foreach (var batch in matching)
                rows.Add(InventoryRow.Batch(batch, false, now, masked, data.ExpiryDays,
                    data.Reorder(batch.ProductId)));
            // On a flat tab each batch is counted both as a product and as a batch, so a product
            // with two expiring batches counts twice.
            return new(rows, matching.Count, matching.Count, matching.Sum(x => x.StockValue), masked);
        }

        var inScope = data.InStock.Where(x => InventoryView.Matches(x, q));
        // The low filter keys on the product, so every batch of a low product is shown, not just
        // the small ones.
        if (view.Tab == InventoryTab.Low) inScope = inScope.Where(x => data.LowIds.Contains(x.ProductId));

        var groups = InventoryView.Group(inScope);

        foreach (var (productId, batches) in groups)
        {
            var row = InventoryRow.Group(batches, data.BagWeights.TryGetValue(productId, out var w) ? w : null, now, masked, data.ExpiryDays, data.Reorder(productId));
            rows.Add(row);
            if (view.Expanded.Contains(productId))
            {
                row.IsExpanded = true;
                foreach (var b in batches) rows.Add(InventoryRow.Batch(b, child: true, now, masked, data.ExpiryDays, data.Reorder(productId)));
            }
        }

        var (products, batchCount, value) = InventoryView.Summary(groups);
        return new(rows, products, batchCount, value, masked);
    }

    private void Show(BuiltRows built)
    {
        // Keep the user's place across a rebuild.
        var selectedProduct = SelectedRow?.ProductId;
        // A selected batch is remembered by its batch id and a group by its product id; after the
        // rebuild, a selected batch that no longer matches leaves the selection empty rather than
        // falling back to its group.
        var selectedBatch = SelectedRow is { IsBatch: true } sel ? (long?)sel.First.Id : null;

        // The footer comes from the same build as the rows, so it cannot disagree with the grid.
        SetSummary(built.Products, built.Batches, built.Value, built.Masked);

        Rows.ReplaceAll(built.Rows);
        SelectedRow = Rows.FirstOrDefault(r => selectedBatch is { } b
            ? r.IsBatch && r.First.Id == b
            : r.IsGroup && r.ProductId == selectedProduct);

        IsEmpty = Rows.Count == 0;
        OnPropertyChanged(nameof(EmptyMessage));
    }

    // ---- summary -------------------------------------------------------------------------

    private void SetSummary(int products, int batches, decimal value, bool masked)
    {
        ProductsText = $"{products} products";
        BatchesText = $"{batches} batches";
        ValueText = "Total Stock Value: " + Support.Fmt.MoneyOr(value, masked);
    }

    // ---- tabs ----------------------------------------------------------------------------

    [RelayCommand]
    private void SelectTab(string? tab) => Tab = tab switch
    {
        "Low" => InventoryTab.Low,
        "Expiring" => InventoryTab.Expiring,
        "Expired" => InventoryTab.Expired,
        _ => InventoryTab.All,
    };

    // ---- expand / collapse ---------------------------------------------------------------

    /// <summary>Expands or collapses a product group in place and keeps the selection on it.</summary>
    [RelayCommand]
    public void Toggle(InventoryRow? row)
    {
        if (row is null || !row.IsGroup) return;
        SetExpanded(row, !row.IsExpanded);
    }

    public void SetExpanded(InventoryRow row, bool expanded)
    {
        if (!row.IsGroup || row.IsExpanded == expanded) return;
        // A row that is not in Rows, for example one left from an older build, is ignored rather
        // than inserting children at a bogus position.
        int index = Rows.IndexOf(row);
        if (index < 0) return;

        // The flag and _expanded are updated together so a later Rebuild reproduces this
        // expansion.
        row.IsExpanded = expanded;
        if (expanded)
        {
            _expanded.Add(row.ProductId);
            var now = _backend.IsOpen ? _backend.Now : DateTime.Now;
            // Children go directly below their group in batch order, which matches what Build
            // emits for an expanded group.
            for (int i = 0; i < row.Batches.Count; i++)
                Rows.Insert(index + 1 + i, InventoryRow.Batch(row.Batches[i], child: true, now, MaskValues, _expiryDays,
                    StockAlerts.ReorderLevel(_products.TryGetValue(row.ProductId, out var p) ? p : null, _lowThreshold)));
        }
        else
        {
            _expanded.Remove(row.ProductId);
            while (index + 1 < Rows.Count && Rows[index + 1].IsChild) Rows.RemoveAt(index + 1);
        }
        SelectedRow = row;
    }

    /// <summary>The group a row belongs to — itself for a group, the nearest group above for a child.</summary>
    public InventoryRow? GroupOf(InventoryRow row)
    {
        if (row.IsGroup) return row;
        // Walks upward, because children always sit below their group; a row with no group above
        // it yields null.
        for (int i = Rows.IndexOf(row) - 1; i >= 0; i--) if (Rows[i].IsGroup) return Rows[i];
        return null;
    }

    // ---- commands ------------------------------------------------------------------------

    [RelayCommand]
    public async Task ExportExcel()
    {
        if (!PrintActions.Guard(App, "Excel")) return;
        await PrintActions.ExportAsync(App, _printing, source =>
            ExcelExports.StockReport(_backend.Products(), source.Now), "Excel");
    }

    [RelayCommand]
    public async Task PrintStockReport()
    {
        if (!PrintActions.Guard(App, "Stock Report")) return;
        await PrintActions.PrintAsync(App, _printing, d =>
        {
            var shop = d.Shop();
            return ReportPdfs.StockReport(_backend.Products(), shop, DocumentLogo.Load(shop.LogoPath), d.Now);
        }, "Stock Report");
    }

    [RelayCommand]
    public async Task Adjust()
    {
        // The user is captured once; the dialog's own guard callback checks the right again when
        // the request is submitted.
        if (!Guard("adjustStock", AppAction.AdjustStock) || App.Shell.User is not { } user) return;

        var dialog = new StockAdjustmentDialog(
            _backend.Search,
            request =>
            {
                try
                {
                    _backend.Adjust(user, request);
                    return Task.FromResult(true);
                }
                catch (QuavaRix.Core.DomainException error)
                {
                    App.Toasts.Error(error.Message, "Could not adjust");
                    return Task.FromResult(false);
                }
            },
            () => Guard("adjustStock", AppAction.AdjustStock),
            _backend.Now);

        // Reloads only when the dialog reports an applied adjustment; a cancel keeps the current
        // rows.
        if (await ShowAsync(dialog)) await LoadAsync();
        FocusRequested?.Invoke(this, Rows.Count > 0 ? InventoryFocus.FirstRow : InventoryFocus.None);
    }

    [RelayCommand]
    public async Task History(InventoryRow? row)
    {
        // Falls back to a backend read for a product missing from the stash; a row whose product
        // cannot be found at all does nothing.
        if (row is null || (_products.GetValueOrDefault(row.ProductId) ?? _backend.Product(row.ProductId)) is not { } product)
            return;

        SelectedRow = row;
        await ShowAsync(new MovementHistoryDialog(product, _backend.Movements(product.Id)));
        FocusRequested?.Invoke(this, InventoryFocus.Table);
    }

    // ---- keys ----------------------------------------------------------------------------

    /// <summary>
    /// Ctrl+1..4 tabs, cycle with Ctrl+(Shift)+Tab, Ctrl+F focuses search, Ctrl+H history, Ctrl+N
    /// adjust, →/← expand/collapse, Esc clears search. Arrow keys stay the grid's.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys modifiers, bool inSearch, bool inTable)
    {
        switch (key)
        {
            case Key.D1 or Key.D2 or Key.D3 or Key.D4 when modifiers == ModifierKeys.Control:
                // This relies on D1..D4 being consecutive keys and on InventoryTab ordering All,
                // Low, Expiring, Expired as 0..3.
                Tab = (InventoryTab)(key - Key.D1);
                return true;

            case Key.Tab when modifiers.HasFlag(ModifierKeys.Control):
                // Adding 3 modulo 4 steps back one tab; with the Expired tab at 3, Ctrl+Tab wraps
                // to All at 0.
                Tab = (InventoryTab)(((int)Tab + (modifiers.HasFlag(ModifierKeys.Shift) ? 3 : 1)) % 4);
                return true;

            case Key.F when modifiers == ModifierKeys.Control:
                FocusRequested?.Invoke(this, InventoryFocus.Search);
                return true;

            case Key.H when modifiers == ModifierKeys.Control && SelectedRow is { } h:
                // Fire-and-forget, so the key is reported as handled straight away while the
                // dialog is open.
                _ = History(h);
                return true;

            // When adjusting is not allowed, the key goes unhandled and passes on rather than
            // being swallowed.
            case Key.N when modifiers == ModifierKeys.Control && CanAdjust:
                _ = Adjust();
                return true;

            case Key.Right when inTable && modifiers == ModifierKeys.None && SelectedRow is { IsGroup: true } g:
                SetExpanded(g, true);
                return true;

            // Left on a child collapses its parent group, and the selection then moves to that
            // group.
            case Key.Left when inTable && modifiers == ModifierKeys.None && SelectedRow is { } r && GroupOf(r) is { } group:
                SetExpanded(group, false);
                return true;

            // Only consumed while there is text to clear, so Esc on an empty search still reaches
            // the window.
            case Key.Escape when inSearch && modifiers == ModifierKeys.None && SearchText.Length > 0:
                SearchText = string.Empty;
                return true;
        }
        return false;
    }
}

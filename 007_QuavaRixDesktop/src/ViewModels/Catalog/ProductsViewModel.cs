using QuavaRix.Core;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Settings;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// The products list — search, the category and company filters, add / edit / open / delete and
/// the count line. A thin shell over <see cref="CatalogBackend"/>.
/// </summary>
[Page("products")]
public sealed partial class ProductsViewModel(AppServices app, CatalogBackend backend) : DialogPageViewModel(app)
{
    /// <summary>The list reloads whenever the active shop changes.</summary>
    public override bool ReloadsOnShopChange => true;

    IReadOnlyList<Product> _all = [];
    IReadOnlyList<Category> _categories = [];
    bool _quiet;
    bool _wholesaleEnabled;
    bool _parchoonEnabled;
    int _expiryDays = 30;

    /// <summary>Raised with the control that should take keyboard focus, once the current change settles.</summary>
    public event EventHandler<ProductsFocus>? FocusRequested;

    /// <inheritdoc />
    public override string Title => "Products";

    /// <inheritdoc />
    public override string Subtitle => "Manage your product catalog";

    /// <inheritdoc />
    public override string Icon => "package-search";

    /// <summary>The search box's text — filters the table live.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>The category filter's choices — <c>All</c> first, then the categories by name.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> CategoryOptions { get; set; } = ["All"];

    /// <summary>The active category filter — <c>All</c> shows every product.</summary>
    [ObservableProperty]
    public partial string CategoryFilter { get; set; } = "All";

    /// <summary>The company filter's choices — <c>All</c> first, then the companies products name.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> CompanyOptions { get; set; } = ["All"];

    /// <summary>The active company filter — <c>All</c> shows every product.</summary>
    [ObservableProperty]
    public partial string CompanyFilter { get; set; } = "All";

    /// <summary>Whether switched-off products are in the list.</summary>
    [ObservableProperty]
    public partial bool ShowInactive { get; set; }

    /// <summary>The rows currently bound to the grid.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText))]
    public partial IReadOnlyList<ProductRow> Rows { get; set; } = [];

    /// <summary>The highlighted row.</summary>
    [ObservableProperty]
    public partial ProductRow? SelectedRow { get; set; }

    /// <summary>Whether no product matches the current filters.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Whether a search or a filter is in effect — decides the empty-state text.</summary>
    public bool HasFilters => SearchText.Length > 0 || CategoryFilter != "All" || CompanyFilter != "All";

    /// <summary>Whether the whole catalog is empty — distinct from "filters hide everything".</summary>
    public bool CatalogEmpty => _all.Count == 0;

    /// <summary>"N of M products" while filtering, "N products" otherwise.</summary>
    public string CountText => Rows.Count == _all.Count
        ? (Rows.Count == 1 ? "1 product" : $"{Rows.Count:N0} products")
        : $"{Rows.Count:N0} of {_all.Count:N0} products";

    /// <summary>The empty-state copy, depending on whether filters are in effect.</summary>
    public string EmptyMessage => HasFilters
        ? "No product matches the search or filters."
        : "Add your first product, or import a list from Excel.";

    /// <summary>Whether the signed-in user may delete products.</summary>
    public bool CanDelete => App.Shell.Can("deleteProduct");

    /// <summary>Whether the Stock Value column should show a blank — the user may not view financials.</summary>
    public bool MaskStockValue => !App.Shell.Can("viewFinancials");

    /// <summary>Whether wholesale pricing is switched on — gates the two retail/wholesale columns.</summary>
    public bool WholesaleEnabled => _wholesaleEnabled;

    /// <summary>Whether the parchoon measurement is switched on.</summary>
    public bool ParchoonEnabled => _parchoonEnabled;

    /// <inheritdoc />
    protected override Task OnLoadAsync()
    {
        // The filters snapshot here on the UI thread rather than inside the worker.
        var inactive = ShowInactive;
        // The query is lowercased once and the same form is compared again after the load, so a
        // change in case alone still counts as the same search.
        var query = SearchText.ToLowerInvariant();
        var category = CategoryFilter;
        var company = CompanyFilter;

        return LoadDataAsync(() =>
        {
            var all = backend.Products(inactive);
            var categories = backend.Categories();
            var categoryOptions = new List<string> { "All" };
            categoryOptions.AddRange(categories.Select(c => c.Name));
            IReadOnlyList<string> options = categoryOptions;
            // The worker filters by the category it will end up with, so a filter whose category
            // was removed filters as All here, the same as the UI thread's fallback below.
            var resolved = options.Contains(category) ? category : "All";
            // The currently selected company is passed in so that it can stay among the options,
            // and the options are built from the list read here, which already honours the
            // show-inactive switch.
            var companyOptions = new[] { "All" }.Concat(ProductListFilter.Companies(all, company)).ToArray();
            var settings = backend.Settings();
            // Expiry is measured against the backend's clock while it is open, otherwise the
            // machine clock; the alert window comes from the settings just read, not from the
            // cached _expiryDays.
            var rows = FilterRows(all, query, resolved, company, backend.IsOpen ? backend.Now : DateTime.Now, settings.ExpiryAlertDays);

            return (settings, all, categories, options, resolved, companyOptions, rows);
        }, read =>
        {
            _wholesaleEnabled = read.settings.WholesaleEnabled;
            _parchoonEnabled = read.settings.ParchoonEnabled;
            _expiryDays = read.settings.ExpiryAlertDays;
            _all = read.all;
            _categories = read.categories;

            // The options rebuild without each change re-filtering — only the combined result matters —
            // and the filter falls back to All only when its category no longer exists.
            _quiet = true;
            try
            {
                CategoryOptions = read.options;
                if (!CategoryOptions.Contains(CategoryFilter))
                {
                    CategoryFilter = "All";
                }
            }
            finally
            {
                _quiet = false;
            }

            // The company options built by the worker hold only while the company filter is unchanged.
            if (CompanyFilter == company)
            {
                CompanyOptions = read.companyOptions;
            }
            else
            {
                RefreshCompanies();
            }

            // The snapshotted filters still hold only when no keystroke or dropdown moved while the
            // worker read — otherwise the settled state's own pass owns the rows.
            if (SearchText.ToLowerInvariant() == query && CategoryFilter == read.resolved && CompanyFilter == company)
            {
                ShowRows(read.rows);
            }
            else
            {
                ApplyFilters();
            }

            OnPropertyChanged(nameof(CatalogEmpty));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(WholesaleEnabled));
            OnPropertyChanged(nameof(ParchoonEnabled));
        }, MainSlot);
    }

    /// <summary>
    /// The options are rebuilt from the cached catalog and the live company filter, used when that
    /// filter moved while the worker was reading.
    /// </summary>
    void RefreshCompanies()
    {
        var companyOptions = new[] { "All" }.Concat(ProductListFilter.Companies(_all, CompanyFilter)).ToArray();
        CompanyOptions = companyOptions;
    }

    /// <summary>Re-filters the loaded catalog — separated from the load so a filter change needs no re-read.</summary>
    public void ApplyFilters() => ShowRows(FilterRows(_all, SearchText.ToLowerInvariant(), CategoryFilter,
        CompanyFilter, backend.IsOpen ? backend.Now : DateTime.Now, _expiryDays));

    /// <summary>
    /// A product must pass the category and company filters with an empty query, and separately
    /// match the query on the shared fields or on the extra columns below. The row number follows
    /// filtered order, so the third matching product gets 3 whatever its place in the full catalog.
    /// </summary>
    static List<ProductRow> FilterRows(IReadOnlyList<Product> all, string q, string category, string company, DateTime now, int expiryDays) =>
        all.Where(p => ProductListFilter.Matches(p, string.Empty, category, company)
                       && (ProductListFilter.Matches(p, q, "All", "All") || MatchesMore(p, q)))
            .Select((p, i) => new ProductRow(p, i + 1, now, expiryDays))
            .ToList();

    /// <summary>
    /// Selection is matched by Id against the new rows; a row filtered out or removed leaves
    /// SelectedRow null rather than pointing at a row no longer in the grid.
    /// </summary>
    void ShowRows(List<ProductRow> rows)
    {
        // Keep the selection only while its row is still showing.
        var selectedId = SelectedRow?.Id;
        Rows = rows;
        SelectedRow = Rows.FirstOrDefault(r => r.Id == selectedId);
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    // Further searched columns: technical name, registration number and the Urdu name.
    static bool MatchesMore(Product p, string q) => q.Length > 0 && (
        p.TechnicalName?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) == true
        || p.RegistrationNo?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) == true
        || p.NameUrdu?.Contains(q, StringComparison.Ordinal) == true);

    /// <summary>
    /// Search, category and company changes only re-filter the cached catalog; only the inactive
    /// switch needs a fresh read, because the backend decides which products come back.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilters();

    partial void OnCategoryFilterChanged(string value)
    {
        if (!_quiet)
        {
            ApplyFilters();
        }
    }

    partial void OnCompanyFilterChanged(string value) => ApplyFilters();

    /// <summary>
    /// Only ShowInactive reloads from the backend, since switched-off products are never in the
    /// cached list while it is off.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => LoadAsync();

    [RelayCommand]
    void ClearFilters()
    {
        SearchText = string.Empty;
        CategoryFilter = "All";
        CompanyFilter = "All";
        FocusRequested?.Invoke(this, ProductsFocus.Search);
    }

    [RelayCommand]
    Task Add() => OpenFormAsync(null);

    /// <summary>The Import Excel action's command — navigates to the import page for products.</summary>
    [RelayCommand]
    public Task Import() => App.Navigator.GoAsync("importExcel", new Dictionary<string, string> { ["entity"] = "products" });

    [RelayCommand]
    Task Edit(ProductRow? row) => row is null ? Task.CompletedTask : OpenFormAsync(backend.Product(row.Id) ?? row.Product);

    /// <summary>
    /// Opens the form in add mode (<c>product</c> null) or edit mode, and applies a saved result — a
    /// reload on <c>true</c>, then focus back to the search box or the table.
    /// </summary>
    public async Task<bool> OpenFormAsync(Product? product)
    {
        if (App.Shell.User is not { } user)
        {
            return false;
        }

        // The save callback runs inside the dialog, so a DomainException not handled below, or the
        // OperationCanceledException thrown on a declined confirmation, goes back to the form and
        // not to this page.
        var form = new ProductFormDialog(product, _categories, _wholesaleEnabled, _parchoonEnabled, async draft =>
        {
            if (product is null)
            {
                backend.Create(user, draft);
                return;
            }

            try
            {
                backend.Update(user, product.Id, draft);
            }
            catch (DomainException e) when (e.Code == "product_switch_off_has_stock")
            {
                // Switching off a product with stock on hand needs the user's confirmation.
                if (!await App.Dialogs.ConfirmAsync($"Switch off {product.Name}?", e.Message, "Switch off", danger: true))
                {
                    // Cancelling here lets the form stay open with the draft intact rather than
                    // saving a product that is still switched on.
                    throw new OperationCanceledException();
                }

                // The retry carries the confirmation flag on a copy of the draft, so the user's
                // edits are sent a second time unchanged.
                backend.Update(user, product.Id, draft with { ConfirmSwitchOff = true });
            }
        });
        var saved = await this.ShowAsync(form);
        if (saved)
        {
            // The reload comes before reselecting, so the selection points at the refreshed row
            // object.
            await LoadAsync();

            // An edit reselects its row; an added row ends up wherever sort order and filters put it.
            if (product is not null)
            {
                SelectedRow = Rows.FirstOrDefault(r => r.Id == product.Id);
            }
        }
        // A cancelled add sends focus back to the search box; every other outcome goes to the
        // table.
        FocusRequested?.Invoke(this, !saved && product is null ? ProductsFocus.Search : ProductsFocus.Table);
        return saved;
    }

    [RelayCommand]
    async Task Open(ProductRow? row)
    {
        if (row is null || backend.Product(row.Id) is not { } full)
        {
            return;
        }

        // The row's pack size carries over to the full record.
        var product = full with { PackSize = row.Product.PackSize };
        SelectedRow = row;
        var dialog = new ProductDetailsDialog(product, backend.Batches(product.Id), backend.PriceChanges(product.Id), backend.Now,
            _wholesaleEnabled, _parchoonEnabled, CanDelete, MaskStockValue, _expiryDays);
        switch (await this.ShowAsync(dialog))
        {
            case ProductDetailsAction.Edit: await OpenFormAsync(product); break;
            case ProductDetailsAction.Delete: await DeleteAsync(row); break;
            default: FocusRequested?.Invoke(this, ProductsFocus.Table); break;
        }
    }

    [RelayCommand]
    Task Delete(ProductRow? row) => row is null ? Task.CompletedTask : DeleteAsync(row);

    /// <summary>
    /// Confirms and switches off a product — declining leaves it untouched; any outcome puts the
    /// keyboard back on the table.
    /// </summary>
    public async Task<bool> DeleteAsync(ProductRow row)
    {
        // The permission guard runs before the confirmation, so a user without delete rights never
        // sees the prompt.
        if (!Guard("deleteProduct", AppAction.DeleteProduct) || App.Shell.User is not { } user)
        {
            return false;
        }

        if (!await App.Dialogs.ConfirmAsync("Delete Product", $"Are you sure you want to delete \"{row.Name}\"?", "Delete", danger: true))
        {
            FocusRequested?.Invoke(this, ProductsFocus.Table);
            return false;
        }

        try
        {
            // Delete switches the product off rather than removing it, so with ShowInactive set it
            // still appears in the list after the reload.
            backend.Deactivate(user, row.Id);
        }
        catch (DomainException e)
        {
            App.Toasts.Error(e.Message, "Could not delete");
            FocusRequested?.Invoke(this, ProductsFocus.Table);
            return false;
        }

        await LoadAsync();
        FocusRequested?.Invoke(this, ProductsFocus.Table);
        return true;
    }

    [RelayCommand]
    async Task Categories()
    {
        if (await this.ShowAsync(new CategoriesDialog(backend, App.Dialogs)))
        {
            await LoadAsync();
        }
    }

    /// <summary>The window's keyboard chords — Ctrl+N add, Ctrl+F search, F2 edits the selected row, Delete deletes it, Escape clears the search.</summary>
    public bool HandleKey(Key key, ModifierKeys modifiers, bool inSearch, bool inTable)
    {
        switch (key)
        {
            // Commands that return tasks are started here and not awaited, because key handling
            // has to return at once.
            case Key.N when modifiers == ModifierKeys.Control:
                Add();
                return true;
            case Key.F when modifiers == ModifierKeys.Control:
                FocusRequested?.Invoke(this, ProductsFocus.Search);
                return true;
            case Key.F2 when modifiers == ModifierKeys.None && SelectedRow is { } row:
                Edit(row);
                return true;
            // Delete acts only while the table has focus, so the Delete key in the search box
            // still edits text; it also checks the delete permission before DeleteAsync's own
            // guard.
            case Key.Delete when modifiers == ModifierKeys.None && inTable && SelectedRow is { } shown && CanDelete:
                DeleteAsync(shown);
                return true;
            // Escape is handled only when there is search text, so an empty search lets the key
            // pass on to the window.
            case Key.Escape when modifiers == ModifierKeys.None && inSearch && SearchText.Length > 0:
                SearchText = string.Empty;
                return true;
        }

        return false;
    }
}

/*
 * Runs an in-page dialog that adjusts one product's stock. Text typed into the search box goes to
 * the injected search function and fills a highlighted option list until a product is picked. The
 * user then chooses Add, Remove or Set, enters a quantity and optional details, and applies. Apply
 * checks the injected guard and validates the quantity, then sends a StockAdjustmentRequest to the
 * injected apply function. It completes the dialog with true only when that function returns true.
 * The selected product and IsSaving together decide whether the Apply command can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Catalog;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using System.Windows;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// Stock Adjustment as an in-page dialog.
///
/// Types: Add / Remove / Set. Batch, expiry, pack size and cost apply to every type but Remove.
/// </summary>
public sealed
partial
class StockAdjustmentDialog : PageDialog<bool>
{
    /// <summary>
    /// Receives the raw search text and returns matching products; it is called on every search
    /// text change while no product is selected.
    /// </summary>
    private readonly Func<string, IReadOnlyList<Product>> _search;
    private readonly Func<StockAdjustmentRequest, Task<bool>> _apply;
    /// <summary>
    /// Checked first in Apply; when it returns false, nothing is validated or sent.
    /// </summary>
    private readonly Func<bool> _guard;

    /// <summary>
    /// Index into Results of the highlighted option; it resets to 0 whenever a new result list
    /// arrives.
    /// </summary>
    private int _highlight;

    public StockAdjustmentDialog(
        Func<string, IReadOnlyList<Product>> search,
        Func<StockAdjustmentRequest, Task<bool>> apply,
        Func<bool> guard,
        DateTime today)
    {
        _search = search;
        _apply = apply;
        _guard = guard;
        // Only the date part is kept, so the time of day is dropped.
        Today = today.Date;
    }

    public ErrorBag Errors { get; } = new();

    public override string Title => "Stock Adjustment";
    public override string Icon => "sliders-horizontal";
    public override string Tone => "info";
    public override double Width => 540;

    public DateTime Today { get; }

    // ------------------------------------------------------------------ product search

    [ObservableProperty] private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowResults))]
    private IReadOnlyList<AdjustProductOption> _results = Array.Empty<AdjustProductOption>();

    /// <summary>
    /// Apply's CanExecute is re-evaluated here because CanApply requires a selected product.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProduct), nameof(NoProduct), nameof(ShowResults), nameof(CurrentText), nameof(CostHint))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private Product? _selectedProduct;

    public bool HasProduct => SelectedProduct is not null;
    public bool NoProduct => SelectedProduct is null;
    /// <summary>
    /// The list hides once a product is picked, even while Results still holds items.
    /// </summary>
    public bool ShowResults => Results.Count > 0 && SelectedProduct is null;
    public string? CurrentText => SelectedProduct is { } p ? "Current: " + StockOf(p) : null;

    /// <summary>See <see cref="StockText"/>.</summary>
    internal static string StockOf(Product p) => StockText.Stock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg);

    [RelayCommand]
    public void Pick(AdjustProductOption? option)
    {
        if (option is null) return;
        // SelectedProduct is set before SearchText, so OnSearchTextChanged sees a product and
        // skips searching for the product's name.
        SelectedProduct = option.Product;
        SearchText = option.Product.Name;
        Results = Array.Empty<AdjustProductOption>();
        RequestFocus("qty");
    }

    [RelayCommand]
    private void ChangeProduct()
    {
        SelectedProduct = null;
        SearchText = string.Empty;
        // Clearing SearchText above may run a search for the empty string, so Results is cleared
        // afterwards to leave the list empty.
        Results = Array.Empty<AdjustProductOption>();
        RequestFocus("search");
    }

    // ------------------------------------------------------------------ type

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdd), nameof(IsRemove), nameof(IsSet), nameof(IsInward))]
    private AdjustType _adjustType = AdjustType.Add;

    public bool IsAdd => AdjustType == AdjustType.Add;
    public bool IsRemove => AdjustType == AdjustType.Remove;
    public bool IsSet => AdjustType == AdjustType.Set;

    /// <summary>Batch, expiry, pack size and first-cost fields show for every type but Remove.</summary>
    public bool IsInward => AdjustType != AdjustType.Remove;

    /// <summary>
    /// Any other string, null included, falls back to Add.
    /// </summary>
    [RelayCommand]
    private void SelectType(string? type) => AdjustType = type switch
    {
        "Remove" => AdjustType.Remove,
        "Set" => AdjustType.Set,
        _ => AdjustType.Add,
    };

    // ------------------------------------------------------------------ fields

    [ObservableProperty] private string _qtyText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExpiry))]
    private DateTime? _expiry;

    public bool HasExpiry => Expiry is not null;

    [ObservableProperty] private string _batchText = string.Empty;
    [ObservableProperty] private string _sizeText = string.Empty;

    public static readonly IReadOnlyList<string> SizeUnits = ["ml", "Ltr", "gm", "Kg", "oz", "mg"];
    [ObservableProperty] private string _sizeUnit = "Kg";
    [ObservableProperty] private string _costText = string.Empty;
    [ObservableProperty] private string _notesText = string.Empty;

    public DateTime ExpiryFirst { get; } = new(2000, 1, 1);

    public DateTime ExpiryLast => new(2100, 12, 31);

    [RelayCommand]
    private void ClearExpiry() => Expiry = null;

    /// <summary>
    /// The selected product's purchase price, shown as a hint for the cost field.
    /// </summary>
    public string CostHint => SelectedProduct is { } p ? Fmt.Number(p.PurchasePrice) : string.Empty;

    // ------------------------------------------------------------------ saving

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isSaving;

    /// <summary>
    /// The command stays disabled without a product and while a save is in flight, which blocks
    /// double submission.
    /// </summary>
    private bool CanApply() => SelectedProduct is not null && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanApply))]
    public async Task Apply()
    {
        if (!_guard() || SelectedProduct is not { } product) return;

        // Errors from an earlier attempt are cleared before validating again.
        Errors.Clear();

        // PositiveNumber returns an error message, or null when the quantity is valid; on error
        // the quantity field gets focus and nothing is sent.
        var err = LegacyInput.PositiveNumber(QtyText, "Quantity");
        if (err is not null)
        {
            Errors.Set("qty", err);
            RequestFocus("qty");
            return;
        }

        // Qty can dereference the parse result because PositiveNumber accepted the same text. For
        // Remove, batch, expiry, pack size and price are all null. For example, a SizeText of "
        // 500 " with unit "gm" becomes "500 gm".
        var request = new StockAdjustmentRequest(
            ProductId: product.Id,
            Type: AdjustType,
            Qty: LegacyInput.TryParse(QtyText)!.Value,
            Notes: LegacyInput.Blank(NotesText),
            BatchNumber: IsInward ? LegacyInput.Blank(BatchText) : null,
            ExpiryDate: IsInward && Expiry is { } date ? DateOnly.FromDateTime(date) : null,
            PackSize: IsInward && SizeText.Trim() is { Length: > 0 } size ? $"{size} {SizeUnit}" : null,
            PurchasePrice: !IsInward
                ? null
                : LegacyInput.TryParse(CostText));

        // IsSaving disables the command while apply runs; finally resets it even if apply throws.
        // A false result leaves the dialog open for correction.
        IsSaving = true;
        try
        {
            if (await _apply(request))
                Complete(true);
        }
        finally { IsSaving = false; }
    }

    // ------------------------------------------------------------------ keyboard

    /// <summary>
    /// Ctrl+Enter or Ctrl+S applies the adjustment; while search results show, Up and Down move
    /// the highlight and Enter picks the highlighted product.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Ctrl+Enter or Ctrl+S applies the adjustment from anywhere in the dialog.
        if (modifiers == ModifierKeys.Control && key is Key.Enter or Key.S)
        {
            // The command is not awaited, so the key is reported as handled before saving finishes.
            // CanApply and the guard inside Apply decide whether anything happens.
            if (ApplyCommand.CanExecute(null))
                ApplyCommand.Execute(null);
            return true;
        }

        // Keys with modifiers, and any key while no results are visible, are left for other
        // handlers.
        if (modifiers != ModifierKeys.None || !ShowResults) return false;

        switch (key)
        {
            case Key.Up:
                // Both moves are clamped to the list. With three results, Up at 0 stays at 0 and
                // Down at 2 stays at 2.
                Highlight(Math.Max(0, _highlight - 1));
                return true;
            case Key.Down:
                Highlight(Math.Min(Results.Count - 1, _highlight + 1));
                return true;
            case Key.Enter:
                // If the index is out of range, Enter is not handled and falls through.
                if (_highlight >= 0 && _highlight < Results.Count)
                {
                    Pick(Results[_highlight]);
                    return true;
                }
                break;
        }

        return false;
    }

    partial void OnSearchTextChanged(string value)
    {
        // Skipped while a product is selected, which keeps Pick's name assignment from reopening
        // the list.
        if (SelectedProduct is not null) return;

        // Each option records its position as Index, and the first option is highlighted.
        Results = _search(value).Select((p, i) => new AdjustProductOption(p, i)).ToList();
        Highlight(0);
    }

    /// <summary>
    /// Options are marked by comparing their Index, so an index outside the list highlights none.
    /// </summary>
    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var option in Results)
            option.IsHighlighted = option.Index == index;
    }
}

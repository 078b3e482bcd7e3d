/*
 * Drives the add/edit product dialog. The constructor seeds observable text and choice fields from
 * an existing product, or from defaults when the product is null. Computed properties such as the
 * parchoon hint, compliance badge and preview are refreshed through NotifyPropertyChangedFor
 * attributes whenever their source fields change. Save checks the name and both main prices,
 * builds a ProductDraft and passes it to the injected save delegate, then closes the dialog with
 * true on success or shows the error inline. HandleKey sends keys to an open choice picker before
 * applying the dialog's own Ctrl shortcuts.
 */
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>Add / edit product form: the form owns its own state, validation and save.
///
/// Numeric fields are carried as TEXT, not decimals, so they are seeded from the product exactly as
/// they are and parsed again on save.</summary>
public sealed partial class ProductFormDialog : PageDialog<bool>
{
    // Pre-fill from the product being edited. When switched off, values are shown rounded to whole
    // numbers instead of exactly.
    public static bool ExactPrefill { get; set; } = true;

    /// <summary>
    /// A null value yields the caller's default text. Otherwise the value is shown exactly via
    /// Num.Text, or, when ExactPrefill is off, converted to a real and formatted with zero
    /// decimals.
    /// </summary>
    internal static string Prefill(decimal? value, string whenNew) =>
        value is null ? whenNew : ExactPrefill ? Num.Text(value.Value) : Core.DartText.ToStringAsFixed(Core.Dec.ToReal(value.Value), 0);

    /// <summary>
    /// Only Save invokes the stored delegate; the rest of the constructor seeds state. A null
    /// product gets prices "0", minimum quantity "10", unit "Nos" and active true.
    /// </summary>
    public ProductFormDialog(Domain.Catalog.Product? product,
        IReadOnlyList<Domain.Catalog.Category> categories, bool wholesaleEnabled, bool parchoonEnabled,
        Func<Domain.Catalog.ProductDraft, Task> save)
    {
        Product = product;
        Categories = categories;
        ShowWholesale = wholesaleEnabled;
        ParchoonEnabled = parchoonEnabled;
        _save = save;
        // Works on a copy of the reference list. The comparison is ordinal, so a stored unit "kg"
        // that differs only in case from "Kg" is added as its own entry at the front.
        var unitTypes = Domain.Catalog.CatalogReference.UnitTypes.ToList();
        if (product is not null && !unitTypes.Contains(product.UnitType, StringComparer.Ordinal))
            unitTypes.Insert(0, product.UnitType); // keep the product's own unit selectable
        UnitTypes = unitTypes;

        // These assignments go through the generated setters, so change notifications and the
        // partial On…Changed hooks run here too; a product with compliance data calls
        // HeaderChanged during construction.
        Name = product?.Name ?? "";
        Company = product?.Company ?? "";
        Barcode = product?.Barcode ?? "";
        SalePriceText = Prefill(product?.SalePrice, "0");
        PurchasePriceText = Prefill(product?.PurchasePrice, "0");
        CreditPriceText = Prefill(product?.CreditPrice, "0");
        WholesalePriceText = Prefill(product?.WholesalePrice, "0");
        ParchoonPriceText = Prefill(product?.ParchoonPrice, "0");
        // Empty, NOT '0', when no bag weight is set.
        BagWeightText = product is not null && product.BagWeightKg > 0m ? Prefill(product.BagWeightKg, "") : "";
        QtyText = Prefill(product?.Quantity, "0");
        MinQtyText = Prefill(product?.MinQuantity, "10");
        Description = product?.Description ?? "";
        RegistrationNo = product?.RegistrationNo ?? "";
        TechnicalName = product?.TechnicalName ?? "";
        CategoryId = product?.CategoryId;
        UnitType = product?.UnitType ?? "Nos";
        ProductType = product?.ProductType;
        FormulationType = product?.FormulationType;
        IsActive = product?.IsActive ?? true;
    }

    /// <summary>
    /// Supplied by the caller and awaited once per successful validation in Save.
    /// </summary>
    private readonly Func<Domain.Catalog.ProductDraft, Task> _save;

    public Domain.Catalog.Product? Product { get; }
    /// <summary>
    /// Decides the title, button and quantity labels, and whether ToDraft takes the typed quantity
    /// or keeps the stored one.
    /// </summary>
    public bool IsNew => Product is null;

    // -------------------------------------------------------------------- chrome

    public override string Title => IsNew ? "Add New Product" : "Edit Product";
    public override string Icon => "package-search";
    public override double Width => 760;

    /// <summary>
    /// Recomputed when any of the four compliance fields changes, because each of them lists
    /// HeaderBadge in its notifications.
    /// </summary>
    public override string? HeaderBadge => HasCompliance ? "Compliance Info Added" : null;

    public string SaveLabel => IsNew ? "Add Product" : "Save Changes";

    public IReadOnlyList<Domain.Catalog.Category> Categories { get; }
    public IReadOnlyList<string> UnitTypes { get; }
    public bool ShowWholesale { get; }
    public bool ParchoonEnabled { get; }
    /// <summary>
    /// Membership is case-sensitive, so only the exact strings "Bag" and "Kg" reveal the parchoon
    /// field.
    /// </summary>
    public static readonly IReadOnlySet<string> ParchoonUnits = new HashSet<string>(["Bag", "Kg"], StringComparer.Ordinal);

    // ------------------------------------------------------------------ tabs

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBasicTab), nameof(IsComplianceTab), nameof(ShowCompliancePrompt))]
    private int _selectedTab; // 0 Basic · 1 Compliance

    /// <summary>
    /// Both flags are raised from _selectedTab's attribute, so tab-bound views update on every
    /// switch.
    /// </summary>
    public bool IsBasicTab => SelectedTab == 0;
    public bool IsComplianceTab => SelectedTab == 1;

    /// <summary>
    /// Only the string "1" selects the compliance tab; null or any other value falls back to Basic.
    /// </summary>
    [RelayCommand]
    private void SelectTab(string? tab) => SelectedTab = tab == "1" ? 1 : 0;

    /// <summary>
    /// ParchoonEnabled is fixed at construction, so only a UnitType change can flip this, and
    /// _unitType notifies it.
    /// </summary>
    public bool ShowParchoon => ParchoonEnabled && ParchoonUnits.Contains(UnitType);

    // ------------------------------------------------------------------- fields

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewProduct))] private string _name = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private long? _categoryId;
    /// <summary>
    /// A unit change re-evaluates ShowParchoon; a previously entered parchoon price is kept and
    /// still saved.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowParchoon))] private string _unitType = "Nos";
    [ObservableProperty] private string _barcode = "";
    [ObservableProperty] private string _purchasePriceText = "0";
    /// <summary>
    /// Sale price, parchoon price and bag weight all feed BagPerKg, so each of them refreshes the
    /// hint and the warning flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ParchoonHint), nameof(ParchoonBelowBag))] private string _salePriceText = "0";
    [ObservableProperty] private string _creditPriceText = "0";
    [ObservableProperty] private string _wholesalePriceText = "0";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ParchoonHint), nameof(ParchoonBelowBag))] private string _parchoonPriceText = "0";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ParchoonHint), nameof(ParchoonBelowBag))] private string _bagWeightText = "";
    [ObservableProperty] private string _qtyText = "0";
    [ObservableProperty] private string _minQtyText = "10";
    [ObservableProperty] private string _description = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveText))] private bool _isActive = true;

    // Opening batch number, seeded blank; only used for new products.
    [ObservableProperty] private string _openingBatchText = "";

    /// <summary>
    /// HasOpeningExpiry is named by string here; it must stay in step with the property below.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor("HasOpeningExpiry")] private DateTime? _openingExpiry;
    public bool HasOpeningExpiry => OpeningExpiry is not null;
    /// <summary>
    /// FormulationType's list leaves out MissingComplianceText, matching MissingCompliance, which
    /// takes only type, registration number and technical name.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompliance), nameof(HeaderBadge), nameof(ShowCompliancePrompt),
        nameof(ShowPreview), nameof(PreviewRegistration), nameof(MissingComplianceText), nameof(HasMissingCompliance))]
    private string _registrationNo = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompliance), nameof(HeaderBadge), nameof(ShowCompliancePrompt),
        nameof(ShowPreview), nameof(PreviewTechnical), nameof(MissingComplianceText), nameof(HasMissingCompliance))]
    private string _technicalName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompliance), nameof(HeaderBadge), nameof(ShowCompliancePrompt),
        nameof(ProductTypeText), nameof(HasProductType), nameof(PreviewType), nameof(MissingComplianceText), nameof(HasMissingCompliance))]
    private string? _productType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompliance), nameof(HeaderBadge), nameof(ShowCompliancePrompt),
        nameof(FormulationText), nameof(HasFormulation), nameof(PreviewType))]
    private string? _formulationType;

    // Any compliance edit refreshes the dialog header.
    partial void OnProductTypeChanged(string? value) => HeaderChanged();
    partial void OnFormulationTypeChanged(string? value) => HeaderChanged();
    partial void OnRegistrationNoChanged(string value) => HeaderChanged();
    partial void OnTechnicalNameChanged(string value) => HeaderChanged();

    // -------------------------------------------------------- one picker at a time

    [ObservableProperty] private ChoicePicker? _picker;

    /// <summary>
    /// For edits the quantity field is informational, because ToDraft sends the product's stored
    /// quantity.
    /// </summary>
    public string QtyLabel => IsNew ? "Opening Stock" : "Current Stock";
    public string? QtyHelp => IsNew ? null : "Add stock via Purchases, not here"; // not editable here

    /// <summary>Earliest selectable expiry: 1 Jan 2000.</summary>
    public DateTime ExpiryFirst { get; } = new(2000, 1, 1);
    /// <summary>Latest selectable expiry: 31 Dec 2100.</summary>
    public DateTime ExpiryLast { get; } = new(2100, 12, 31);

    /// <summary>
    /// Resets the optional expiry so a new product is saved without one.
    /// </summary>
    [RelayCommand]
    private void ClearOpeningExpiry() => OpeningExpiry = null;

    /// <summary>
    /// Raised from _isActive's attribute, so the toggle caption follows the checkbox.
    /// </summary>
    public string ActiveText => IsActive ? "Visible in POS & inventory" : "Hidden";

    /// <summary>Sale price per Kg of a bag when both bag weight and sale price are positive, else null.</summary>
    private double? BagPerKg()
    {
        // Example: bag "50" and sale "2500" give 50 per Kg; a bag of "0" or text that does not
        // parse gives null.
        var bag = Real(BagWeightText); var sale = Real(SalePriceText);
        return bag > 0 && sale > 0 ? sale / bag : null;
    }

    // A loose rate below the bag's per-Kg price only warns; it never blocks save.
    public bool ParchoonBelowBag => BagPerKg() is { } perKg && Real(ParchoonPriceText) is var p && p > 0 && p < perKg;

    /// <summary>
    /// Example with 50 per Kg: parchoon 60 gives a gap of 10 ("earn Rs 10 more"), 45 gives −5,
    /// shown as "Rs 5 BELOW", and an empty or zero rate asks for a rate.
    /// </summary>
    public string? ParchoonHint
    {
        get
        {
            if (BagPerKg() is not { } perKg) return null;
            var p = Real(ParchoonPriceText);
            var headline = $"Bag works out to Rs {Core.DartText.ToStringAsFixed(perKg, 0)}/Kg";
            if (p <= 0) return $"{headline} — set a loose rate above this";
            var gap = p - perKg;
            return gap >= 0
                ? $"{headline} — you earn Rs {Core.DartText.ToStringAsFixed(gap, 0)} more per Kg loose"
                : $"{headline} — your loose rate is Rs {Core.DartText.ToStringAsFixed(-gap, 0)} BELOW it";
        }
    }

    /// <summary>
    /// Parse failures and nulls both become 0, which makes BagPerKg and the parchoon checks treat
    /// such input as unset.
    /// </summary>
    private static double Real(string? text) => LegacyInput.TryParse(text) is { } d ? (double)d : 0; // unparseable -> 0

    // ------------------------------------------------------------- compliance preview

    public bool HasCompliance => RegistrationNo.Length > 0 || TechnicalName.Length > 0 ||
                                 ProductType is not null || FormulationType is not null;

    /// <summary>Null when complete (CatalogReference.MissingComplianceText).</summary>
    public string? MissingComplianceText => Domain.Catalog.CatalogReference.MissingComplianceText(
        Domain.Catalog.CatalogReference.MissingCompliance(ProductType, RegistrationNo, TechnicalName));

    /// <summary>
    /// True while any required compliance item is missing, according to CatalogReference.
    /// </summary>
    public bool HasMissingCompliance => MissingComplianceText is not null;

    /// <summary>Basic tab only, while nothing is filled.</summary>
    public bool ShowCompliancePrompt => SelectedTab == 0 && !HasCompliance;

    /// <summary>
    /// Empty and null count alike here, whereas HasCompliance and PreviewType test only for null.
    /// </summary>
    public bool HasProductType => !string.IsNullOrEmpty(ProductType);
    public bool HasFormulation => !string.IsNullOrEmpty(FormulationType);
    /// <summary>
    /// No describer is passed, so a known product type shows as its bare code.
    /// </summary>
    public string ProductTypeText => PickerLabel(ProductType, Domain.Catalog.CatalogReference.ProductTypes, null, "Select product type...");

    public string FormulationText => PickerLabel(FormulationType, Domain.Catalog.CatalogReference.FormulationTypes,
        static c => Domain.Catalog.CatalogReference.FormulationName(c), "Select formulation...");

    /// <summary>
    /// Example: a formulation code found in the options whose FormulationName differs gives "code
    /// —  name". A value not in the options is shown as it is, and an empty value shows the hint.
    /// </summary>
    private static string PickerLabel(string? value, IReadOnlyList<string> options, Func<string, string?>? describe, string hint)
    {
        if (string.IsNullOrEmpty(value)) return hint;
        if (!options.Contains(value)) return value; // value not in options -> the bare value
        var name = describe?.Invoke(value);
        return name is not null && name != value ? $"{value}  —  {name}" : value;
    }

    // Live preview header; each empty slot shows a dash.
    public bool ShowPreview => RegistrationNo.Length > 0 || TechnicalName.Length > 0;
    /// <summary>
    /// Raised from _name's attribute; the other preview slots are raised from their own fields.
    /// </summary>
    public string PreviewProduct => Name.Length == 0 ? "—" : Name;
    public string PreviewTechnical => TechnicalName.Length == 0 ? "—" : TechnicalName;
    public string PreviewRegistration => RegistrationNo.Length == 0 ? "—" : RegistrationNo;
    /// <summary>
    /// Either null part shows a dash, e.g. type set and no formulation gives "type · —".
    /// </summary>
    public string PreviewType => $"{ProductType ?? "—"} · {FormulationType ?? "—"}"; // two slots

    /// <summary>
    /// Assigning Picker replaces any open picker. Choosing a value sets ProductType through its
    /// setter, so notifications and HeaderChanged run before the picker closes.
    /// </summary>
    [RelayCommand]
    private void PickProductType() => Picker = new ChoicePicker("Product Type", "layout-grid",
        "Search product type", Domain.Catalog.CatalogReference.ProductTypes, ProductType,
        describe: null, picked: v => { ProductType = v; Picker = null; }, closed: () => Picker = null);

    [RelayCommand]
    private void PickFormulation() => Picker = new ChoicePicker("Formulation Type", "flask-conical",
        "Search code or name", Domain.Catalog.CatalogReference.FormulationTypes, FormulationType,
        describe: c => Domain.Catalog.CatalogReference.FormulationName(c),
        picked: v => { FormulationType = v; Picker = null; }, closed: () => Picker = null);

    /// <summary>
    /// Both close callbacks and the Escape handling below clear the same Picker field.
    /// </summary>
    [RelayCommand]
    private void ClosePicker() => Picker = null;

    // ------------------------------------------------------------ validation & save

    public ErrorBag Errors { get; } = new();
    /// <summary>
    /// HasSaveError follows SaveError, which is set only by a caught save failure and cleared
    /// before each attempt.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSaveError))] private string? _saveError;
    /// <summary>
    /// Raising CanExecuteChanged on SaveCommand disables the command while the delegate is awaited,
    /// which blocks a second concurrent save.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isSaving;
    public bool HasSaveError => SaveError is not null;

    /// <summary>
    /// Also checked by the Ctrl shortcuts, which call Save directly rather than through the
    /// command.
    /// </summary>
    private bool CanSave() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        // Old field errors are cleared on every attempt, so fixed fields lose their message even
        // when others still fail.
        Errors.Clear();
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        if (LegacyInput.Required(Name, "Product name") is { } nameError) errors["name"] = nameError;
        if (LegacyInput.PositiveNumber(PurchasePriceText, "Purchase price") is { } buyError) errors["purchasePrice"] = buyError;
        if (LegacyInput.PositiveNumber(SalePriceText, "Sale price") is { } saleError) errors["salePrice"] = saleError;
        if (errors.Count > 0)
        {
            Errors.Set(errors);
            // All three checked fields live on Basic, so switching there keeps the focused error
            // visible.
            SelectedTab = 0; // Name/Company/prices live on Basic; first error is in sight
            RequestFocus(errors.Keys.First());
            return;
        }

        // Cleared only after validation passes, so a field-level failure leaves any earlier save
        // error showing.
        SaveError = null;
        IsSaving = true;
        try
        {
            // ToDraft runs only now, after validation. On success the dialog completes with true;
            // a cancellation leaves it open with no message.
            await _save(ToDraft());
            Complete(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is Core.DomainException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // Only these three exception types become inline messages; any other propagates after
            // the finally block resets IsSaving.
            SaveError = ex.Message;
        }
        finally { IsSaving = false; }
    }

    /// <summary>Empty or unparseable numbers become 0; the minimum quantity defaults to 10.</summary>
    public Domain.Catalog.ProductDraft ToDraft() => new()
    {
        Name = Name.Trim(),
        Company = LegacyInput.Blank(Company),
        CategoryId = CategoryId,
        ProductType = ProductType,
        RegistrationNo = LegacyInput.Blank(RegistrationNo),
        TechnicalName = LegacyInput.Blank(TechnicalName),
        FormulationType = FormulationType,
        Barcode = LegacyInput.Blank(Barcode),
        UnitType = UnitType,
        SalePrice = LegacyInput.TryParse(SalePriceText) ?? 0m,
        PurchasePrice = LegacyInput.TryParse(PurchasePriceText) ?? 0m,
        CreditPrice = LegacyInput.TryParse(CreditPriceText) ?? 0m,
        WholesalePrice = LegacyInput.TryParse(WholesalePriceText) ?? 0m,
        ParchoonPrice = LegacyInput.TryParse(ParchoonPriceText) ?? 0m,
        BagWeightKg = LegacyInput.TryParse(BagWeightText) ?? 0m,
        OpeningQuantity = IsNew ? (LegacyInput.TryParse(QtyText) ?? 0) : Product!.Quantity,
        OpeningExpiry = IsNew && OpeningExpiry is { } expiry ? DateOnly.FromDateTime(expiry) : null,
        OpeningBatchNumber = IsNew ? LegacyInput.Blank(OpeningBatchText) : null,
        MinQuantity = LegacyInput.TryParse(MinQtyText) ?? 10m,
        Description = LegacyInput.Blank(Description),
        IsActive = IsActive,
    };

    // -------------------------------------------------------------- chord keys

    public override void Cancel()
    {
        // Closing the picker before base cancel means no picker state outlives the dialog.
        Picker = null; // close the picker first
        base.Cancel();
    }

    /// <summary>
    /// Returning true marks the key as handled. While a picker is open, every key except a bare
    /// Escape goes to it.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (Picker is { } picker)
        {
            if (key == Key.Escape && modifiers == ModifierKeys.None) { Picker = null; return true; } // close the picker only
            return picker.HandleKey(key, modifiers);
        }

        // ctrl means Control alone, so Ctrl+Shift+Enter does nothing here, while the HasFlag test
        // below also lets Ctrl+Shift+Tab switch tabs.
        var ctrl = modifiers == ModifierKeys.Control;
        // Save starts without being awaited, and the key is consumed even while a save is already
        // running.
        if (ctrl && key is Key.Enter or Key.S) { if (CanSave()) Save(); return true; }
        if (modifiers.HasFlag(ModifierKeys.Control) && key == Key.Tab) { SelectedTab = SelectedTab == 0 ? 1 : 0; return true; }
        return false;
    }
}

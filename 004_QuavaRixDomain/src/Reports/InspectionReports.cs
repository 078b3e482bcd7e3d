/*
 * Builds the printable registers an agriculture inspector asks for, and runs the tick list used to
 * pick companies for the company-wise stock report. Each generate method first passes the two
 * permission checks and turns a null filter into an empty one. It then reads rows from a
 * repository, narrows them by the filter, and hands them with the local clock time to the matching
 * Registers builder. Finally it stamps the filter onto the finished document. Settings such as the
 * expiry alert window and the currency symbol are reloaded from the database on each use, not
 * cached. The company-wise report takes two steps: Companies lists the candidates, a CompanyPicker
 * collects the ticks, and CompanyStock builds from the set that Generate returns.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// Holds only the database handle, so each call opens fresh repositories and sees the data as it is
/// at that moment.
/// </summary>
public sealed class InspectionReports
{
    private readonly AgroDatabase _db;

    public const string Title = "Inspector Mode";
    public const string Subtitle = "Official audit reports — one click to generate PDF";
    public const string BannerTitle = "Registers for the Agriculture inspector";
    public const string BannerText = "Select the date range, then tap a register to generate and print its PDF. Check with your Agriculture Department office which registers and details it requires.";

    /// <summary>
    /// The first number of each card equals its position in this list, and OffersWholesale relies
    /// on 3 and 6 being the Sales Register and the Daily Sales Report.
    /// </summary>
    public static readonly IReadOnlyList<InspectorCard> Cards =
    [
        new(0, "Current Stock Report",
            "All products with quantity, price, batch info", "#1B5E20",
            "packageOpen", "Stock Register"),
        new(1, "Batch-wise Stock Report",
            "Stock broken down by each batch number", "#0D47A1",
            "layers", "Batch Stock Register"),
        new(2, "Expiry Report",
            "Expired + expiring products with batch details", "#B71C1C",
            "calendarX", "Expiry Report"),
        new(3, "Sales Register",
            "All sales invoices for selected period", "#4A148C",
            "receiptText", "Sales Register"),
        new(4, "Purchase Register",
            "All purchases with supplier bill numbers", "#004D40",
            "shoppingCart", "Purchase Register"),
        new(5, "Company-wise Stock",
            "Stock grouped by manufacturer / company", "#E65100",
            "building2", "Company Stock Report"),
        new(6, "Daily Sales Report",
            "Sales summary for a single day", "#37474F",
            "calendarCheck", "Daily Sales Report"),
    ];

    public InspectionReports(AgroDatabase database) => _db = database;

    // ---- gate -----------------------------------------------------------

    public static bool CanOpen(Permissions permissions, UserAccount user) =>
        (permissions ?? throw new ArgumentNullException(nameof(permissions)))
            .Can(user, AppAction.ViewInspector);

    /// <summary>
    /// A null exception throws instead of printing an empty message; otherwise the message is
    /// prefixed, so "disk full" shows as "Error: disk full".
    /// </summary>
    public static string ErrorText(Exception e) =>
        "Error: " + (e ?? throw new ArgumentNullException(nameof(e))).Message;

    // ---- the letterhead and the figures ---------------------------------

    private int ExpiryDays() =>
        new SettingsRepository(_db).Load().ExpiryAlertDays;

    /// <summary>
    /// Settings and clock are read at call time, so a header built before a settings change keeps
    /// the old letterhead.
    /// </summary>
    public RegisterHeader Header() =>
        RegisterHeader.From(new SettingsRepository(_db).Load(), _db.Clock.LocalNow);

    /// <summary>
    /// The stored dealer licence setting is passed through as read, which may be null when it was
    /// never saved.
    /// </summary>
    public string Declaration() =>
        RegisterFooter.Declaration(
            new SettingsRepository(_db).Get("dealer_license_no"));

    // ---- generate -------------------------------------------------------

    public RegisterDocument StockRegister(
        UserAccount user, Permissions permissions, RegisterFilter? filter = null)
    {
        // Checked before any repository is opened, so a refused user causes no database reads.
        RequirePrint(user, permissions);
        // A null filter becomes an empty one so that Apply and Titled can run without null checks.
        filter ??= new RegisterFilter();
        // Products are filtered directly here, while the batch-based registers below filter by the
        // product ids that Passing returns.
        return Narrowed(Registers.StockRegister(
            filter.Apply(new ProductRepository(_db).GetAll(true)),
            _db.Clock.LocalNow, ExpiryDays()), filter);
    }

    public RegisterDocument BatchStockRegister(
        UserAccount user, Permissions permissions, RegisterFilter? filter = null)
    {
        RequirePrint(user, permissions);
        filter ??= new RegisterFilter();
        var rows = new ProductBatchRepository(_db).GetStockRegister();
        return Narrowed(Registers.BatchStockRegister(
            filter.Apply(rows, Passing(filter)), _db.Clock.LocalNow, ExpiryDays()), filter);
    }

    public RegisterDocument ExpiryReport(
        UserAccount user, Permissions permissions, RegisterFilter? filter = null)
    {
        RequirePrint(user, permissions);
        filter ??= new RegisterFilter();
        var batches = new ProductBatchRepository(_db);
        // Computed once and applied to both the expired and the expiring lists, so the product
        // catalogue is read a single time.
        var passing = Passing(filter);
        // Read once so the expiring query and the builder get the same window even if the setting
        // changes during the call.
        var days = ExpiryDays();
        var expiring = filter.Apply(batches.GetExpiring(days), passing);
        return Narrowed(Registers.ExpiryReport(
            filter.Apply(batches.GetExpired(), passing), expiring, days), filter);
    }

    public RegisterDocument SalesRegister(
        UserAccount user, Permissions permissions, ReportRange range,
        RegisterFilter? filter = null, bool includeWholesale = false)
    {
        RequirePrint(user, permissions);
        // Checked after the permission gate, so a refused user sees the permission error even when
        // no range is given.
        ArgumentNullException.ThrowIfNull(range);
        filter ??= new RegisterFilter();
        return Narrowed(Registers.SalesRegister(
            filter.Apply(Sales(range, includeWholesale), Passing(filter)),
            range.From, range.To, _db.Clock.LocalNow,
            Symbol(), includeWholesale), filter);
    }

    public RegisterDocument PurchaseRegister(
        UserAccount user, Permissions permissions, ReportRange range,
        RegisterFilter? filter = null)
    {
        RequirePrint(user, permissions);
        ArgumentNullException.ThrowIfNull(range);
        filter ??= new RegisterFilter();
        var repo = new PurchaseRepository(_db);
        return Narrowed(Registers.PurchaseRegister(
            filter.Apply(
                repo.GetAllWithItems(from: range.From, to: range.To),
                Passing(filter)),
            range.From, range.To, _db.Clock.LocalNow), filter);
    }

    // ---- the two-step report --------------------------------------------

    public IReadOnlyList<CompanyStock> Companies(UserAccount user, Permissions permissions)
    {
        // Requires the same print rights as the report it feeds, although it only lists companies
        // with their batch counts and quantities.
        RequirePrint(user, permissions);
        return CompaniesIn(
            new ProductBatchRepository(_db).GetAll(activeOnly: true));
    }

    public RegisterDocument? CompanyStock(
        UserAccount user, Permissions permissions,
        IReadOnlySet<string>? chosen, RegisterFilter? filter = null)
    {
        RequirePrint(user, permissions);
        // A null choice yields null and builds nothing, but the permission gate above has already
        // run.
        if (chosen is null)
        {
            return null;
        }

        filter ??= new RegisterFilter();
        var batches = new ProductBatchRepository(_db);
        var passing = Passing(filter);
        var keep = chosen;
        // A batch with no company is matched under the label "— Unknown —", so that exact text
        // must be in the chosen set for such batches to be kept.
        var kept = filter.Apply(batches.GetAll(activeOnly: true), passing).Where(b =>
            keep.Contains(b.Company ?? "— Unknown —")).ToList();
        return Narrowed(Registers.CompanyStock(kept, _db.Clock.LocalNow, ExpiryDays()), filter);
    }

    public RegisterDocument DailySalesReport(
        UserAccount user, Permissions permissions, ReportRange range,
        RegisterFilter? filter = null, bool includeWholesale = false)
    {
        RequirePrint(user, permissions);
        ArgumentNullException.ThrowIfNull(range);
        filter ??= new RegisterFilter();
        return Narrowed(Registers.DailySalesReport(
            filter.Apply(Sales(range, includeWholesale), Passing(filter)),
            range.From, range.To, _db.Clock.LocalNow,
            Symbol(), includeWholesale), filter);
    }

    // ---- the shop's sale kinds ------------------------------------------

    public static bool OffersWholesale(int card) =>
        card == 3 || card == 6;

    /// <summary>
    /// Without wholesale only retail sales are read; with it both scopes are read, so the totals of
    /// the sales and daily registers change with the flag.
    /// </summary>
    private IReadOnlyList<Sales.Sale> Sales(ReportRange range, bool includeWholesale) =>
        new SaleRepository(_db).GetAllWithItems(
            range.From, range.To,
            scope: includeWholesale
                ? QuavaRix.Domain.Sales.SaleScope.Both
                : QuavaRix.Domain.Sales.SaleScope.Retail);

    // ---- the filter -----------------------------------------------------

    public RegisterFilterOptions FilterOptions(UserAccount user, Permissions permissions)
    {
        // Options come from every product, inactive ones included, so inactive products can still
        // be chosen in the filter.
        RequirePrint(user, permissions);
        return RegisterFilterOptions.From(
            new ProductRepository(_db).GetAll(activeOnly: false));
    }

    /// <summary>One row per company, in ordinal name order.</summary>
    public static IReadOnlyList<CompanyStock> CompaniesIn(
        IEnumerable<ProductBatch> batches)
    {
        // Ordinal ordering puts uppercase before lowercase, so "Zeta" sorts ahead of "alpha".
        var byCompany = Registers.GroupByCompany(batches);
        return byCompany.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(name =>
        {
            var lots = byCompany[name];
            // Quantities are summed as real numbers and converted back, so batches of 2.5 and 3
            // give 5.5. Units carries the tally text that the row subtitle prefers.
            return new CompanyStock(name, lots.Count,
                Dec.FromReal(lots.Aggregate(0.0, (s, b) => s + Dec.ToReal(b.Quantity))))
                { Units = Registers.StockTally(lots) };
        }).ToList();
    }

    // ---- the one kernel -------------------------------------------------

    /// <summary>The product ids passing the filter. Empty when the
    /// filter is empty.</summary>
    private HashSet<long> Passing(RegisterFilter filter) =>
        filter.IsEmpty ? [] : filter.Passing(new ProductRepository(_db).GetAll(false));

    /// <summary>Stamps what the operator narrowed by onto a finished document.</summary>
    private static RegisterDocument Narrowed(
        RegisterDocument document, RegisterFilter filter) =>
        filter.Titled(document);

    /// <summary>
    /// Falls back to "Rs." when the currency setting is absent.
    /// </summary>
    private string Symbol() =>
        new SettingsRepository(_db).Get("currency_symbol") ?? "Rs.";

    // ---- guards ---------------------------------------------------------

    /// <summary>The two gates, in order: ViewInspector first, then ExportData.</summary>
    private static void RequirePrint(UserAccount user, Permissions permissions)
    {
        ReportQueries.Require(user, permissions, AppAction.ViewInspector);
        ReportQueries.Require(user, permissions, AppAction.ExportData);
    }
}

/// <summary>The Company-wise Stock pick.</summary>
public sealed class CompanyPicker
{
    /// <summary>
    /// The full list fixed at construction. Visible filters it, and Status compares the tick count
    /// against its count.
    /// </summary>
    private readonly IReadOnlyList<CompanyStock> _companies;
    /// <summary>
    /// Ticked names persist across searches, so a company hidden by the current search keeps
    /// whatever tick it had.
    /// </summary>
    private readonly HashSet<string> _selected;

    public const string Title = "Company-wise Stock";
    public const string Subtitle = "Choose which companies to include";
    public const string SearchHint = "Search company…";
    public const string NoMatch = "No company matches that search.";

    public string Search { get; private set; } = string.Empty;

    public CompanyPicker(IReadOnlyList<CompanyStock> companies)
    {
        _companies = companies ?? throw new ArgumentNullException(nameof(companies));
        // Every company starts ticked.
        _selected = new HashSet<string>(companies.Select(c => c.Name), StringComparer.Ordinal);
    }

    /// <summary>
    /// A live view of the set, not a copy; Generate gives a snapshot.
    /// </summary>
    public IReadOnlyCollection<string> Selected => _selected;

    public IReadOnlyList<CompanyStock> Visible
    {
        get
        {
            // The search is stored raw and trimmed here, so "  agro " filters the same as "agro".
            var query = DartText.Trim(Search).ToLowerInvariant();
            if (query.Length == 0)
            {
                // An empty query returns the stored list itself rather than a new one.
                return _companies;
            }

            // Matching is a case-insensitive substring test, so "seed" matches "Global Seeds Ltd".
            return _companies
                .Where(c => c.Name.ToLowerInvariant().Contains(query, StringComparison.Ordinal))
                .ToList();
        }
    }

    // ---- the search box -------------------------------------------------

    public void Type(string? text) => Search = text ?? string.Empty;

    // ---- the ticks ------------------------------------------------------

    /// <summary>False on an empty list.</summary>
    public bool AllVisibleSelected
    {
        get
        {
            // Visible is evaluated once so the count check and the tick check see the same list.
            var vis = Visible;
            return vis.Count > 0 && vis.All(c => _selected.Contains(c.Name));
        }
    }

    public bool CanToggleVisible => Visible.Count > 0;

    /// <summary>
    /// Only companies matching the current search change; ticks on hidden companies are left alone.
    /// </summary>
    public void ToggleVisible(bool select)
    {
        foreach (var c in Visible)
        {
            if (select)
            {
                _selected.Add(c.Name);
            }
            else
            {
                _selected.Remove(c.Name);
            }
        }
    }

    /// <summary>
    /// When every visible company is ticked this unticks them, otherwise it ticks them all. With 3
    /// visible and 2 ticked, one tap ticks all 3.
    /// </summary>
    public void TapSelectAll()
    {
        if (CanToggleVisible)
        {
            ToggleVisible(!AllVisibleSelected);
        }
    }

    /// <summary>
    /// Flips one tick by reading its current state from the set.
    /// </summary>
    public void Toggle(string name) => Set(name, !_selected.Contains(name));

    public void Set(string name, bool on)
    {
        if (on)
        {
            _selected.Add(name);
        }
        else
        {
            _selected.Remove(name);
        }
    }

    public bool IsSelected(string name) => _selected.Contains(name);

    /// <summary>"All companies" flips to "All N matching" while filtered.</summary>
    public string SelectAllLabel =>
        DartText.Trim(Search).Length > 0 ? $"All {Visible.Count} matching" : "All companies";

    /// <summary>
    /// Counts every ticked name, including ones hidden by the search.
    /// </summary>
    public string SelectedCount => $"{_selected.Count} selected";

    // ---- the generate ---------------------------------------------------

    public string Status => _selected.Count == 0
        ? "Select at least one company"
        : _selected.Count == _companies.Count
            ? "Every company will be included"
            : $"{_selected.Count} of {_companies.Count} companies";

    /// <summary>
    /// Only an empty selection is shown as an error; a partial one is not.
    /// </summary>
    public bool StatusIsError => _selected.Count == 0;

    public bool CanGenerate => _selected.Count > 0;

    /// <summary>A copy of the ticked company names.</summary>
    public IReadOnlySet<string> Generate()
    {
        // Refuses to hand over an empty selection, so callers should check CanGenerate first to
        // avoid the exception.
        if (!CanGenerate)
        {
            throw new InvalidOperationException("Nothing is ticked.");
        }

        // Copied so later ticks in the picker do not alter the set handed to CompanyStock.
        return new HashSet<string>(_selected, StringComparer.Ordinal);
    }
}

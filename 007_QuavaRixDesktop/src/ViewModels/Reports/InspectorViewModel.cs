/*
 * Shows one tile per inspection register and a shared From/To range, and turns a tapped tile into
 * a PDF in up to three steps. Card 5 first asks for companies through a picker. Every card then
 * reads the unfiltered register and its filter options for an options dialog, and finally prints
 * through PrintActions. BusyIndex and the tile's IsBusy flag are set around each database read and
 * print and cleared in finally blocks; while BusyIndex is set, Open ignores further taps.
 * Confirmed dialog results are kept per card index so the next open starts from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Reports;
using QuavaRix.Printing;
using QuavaRix.Printing.Documents;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>
/// Inspector Mode — the <b>official registers</b> the department's Inspectors ask for:
/// card grid → date-range dialog → PDF. Every body is built by <see cref="InspectionReports"/>.
/// </summary>
[Page("inspector")]
public sealed partial class InspectorViewModel : BackOfficePage
{
    private readonly PrintServices _printing;
    /// <summary>
    /// Keyed by card index. It is written only after the options dialog returns a choice, and that
    /// choice pre-fills the dialog the next time the same card opens.
    /// </summary>
    private readonly Dictionary<int, RegisterChoice> _choices = new();

    /// <summary>
    /// The attributes raise FromChip, ToChip and DaysText when From or To change, but not FromDay
    /// or ToDay, so code that sets From and To raises those two by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FromChip), nameof(DaysText))]
    private DateTime? _from;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToChip), nameof(DaysText))]
    private DateTime? _to;

    /// <summary>
    /// Holds the index of the card whose read or print is running, or null when idle.
    /// </summary>
    [ObservableProperty]
    private int? _busyIndex;

    public InspectorViewModel(AppServices app, BackOfficeData data, PrintServices printing) : base(app, data)
    {
        _printing = printing;
        // Tones is indexed by card.Index, so indexes must stay within its seven entries. Kebab
        // turns an icon key such as "shieldCheck" into "shield-check", and "file2Text" into
        // "file-2-text".
        Cards = InspectionReports.Cards
            .Select(card => new InspectorTile(card, Kebab(card.Icon), Tones[card.Index]))
            .ToList();
        QuickActions = ReportPeriods.InspectorQuickActions
            .Select(q => new ChoiceChip(q.Id, q.Label))
            .ToList();
    }

    public override string Title => "Inspector Mode";
    public override string Subtitle => "Official audit reports — one click to generate PDF";
    public override string Icon => "shield-check";
    public string BannerTitle => "Registers for the Agriculture inspector";
    public string BannerText =>
        "Select the date range, then tap a register to generate and print its PDF. Check with your "
        + "Agriculture Department office which registers and details it requires.";

    public IReadOnlyList<InspectorTile> Cards { get; }
    public IReadOnlyList<ChoiceChip> QuickActions { get; }

    /// <summary>Caption of the "From" date.</summary>
    public string FromChip => From is { } f ? ReportPeriods.InspectorChip("From", f) : string.Empty;

    /// <summary>Caption of the "To" date.</summary>
    public string ToChip => To is { } t ? ReportPeriods.InspectorChip("To", t) : string.Empty;

    /// <summary>Days the chosen range covers.</summary>
    public string DaysText => From is { } f && To is { } t ? ReportPeriods.InspectorDays(f, t) : string.Empty;

    /// <summary>Earliest day a date may pick.</summary>
    public DateTime FirstPickable => ReportPeriods.FirstPickableDay;

    /// <summary>
    /// Latest day a date may pick, computed from <see cref="BackOfficeData.Now"/> while the
    /// data is open.
    /// </summary>
    public DateTime LastPickable =>
        ReportPeriods.InspectorLastPickable(Data.IsOpen ? Data.Now : System.DateTime.Now);

    /// <summary>Calendar date of the "From" — the picker's bindings use these.</summary>
    public DateTime? FromDay
    {
        // Drops the time of day, so the picker sees only the calendar date.
        get => From?.Date;
        // A null from the picker is ignored and From keeps its value. A picked day goes through
        // InspectorPickedFrom before it is stored.
        set { if (value is { } v) From = ReportPeriods.InspectorPickedFrom(v); }
    }

    /// <summary>Calendar date of the "To".</summary>
    public DateTime? ToDay
    {
        get => To?.Date;
        set { if (value is { } v) To = ReportPeriods.InspectorPickedTo(v); }
    }

    protected override Task OnLoadAsync()
    {
        // The initial range is filled only when an end is missing, so a range chosen earlier
        // survives a reload of the page.
        if (From is null || To is null)
        {
            var initial = ReportPeriods.InspectorInitial(Data.Now);
            From = initial.From;
            To = initial.To;
            OnPropertyChanged(nameof(FromDay));
            OnPropertyChanged(nameof(ToDay));
        }
        _ = DomainUser;
        return Task.CompletedTask;
    }

    [RelayCommand]
    public void Quick(ChoiceChip? chip)
    {
        // Returns without change when no chip was passed or its key yields no range.
        if (chip is null || ReportPeriods.InspectorQuick(chip.Key, Data.Now) is not { } range) return;
        From = range.From;
        To = range.To;
        OnPropertyChanged(nameof(FromDay));
        OnPropertyChanged(nameof(ToDay));
    }

    [RelayCommand]
    public async Task Open(InspectorTile? tile)
    {
        // A second tap while any card is busy does nothing.
        if (tile is null || BusyIndex is not null) return;
        // The role check comes before any database read or dialog.
        if (!Can("exportData"))
        {
            App.Toasts.Warning(Denial(AppAction.ExportData), "Not available for your role");
            return;
        }
        var card = tile.Card;
        var (account, permissions) = DomainUser;
        // From and To are copied now, so edits to the range during the awaits below do not change
        // this run.
        var from = From;
        var to = To;
        RegisterDocument? whole = null;

        IReadOnlySet<string>? companies = null;

        // The picker comes first because the company register cannot be built without a company
        // set. A null result means the user cancelled, and Open stops.
        if (card.Index == 5)  // the company site list needs a company — pick first
        {
            CompanyPickerDialog picker;
            try
            {
                BusyIndex = card.Index;
                tile.IsBusy = true;
                IReadOnlyList<CompanyStock> offered;
                try
                {
                    var db = Data.Db;
                    offered = await ReadAsync(() => new InspectionReports(db).Companies(account, permissions));
                }
                finally
                {
                    tile.IsBusy = false;
                    // The busy state is cleared before the picker is shown, so it covers only the
                    // read.
                    BusyIndex = null;
                }
                picker = new CompanyPickerDialog(new CompanyPicker(offered));
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                App.Toasts.Error(InspectionReports.ErrorText(ex), card.Title);
                return;
            }
            companies = await AskAsync(picker);
            if (companies is null) return;
        }

        // The options first, so the dialog can say what the register holds and list it.
        var now = Data.Now;
        // Maps the card index to its register. Index 6, and any index not listed, gives the daily
        // sales report. A missing From or To falls back to now; for example, From null and To set
        // gives a range from now to To. The wholesale flag reaches only the sales register and the
        // daily report.
        RegisterDocument FilterOf(InspectionReports reports, RegisterFilter filter, bool wholesale = false)
        {
            var range = new ReportRange(from ?? now, to ?? now, null);
            return card.Index switch
            {
                0 => reports.StockRegister(account, permissions, filter),
                1 => reports.BatchStockRegister(account, permissions, filter),
                2 => reports.ExpiryReport(account, permissions, filter),
                3 => reports.SalesRegister(account, permissions, range, filter, wholesale),
                4 => reports.PurchaseRegister(account, permissions, range, filter),
                5 => reports.CompanyStock(account, permissions, companies!, filter)
                        ?? throw new InvalidOperationException("No company was chosen."),
                _ => reports.DailySalesReport(account, permissions, range, filter, wholesale),
            };
        }
        RegisterOptionsDialog dialog;
        BusyIndex = card.Index;
        tile.IsBusy = true;
        try
        {
            // The database is fetched here, before ReadAsync, so the lambda uses this db.
            var db = Data.Db;
            (whole, RegisterFilterOptions options) = await ReadAsync(() =>
            {
                var reports = new InspectionReports(db);
                // The first read uses an all-null filter. That unfiltered register supplies the
                // column list for the dialog and can be reused at print time.
                return (
                    FilterOf(reports, new RegisterFilter(null, null, null)),
                    reports.FilterOptions(account, permissions));
            });
            // asksCompany is false for card 5, whose companies were already picked.
            dialog = new RegisterOptionsDialog(
                card,
                RegisterColumns.Of(whole),
                options,
                // The choice set in past visits for this card, if any — so the page
                // remembers the inspector's filter and column choices between opens.
                _choices.GetValueOrDefault(card.Index),
                asksCompany: card.Index is not 5);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            App.Toasts.Error(InspectionReports.ErrorText(ex), card.Title);
            return;
        }
        finally
        {
            tile.IsBusy = false;
            BusyIndex = null;
        }
        var choice = await AskAsync(dialog);
        // A cancelled dialog leaves the remembered choice for this card unchanged.
        if (choice is null) return;
        _choices[card.Index] = choice;

        // The busy state is set again for the whole print and cleared in the finally block.
        BusyIndex = card.Index;
        tile.IsBusy = true;
        try
        {
            // The builder reads Data.Db afresh at print time. ErrorText turns a failure into the
            // message shown to the user.
            await PrintActions.PrintAsync(App, _printing, d =>
            {
                var reports = new InspectionReports(Data.Db);
                // The checkboxes alone change nothing, so the untouched set reuses the
                // first load's document rather than re-reading the database.
                var source = choice.Filter.IsEmpty && !choice.IncludeWholesale
                    ? whole!
                    : FilterOf(reports, choice.Filter, choice.IncludeWholesale);
                // Hidden columns are removed after the document is built, whether it was reused or
                // rebuilt.
                var document = RegisterColumns.Without(source, choice.Hidden);
                var shop = d.Shop();
                return RegisterPdf.Build(
                    document,
                    reports.Header(),
                    reports.Declaration(),
                    DocumentLogo.Load(shop.LogoPath));
            }, card.Title, InspectionReports.ErrorText);
        }
        finally
        {
            tile.IsBusy = false;
            BusyIndex = null;
        }
    }

    /// <summary>camelCase icon key → kebab.</summary>
    public static string Kebab(string camel) =>
        System.Text.RegularExpressions.Regex.Replace(camel, "(?<=[a-z0-9])([A-Z0-9])", "-$1").ToLowerInvariant();

    /// <summary>
    /// One tone per card index, from 0 to 6. For example, card 2 gets "danger" and card 6 gets
    /// "neutral".
    /// </summary>
    private static readonly string[] Tones =
    [
        "brand", "info", "danger", "info", "success", "harvest", "neutral",
    ];
}

using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Settlements;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settlements;

/// <summary>
/// Party-to-party settlement: the register of every direct transfer between two people,
/// where a customer pays your supplier without the money going near your drawer.
///
/// <para>The screen refuses to load until party settlements are switched on.</para>
///
/// <para>A settlement is <b>reversed, never deleted</b>: a reversed row stays in the register.</para>
/// </summary>
[Page("partySettlements")]
public sealed partial class SettlementsViewModel : BackOfficePage
{
    public SettlementsViewModel(AppServices app, BackOfficeData data) : base(app, data) { }

    public override string Title => "Party Settlement";
    public override string Subtitle => "Customer pays your supplier directly — both khatas move, the drawer does not";
    public override string Icon => "arrow-left-right";
    public bool CanManage => Can("managePartySettlements");

    [ObservableProperty] public partial string Query { get; set; } = string.Empty;
    [ObservableProperty] public partial IReadOnlyList<SettlementRow> Rows { get; set; } = Array.Empty<SettlementRow>();
    [ObservableProperty] public partial string TotalText { get; set; } = string.Empty;
    public string SearchHint => "Search customer, supplier or reference…";
    public bool IsEmpty => IsLoaded && Rows.Count == 0;
    public string EmptyTitle => "No settlements yet";
    public string EmptyBody =>
        "Use this when you tell a customer to pay one of your suppliers directly. "
        + "His khata and the supplier khata both come down by the same amount.";

    public const string SwitchedOffText =
        "Party settlements are switched off. Turn them on in Settings → Modules → Party & Settlement Modules first.";

    private IReadOnlyList<PartySettlement> _all = Array.Empty<PartySettlement>();

    protected override Task OnLoadAsync() => LoadDataAsync(
        () =>
        {
            // Checked on every load, not only the first, so switching the module off in Settings
            // shuts the register on its next refresh.
            if (!new PartySettlementService(Data.Db).ScreenEnabled())
                throw new InvalidOperationException(SwitchedOffText);

            var repo = new PartySettlementRepository(Data.Db);
            // The rows and the total are read in one pass, so the heading total comes from the
            // same load as the list.
            return (settlements: repo.GetAll(), total: repo.TotalSettled());
        },
        read =>
        {
            // The full unfiltered list is kept so typing in the search box can refilter without
            // reading the database again.
            _all = read.settlements;
            TotalText = Fmt.Money(read.total);
            Present(); // one place decides how the rows look, filtered or not
        },
        MainSlot);

    private void Present()
    {
        // Row details are worked out against the shop's own clock when the data is open, and fall
        // back to this machine's clock otherwise.
        var now = Data.IsOpen ? Data.Now : DateTime.Now;
        Rows = PartySettlementRules.Filter(_all, Query).Select(s => new SettlementRow(
            Settlement: s,
            Customer: s.CustomerName ?? "—",
            Supplier: s.SupplierName ?? "—",
            Detail: PartySettlementRules.RowDetail(s, now),
            Amount: Fmt.Money(s.Amount),
            IsReversed: s.IsCancelled,
            ShowsReverse: PartySettlementRules.ShowsReverse(CanManage, s))).ToList();
        // IsEmpty is computed, so its change must be raised by hand after Rows is replaced.
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnQueryChanged(string value) => Present();

    [RelayCommand]
    public async Task Record()
    {
        // The command is hidden from users without the manage permission, but this check stops it
        // running anyway if it is invoked.
        if (!CanManage) return;
        var (user, permissions) = DomainUser;

        // Who can be chosen is read fresh, never taken from the screen's own lists.
        var db = Data.Db;
        var (customers, suppliers) = await ReadAsync(() => (
            new CustomerRepository(db).GetAll(true),
            new SupplierRepository(db).GetAll(true)));

        // The dialog records the settlement itself through the service, so a failing record can be
        // shown in the dialog instead of closing it.
        var dialog = new SettlementDialog(customers, suppliers, Data.Now,
            input => new PartySettlementService(Data.Db).Record(user, permissions, input));
        if (!await AskAsync<bool>(dialog)) return;

        App.Toasts.Success("Both khatas have moved.", "Settlement recorded");
        // Reloaded from the database, not patched locally, so the new row and the total reflect
        // what was actually stored.
        await LoadAsync();
    }

    [RelayCommand]
    public async Task Reverse(SettlementRow? row)
    {
        // Only rows that offered the reverse button can be reversed; the same rule decided which
        // rows show it.
        if (row is null || !row.ShowsReverse) return;
        var (user, permissions) = DomainUser;
        var settlement = row.Settlement;

        if (!await AskAsync<bool>(new ReverseSettlementDialog(settlement,
                reason => new PartySettlementService(Data.Db).Cancel(user, permissions, settlement.Id, reason)))) return;

        // A reversed settlement stays in the register, so reloading shows it marked reversed
        // rather than removed.
        await LoadAsync();
    }
}

/// <summary>One register row — the settlement and the text it shows, so the view binds to
/// something already decided rather than working it out itself.</summary>
public sealed record SettlementRow(
    PartySettlement Settlement,
    string Customer,
    string Supplier,
    string Detail,
    string Amount,
    bool IsReversed,
    bool ShowsReverse);

/// <summary>
/// Reverses a settlement: asks for a reason, then hands it to the service.
/// </summary>
public sealed partial class ReverseSettlementDialog : FormDialog
{
    public ReverseSettlementDialog(PartySettlement settlement, Action<string> reverse)
    {
        Settlement = settlement;
        Question = PartySettlementRules.ReverseQuestion(settlement);
        _reverse = reverse;
    }

    public PartySettlement Settlement { get; }
    public string Question { get; }
    public override string Title => "Reverse this settlement?";
    public override string Subtitle => Settlement.SettlementNumber;
    public override string Icon => "rotate-ccw";
    public override string Tone => "danger";
    public override double Width => 460;
    public override string SubmitLabel => "Reverse";
    public override string CancelLabel => "Keep it";
    public override bool SubmitIsDanger => true;

    private readonly Action<string> _reverse;

    [ObservableProperty] public partial string Reason { get; set; } = string.Empty;

    /// <summary>
    /// The reason is passed exactly as typed, even when empty; whether that is accepted is up to
    /// the service.
    /// </summary>
    protected override void Save() => _reverse(Reason);
}

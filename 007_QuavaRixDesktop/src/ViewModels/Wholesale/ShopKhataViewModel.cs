/*
 * Lists the shops, filtered by name as the user types, and shows the chosen shop's statement with
 * its balance. All shops are read once per load and filtered in memory, while choosing a shop
 * reads that shop's statement from the backend. A failed read raises a toast and leaves the
 * statement null, which empties the balance tile and the grid. Receive and Pay open
 * ShopMoneyDialog, whose save callback posts the money through the backend; after a confirmed save
 * the page reloads and reads the same shop's statement again.
 */
using Microsoft.Data.Sqlite;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Ledger;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Wholesale;
using QuavaRix.Interop.Export;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// Shop Khata: the shops on the left, searched by name; the chosen shop's statement on the right,
/// with money received from it and money paid to it recorded through <see cref="ShopMoneyDialog"/>.
/// </summary>
[Page("shopKhata")]
public sealed partial class ShopKhataViewModel : DialogPageViewModel
{
    private readonly WholesaleBackend _backend;
    private readonly PrintServices _printing;
    /// <summary>
    /// Every shop from the last load; Show filters this copy, so typing in the search box never
    /// touches the database.
    /// </summary>
    private IReadOnlyList<Shop> _all = [];

    public ShopKhataViewModel(AppServices app, WholesaleBackend backend, PrintServices printing) : base(app)
    {
        _backend = backend;
        _printing = printing;
    }

    public override string Title => "Shop Khata";
    public override string Icon => "book-open";

    [ObservableProperty] private string _shopQuery = string.Empty;
    [ObservableProperty] private IReadOnlyList<Shop> _shops = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShop))] private Shop? _selectedShop;
    /// <summary>
    /// Setting the statement also raises BalanceText and Lines, so the tile and the grid recompute
    /// from the new value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BalanceText), nameof(Lines))] private ShopStatement? _statement;

    public bool HasShop => SelectedShop is not null;
    public string BalanceText => Statement is null ? string.Empty : ShopKhataView.BalanceTile(Statement);

    /// <summary>The statement's rows as the khata grid shows them.</summary>
    public IReadOnlyList<KhataLine> Lines => Statement?.Lines.Select(l => new KhataLine(l)).ToList() ?? [];

    private SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Sign in to see the shop khata.");

    protected override Task OnLoadAsync()
    {
        // Reading User forces the sign-in check first, so a signed-out load fails with
        // InvalidOperationException before any query runs.
        _ = User;
        // A SQLite failure is rethrown as InvalidOperationException with the same message, keeping
        // the original as its inner exception.
        try { _all = _backend.Shops(); }
        catch (SqliteException ex) { throw new InvalidOperationException(ex.Message, ex); }
        Show();
        return Task.CompletedTask;
    }

    partial void OnShopQueryChanged(string value) => Show();

    /// <summary>
    /// Clearing the selection empties the statement without calling the backend.
    /// </summary>
    partial void OnSelectedShopChanged(Shop? value) => Statement = value is null ? null : Read(value.Id);

    private void Show()
    {
        var query = ShopQuery.Trim();
        // A blank or all-space query shows every shop; otherwise the match is a case-insensitive
        // substring, so "ali" finds "Ali Traders".
        Shops = query.Length == 0 ? _all
            : _all.Where(s => s.ShopName.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Returns null after a toast for domain, invalid-operation and SQLite errors; any other
    /// exception propagates to the caller.
    /// </summary>
    private ShopStatement? Read(long shopId)
    {
        try { return _backend.Statement(User, shopId); }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            App.Toasts.Error(ex.Message, "Shop khata");
            return null;
        }
    }

    [RelayCommand]
    private void Pick(Shop? shop) => SelectedShop = shop;

    /// <summary>Exports the chosen shop's whole statement as a worksheet.</summary>
    [RelayCommand]
    public async Task Excel()
    {
        // Nothing is exported while no statement is loaded or when PrintActions.Guard returns
        // false.
        if (Statement is not { } statement || !PrintActions.Guard(App, "Excel")) return;
        await PrintActions.ExportAsync(App, _printing, x => ExcelExports.ShopKhata(
            statement.Shop, StatementExports.Entries(statement.Lines), x.Settings, x.Now), "Excel");
    }

    /// <summary>Money received from the shop: cash or a bank method onto its khata, or a cheque filed.</summary>
    [RelayCommand]
    private Task Receive() => RecordAsync(receive: true);

    /// <summary>Money paid to the shop.</summary>
    [RelayCommand]
    private Task Pay() => RecordAsync(receive: false);

    private async Task RecordAsync(bool receive)
    {
        if (SelectedShop is not { } shop) return;
        // The user is read before the dialog opens, so a signed-out page throws here, and the save
        // callback posts with this captured user.
        var user = User;
        ShopMoneyOptions options;
        try
        {
            // Only a SQLite failure is caught here; it raises a toast and no dialog opens.
            var settings = _backend.Settings();
            options = new ShopMoneyOptions(settings.ChequeEnabled, settings.AutoPostToAccounts,
                _backend.Accounts(), _backend.DefaultAccountFor, _backend.Today);
        }
        catch (SqliteException ex) { App.Toasts.Error(ex.Message, "Shop khata"); return; }

        var dialog = new ShopMoneyDialog(shop, receive, d =>
        {
            var on = d.When(_backend.Now);
            var note = Num.Blank(d.Note);
            // Paying always posts a payment; receiving files a cheque when the dialog takes one,
            // and otherwise records cash or a bank method with who received it.
            if (!receive)
                _backend.Pay(user, shop.Id, d.Value, note, d.Method, d.AccountId, on);
            else if (d.TakesCheque)
                _backend.ReceiveCheque(user, shop.Id, d.Value, note, new ChequeDetailsInput(d.ChequeNumber.Trim(),
                    Num.Blank(d.ChequeBank), d.ChequeDate is { } c ? DateOnly.FromDateTime(c) : null), on);
            else
                _backend.Receive(user, shop.Id, d.Value, note, d.ReceivedBy, d.Method, d.AccountId, on);
            return true;
        }, options);
        // A cancelled dialog answers the default false, so nothing is toasted or reloaded.
        if (!await ShowAsync<bool>(dialog)) return;
        App.Toasts.Success(receive
            ? dialog.TakesCheque ? ShopKhataView.ChequeFiledMessage(dialog.Value, shop.ShopName)
                : ShopKhataView.ReceivedMessage(dialog.Value, shop.ShopName)
            : ShopKhataView.PaidMessage(dialog.Value, shop.ShopName), "Shop khata");
        await LoadAsync();
        // The statement is read for the shop captured at the start, so the new entry appears under
        // the shop it was posted to.
        Statement = Read(shop.Id);
    }
}

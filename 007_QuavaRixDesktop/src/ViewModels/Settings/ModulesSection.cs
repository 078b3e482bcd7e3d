/*
 * Builds the switches for optional modules and rules, each fed a setting field the page returns
 * for a key and default, mostly "false". Switches that need consent get a callback: most go
 * through AskRule, which shows a question dialog only when ModuleSwitchRules returns one for the
 * key, direction and current counts, while the cheque switch can only be refused with a notice.
 * LoadCountsAsync reads the counts on a worker thread, then sets indicators, the auto-post warning
 * and the account mapping rows; until it has run, questions see ModuleCounts.Empty. The idle-lock
 * minutes live as text, with a choice list kept in step with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Settlements;

namespace QuavaRix.Desktop.ViewModels.Settings;

public sealed partial class ModulesSection : ObservableObject
{
    private readonly SettingsViewModel _page;

    public ModulesSection(SettingsViewModel page)
    {
        _page = page;

        // Counting goes to the database, so a module's name shows at once
        // and a count a moment after.
        Wholesale = new ModuleSwitch(page.Field("wholesale_enabled", "false"),
            ModuleSwitchRules.Wholesale.Title, ModuleSwitchRules.Wholesale.OnText, ModuleSwitchRules.Wholesale.OffText,
            ModuleTexts.Wholesale, AskWholesaleOff,
            onNote: new("Set a wholesale rate on each product, and mark the shop customers in the Customers screen. A product with no wholesale rate falls back to its normal price.", "brand", "info"));

        // No change callback is passed here or for AutoPost, unlike the switches that ask or
        // refuse first.
        Parchoon = new ModuleSwitch(page.Field("parchoon_enabled", "false"),
            ModuleSwitchRules.Parchoon.Title, ModuleSwitchRules.Parchoon.OnText, ModuleSwitchRules.Parchoon.OffText, ModuleTexts.Parchoon,
            null, "tile", "scale", null);

        Bookings = new ModuleSwitch(page.Field("bookings_enabled", "false"),
            ModuleSwitchRules.Bookings.Title, ModuleSwitchRules.Bookings.OnText, ModuleSwitchRules.Bookings.OffText,
            ModuleTexts.Bookings, AskBookingsOff, "tile", "calendar-check", null);

        // Default "15" matches the fallback IdleMinutes uses when the text does not parse.
        IdleLock = page.Field("idle_lock_minutes", "15");
        IdleChoices = ModuleSwitchRules.IdleChoices.Select(c => new Choice(c.Item1, c.Item2)).ToList();
        // Any property change on the field resyncs the choices, so text set from elsewhere moves
        // the selection; the call below covers the starting value, which raises no event.
        IdleLock.PropertyChanged += (_, _) => SyncIdle();
        SyncIdle();

        TwoWay = new ModuleSwitch(page.Field("two_way_trading_enabled", "false"),
            ModuleSwitchRules.TwoWay.Title, ModuleSwitchRules.TwoWay.OnText, ModuleSwitchRules.TwoWay.OffText,
            ModuleTexts.TwoWay, AskTwoWayOff,
            onNote: new("On the Customers screen, use Link to join a customer and a supplier that are the same business. Sold them 50,000 and bought 200,000 from them shows as one balance: 150,000 you owe — not two figures to reconcile by hand.", "brand", "info"));

        Settlements = new ModuleSwitch(page.Field("party_settlements_enabled", "false"),
            ModuleSwitchRules.Settlements.Title, ModuleSwitchRules.Settlements.OnText, ModuleSwitchRules.Settlements.OffText,
            ModuleTexts.Settlement, AskSettlementsOff,
            onNote: new("Party Settlement appears under Finance. These settlements never reach the day book, because the money never reaches your drawer.", "brand", "info"));

        // RefuseChequesOff can only block the change with a notice, never ask; the initializer
        // gives this switch's indicator its own tone and icon.
        Cheques = new ModuleSwitch(page.Field("cheque_enabled", "false"),
            ModuleSwitchRules.Cheques.Title, ModuleSwitchRules.Cheques.OnText, ModuleSwitchRules.Cheques.OffText,
            ModuleTexts.Cheques, RefuseChequesOff, "tile", "scroll-text", null) { IndicatorTone = "warning", IndicatorIcon = "lock" };

        AutoPost = new ModuleSwitch(page.Field("auto_post_to_accounts", "false"),
            ModuleSwitchRules.AutoPost.Title, ModuleSwitchRules.AutoPost.OnText, ModuleSwitchRules.AutoPost.OffText,
            ModuleTexts.AutoPost, null, "box", "arrow-right-left", null);
        // ShowMappings is computed from AutoPost.IsOn, so its notice is raised only when IsOn
        // changes.
        AutoPost.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModuleSwitch.IsOn)) OnPropertyChanged(nameof(ShowMappings));
        };

        DeleteSale = new ModuleSwitch(page.Field("delete_sale_enabled", "false"),
            ModuleSwitchRules.DeleteSale.Title, ModuleSwitchRules.DeleteSale.OnText, ModuleSwitchRules.DeleteSale.OffText,
            ModuleTexts.DeleteSale,
            mayChange: on => AskRule("delete_sale_enabled", on),
            onNote: new("A sale that already has a return against it cannot be deleted — delete the return first. Cashiers do not get this button whatever this setting says.", "warning", "triangle-alert"));

        PermanentDelete = new ModuleSwitch(page.Field("permanent_delete_enabled", "false"),
            ModuleSwitchRules.PermanentDelete.Title, ModuleSwitchRules.PermanentDelete.OnText, ModuleSwitchRules.PermanentDelete.OffText,
            ModuleTexts.PermanentDelete,
            mayChange: on => AskRule("permanent_delete_enabled", on),
            onNote: new("This cannot be undone, and no backup is taken for you. Take a backup first if the party has any real history. Only Admin gets this button, whatever this setting says.", "danger", "triangle-alert"));

        DeleteBankEntry = new ModuleSwitch(page.Field("delete_bank_entry_enabled", "false"),
            ModuleSwitchRules.DeleteBankEntry.Title, ModuleSwitchRules.DeleteBankEntry.OnText, ModuleSwitchRules.DeleteBankEntry.OffText,
            ModuleTexts.DeleteBankEntry,
            mayChange: on => AskRule("delete_bank_entry_enabled", on));
    }

    public ModuleSwitch Wholesale { get; }
    public ModuleSwitch Parchoon { get; }
    public ModuleSwitch Bookings { get; }
    public SettingField IdleLock { get; }
    public IReadOnlyList<Choice> IdleChoices { get; }
    public FeatureDetail IdleDetail => ModuleTexts.IdleLock;
    public ModuleSwitch TwoWay { get; }
    public ModuleSwitch Settlements { get; }
    public ModuleSwitch Cheques { get; }
    public ModuleSwitch AutoPost { get; }
    public ModuleSwitch DeleteSale { get; }
    public ModuleSwitch PermanentDelete { get; }
    public ModuleSwitch DeleteBankEntry { get; }
    public bool ShowMappings => AutoPost.IsOn;
    public bool HasMappings => Mappings.Count > 0;

    /// <summary>
    /// Parses with a leading sign allowed but no whitespace or separators: "30" gives 30 and "-5"
    /// gives -5, while "", "abc" or "30 " fall back to 15.
    /// </summary>
    public int IdleMinutes => int.TryParse(IdleLock.Text, System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 15;

    private void SyncIdle()
    {
        // A choice is selected exactly when its value equals IdleMinutes; a value that matches no
        // choice leaves none selected.
        foreach (var choice in IdleChoices) choice.IsSelected = (int)choice.Value == IdleMinutes;
    }

    /// <summary>
    /// Starts as Empty so RuleCounts works before LoadCountsAsync finishes.
    /// </summary>
    [ObservableProperty] private ModuleCounts _counts = ModuleCounts.Empty;

    [ObservableProperty] private IReadOnlyList<AccountMappingRow> _mappings = Array.Empty<AccountMappingRow>();

    [RelayCommand]
    private void ChooseIdle(Choice choice)
    {
        // Written in invariant culture so IdleMinutes parses it back to the same number.
        IdleLock.Text = ((int)choice.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        SyncIdle();
    }

    public async Task LoadCountsAsync()
    {
        var db = _page.Backend.Db;

        try
        {
            // All seven reads run in order on one worker thread; a failure in any of them discards
            // the others too.
            Counts = await Task.Run(() => new ModuleCounts(
                new BookingRepository(db).GetAll("Open", null).Count,
                new CustomerRepository(db).CountLinked(),
                new PartySettlementRepository(db).GetAll(null, null, null).Count,
                db.Read(ChequeRepository.OutstandingTotals),
                new BankRepository(db).GetAccounts(true),
                db.Read(AccountPosting.Mappings),
                new ShopRepository(db).GetAll(true).Count));
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // Only SQLite and invalid-operation errors are caught; they are logged and every count
            // drops to Empty, so the steps below still run. Other exceptions leave the method.
            AppLog.Error("Reading the module counts", ex);
            Counts = ModuleCounts.Empty;
        }

        // Three open bookings show "3 open"; none clears the indicator to null.
        Bookings.Indicator = Counts.OpenBookings > 0 ? $"{Counts.OpenBookings} open" : null;
        Cheques.Indicator = ChequeRegisterRules.LockLine(true, Counts.OutstandingCheques);

        // With no wallet or bank account the switch carries a warning and, below, no mapping rows
        // are built.
        AutoPost.Warning = Counts.Accounts.Count == 0 ? "Add a wallet or bank account first." : null;

        // AskEveryTime comes first, then one entry per account; this one list is shared by every
        // mapping row.
        var choices = new List<AccountChoice> { AccountChoice.AskEveryTime };
        choices.AddRange(Counts.Accounts.Select(AccountChoice.Of));

        // One row per posting method, preset to its stored account from Counts.Mappings or the
        // default when the method has none, and handed SaveMappingAsync to store a change.
        Mappings = Counts.Accounts.Count == 0
            ? new List<AccountMappingRow>()
            : ModuleTexts.PostingMethods.Select(m => new AccountMappingRow(m, choices,
                Counts.Mappings.GetValueOrDefault(m),
                (method, accountId) => SaveMappingAsync(method, accountId))).ToList();

        // HasMappings is derived from Mappings, and the generated Mappings setter notifies only
        // Mappings, so this notice is raised by hand.
        OnPropertyChanged(nameof(HasMappings));
    }

    private Task SaveMappingAsync(string method, long? accountId)
        => Task.Run(() => _page.Backend.Db.Write(s => AccountPosting.SetDefaultAccount(s, method, accountId)));

    private Task<bool> Ask(QuestionDialog dialog) => AskAsync(dialog);
    private async Task<bool> AskAsync(QuestionDialog dialog) => await _page.ShowAsync<bool>(dialog);

    private ModuleSwitchCounts RuleCounts => new(
        Counts.OpenBookings, Counts.LinkedParties, Counts.Settlements, Counts.Shops, Counts.OutstandingCheques);

    private Task<bool> AskRule(string key, bool on,
        string confirmStyle = "BtnPrimary", string tone = "brand", string icon = "circle-help")
    {
        // No question for this key and direction lets the change through without a dialog;
        // otherwise the dialog's boolean answer decides.
        var question = ModuleSwitchRules.Question(key, on, RuleCounts);
        return question is null
            ? Task.FromResult(true)
            : Ask(new QuestionDialog(question.Title, question.Lead, question.Paragraphs,
                question.Confirm, question.Cancel, confirmStyle, tone, icon, 460));
    }

    /// <summary>
    /// Bookings and wholesale ask in warning style; two-way trading and settlements keep the
    /// defaults.
    /// </summary>
    private Task<bool> AskBookingsOff(bool on)
        => AskRule("bookings_enabled", on, "BtnWarning", "warning", "calendar-check");

    private Task<bool> AskWholesaleOff(bool on)
        => AskRule("wholesale_enabled", on, "BtnWarning", "warning", "store");

    private Task<bool> AskTwoWayOff(bool on)
        => AskRule("two_way_trading_enabled", on);

    private Task<bool> AskSettlementsOff(bool on)
        => AskRule("party_settlements_enabled", on);

    private async Task<bool> RefuseChequesOff(bool on)
    {
        var refusal = ModuleSwitchRules.Refusal("cheque_enabled", on, RuleCounts);
        if (refusal is null) return true;

        // The notice's result is ignored: once a refusal exists the change is always blocked.
        await _page.ShowAsync<bool>(new NoticeDialog("Settle the cheques first", refusal, "warning", "triangle-alert"));
        return false;
    }
}

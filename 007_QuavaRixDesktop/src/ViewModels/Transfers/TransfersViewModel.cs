/*
 * Shows the stock transfers of this PC's home branch and runs the actions on them. A load captures
 * the open tab, the status filter and the home branch id. It reads one list and a count of
 * incoming transfers in a single database read, and Present rebuilds the tab chips, the status
 * chips and the display rows from that read. Tab and status commands change the filters and then
 * reload. The new, send, discard, receive and call-back actions each go through a confirmation or
 * dialog, call a TransferService, show a toast and then reload the list.
 */
using System.Data;

using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>The transfers workspace of a branch: what is going out of it and what is coming to it.</summary>
/// <param name="app">The application services.</param>
/// <param name="data">The shared back-office data.</param>
/// <param name="branches">The active branches and this computer's own.</param>
/// <param name="cloud">The cloud handed to the transfer service; may be null.</param>
/// <param name="sync">The replication state; may be null.</param>
[Page("transfers")]
public sealed partial class TransfersViewModel : BackOfficePage
{
    /// <summary>The tab key for transfers coming to this branch.</summary>
    public const string Coming = "coming";
    /// <summary>The tab key for transfers this branch sent.</summary>
    public const string Sent = "sent";
    /// <summary>The tab key for every transfer of this branch.</summary>
    public const string All = "all";

    /// <summary>
    /// Home fixes the single branch this page lists, and Others supplies the destinations offered
    /// by New.
    /// </summary>
    private readonly BranchSession _branches;
    /// <summary>
    /// Handed to every TransferService this page builds, and may be null.
    /// </summary>
    private readonly ITransferCloud? _cloud;
    /// <summary>
    /// When null, WaitsForCloud is false, so a receipt never reports that it waits for the cloud.
    /// </summary>
    private readonly ISyncStatus? _sync;

    [ObservableProperty] private IReadOnlyList<ChoiceChip> _tabs = [];
    [ObservableProperty] private IReadOnlyList<ChoiceChip> _statuses = [];
    [ObservableProperty] private string _tab = Coming;
    /// <summary>
    /// Null means every status. The "Every status" chip carries an empty key, which ShowStatus
    /// turns back into null.
    /// </summary>
    [ObservableProperty] private string? _status;
    [ObservableProperty] private IReadOnlyList<TransferRow> _rows = [];
    [ObservableProperty] private TransferRow? _selected;

    public TransfersViewModel(
        AppServices app,
        BackOfficeData data,
        BranchSession branches,
        ITransferCloud? cloud = null,
        ISyncStatus? sync = null) : base(app, data)
    {
        _branches = branches;
        _cloud = cloud;
        _sync = sync;
    }

    /// <summary>
    /// What a received transfer reports, and the burden a receipt that still waits for the cloud leaves.
    /// </summary>
    public static string ReceivedMessage(Transfer received, bool waitsForCloud)
    {
        ArgumentNullException.ThrowIfNull(received);
        // Any positive shortage value selects the short-receipt wording. A value of 0 or less
        // reads as a full receipt.
        var reported = received.ShortageValue > 0m
            ? "Received. " + received.Display + " came short: the shortfall is kept on the transfer and in the Transfer shortages report."
            : "Received. The stock is in this branch now.";
        // With a shortage and sync offline, the toast is the shortage sentence followed by the
        // offline sentence. With neither, it is only "Received. The stock is in this branch now."
        return waitsForCloud
            ? reported + " This PC is offline: the stock is confirmed when it is next online. If the sender called "
              + "the transfer back meanwhile, the receipt is undone and any sale from this stock shows in Sync issues."
            : reported;
    }

    /// <summary>True when two-way replication is on and sync is offline or in error.</summary>
    private bool WaitsForCloud()
        => _sync?.State is (SyncState.Offline or SyncState.Error) && Data.Db.Read(TwoWayState.IsOn);

    public override string Title => "Stock Transfers";

    public override string Subtitle
    {
        get
        {
            // Home is null until the PC's branch is chosen, and then the subtitle leaves out the
            // branch name.
            var home = _branches.Home;
            return home is null
                ? "Stock sent between branches"
                : $"Stock sent between branches · this PC is {home.Display}";
        }
    }

    public override string Icon => "arrow-right-left";

    /// <summary>True when the loaded list has no rows.</summary>
    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    /// <summary>The empty-state heading for the open tab.</summary>
    public string EmptyTitle => Tab switch
    {
        Coming => "Nothing is coming to this branch",
        Sent => "This branch has sent nothing yet",
        _ => "No transfers yet",
    };

    /// <summary>True when this user may send a transfer from the active branch.</summary>
    public bool CanSendTransfers => Can(BranchRights.Code(BranchAction.SendTransfers));

    /// <summary>True when this user may receive one from the active branch.</summary>
    public bool CanReceiveTransfers => Can(BranchRights.Code(BranchAction.ReceiveTransfers));

    protected override Task OnLoadAsync()
    {
        // Tab, Status and the home id are copied before the read, so the rows and the chips in
        // Present match the filters that were in force when the load began, even if a later tab
        // click changes them.
        var tab = Tab;
        var status = Status;
        var home = _branches.Home?.Id;
        return LoadDataAsync(
            () =>
            {
                // Each branch keeps its own stock, so this screen is confined to the PC's own branch: a branch
                // sends and receives, nobody else's books move.
                var branch = home ?? throw new InvalidOperationException(
                    "Choose this PC's branch first: transfers are sent and received branch by branch.");
                // Any key other than Coming or Sent lists every transfer of the branch.
                var view = tab switch
                {
                    Coming => TransferView.Incoming,
                    Sent => TransferView.Outgoing,
                    _ => TransferView.All,
                };
                // The list is capped at 500 rows, while the incoming count is read separately, so
                // the tab badge does not depend on the filter or the cap.
                return Data.Db.Read(s => (
                    Transfers: TransferRepository.List(s, branch, view, status, 500),
                    Incoming: TransferRepository.IncomingCount(s, branch),
                    Branch: branch));
            },
            read => Present(read.Transfers, read.Incoming, read.Branch, tab, status),
            MainSlot);
    }

    private void Present(
        IReadOnlyList<Transfer> list,
        int incoming,
        long branch,
        string tab,
        string? status)
    {
        Tabs =
        [
            new ChoiceChip(Coming, "Coming here", "arrow-down-to-line")
            {
                // A badge appears only for a positive count: 3 shows "3", and 0 shows no badge.
                // The invariant culture keeps the digits plain.
                IsSelected = tab == Coming,
                Count = incoming > 0 ? incoming.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            },
            new ChoiceChip(Sent, "Sent from here", "send") { IsSelected = tab == Sent },
            new ChoiceChip(All, "All", "list") { IsSelected = tab == All },
        ];

        // The first chip has an empty key and is selected only when no status is set.
        var chips = new List<ChoiceChip>
        {
            new(string.Empty, "Every status", null) { IsSelected = status is null },
        };
        // On the coming tab, draft is left out of the chips.
        chips.AddRange(TransferStatus.All
            // A draft was never sent, so it is no status of the coming tab's to choose.
            .Where(s => tab != Coming || s != "draft")
            .Select(s => new ChoiceChip(s, TransferStatus.Label(s), null) { IsSelected = status == s }));
        Statuses = chips;

        // IsEmpty, EmptyTitle and Subtitle are computed properties, so their change notices are
        // raised by hand after Rows is replaced.
        Rows = [.. list.Select(t => Row(t, branch))];
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(Subtitle));
    }

    private TransferRow Row(Transfer t, long branch)
    {
        // Direction is judged against the loaded branch, and every action flag below depends on
        // it.
        var incoming = t.ToBranch == branch;
        // When SentAt is null, the creation time is shown instead.
        var when = t.SentAt ?? t.CreatedAt;
        // If the stored text does not parse, it is shown raw instead of formatted.
        var moment = LegacyDates.TryParse(when);
        // The line count uses the singular only for exactly one item, so 1 gives "1 line" and 3
        // gives "3 lines". A draft shows a dash in place of a money value. A called-back transfer
        // shows "Called back" whatever its status, and a received transfer with a positive
        // shortage shows "Received short".
        return new TransferRow(
            t,
            t.Display,
            moment is { } stamp ? Fmt.Date(stamp) : when,
            $"{t.FromBranchName}  →  {t.ToBranchName}",
            $"{t.Items.Count} {(t.Items.Count == 1 ? "line" : "lines")} · {TransferRules.Qty(t.QtySent)}",
            t.Status == "draft" ? "—" : Fmt.Money(t.ValueSent),
            t.CalledBack
                ? "Called back"
                : t.Status == "received" && t.ShortageValue > 0m
                    ? "Received short"
                    : t.StatusLabel,
            Tone(t),
            incoming,
            !incoming && t.Status == "draft" && CanSendTransfers,
            !incoming && t.Status == "draft" && CanSendTransfers,
            incoming && t.Status == "in_transit" && CanReceiveTransfers,
            !incoming && t.Status == "in_transit" && CanSendTransfers);
    }

    /// <summary>The badge tone for a transfer in this state (a shortage is reported as one too).</summary>
    public static string Tone(Transfer t) => t.Status switch
    {
        "draft" => "neutral",
        "in_transit" => "warning",
        "received" => t.ShortageValue > 0m ? "warning" : "success",
        _ => "neutral",
    };

    /// <summary>
    /// Concurrent runs are allowed, so a tab click can start a new load while an earlier one is
    /// still running. Each load keeps the filters it captured.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ShowTab(ChoiceChip? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }
        Tab = chip.Key;
        // The coming tab offers no draft chip, so a draft filter carried over from another tab is
        // cleared.
        if (Tab == Coming && Status == "draft")
        {
            Status = null;
        }
        return LoadAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ShowStatus(ChoiceChip? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }
        // An empty key means the "Every status" chip, which clears the filter.
        Status = chip.Key.Length == 0 ? null : chip.Key;
        return LoadAsync();
    }

    /// <summary>
    /// A new service is built on each access, using the current database, the branch site and the
    /// cloud.
    /// </summary>
    private TransferService Service => new(Data.Db, TransferSite.Branch, _cloud);

    /// <summary>
    /// Rights are loaded from the database on each access, so every action checks them as they
    /// stand when it runs.
    /// </summary>
    private BranchRights Rights => BranchRights.Load(Data.Db);

    [RelayCommand]
    public async Task New()
    {
        // Without the send right, the dialog is never opened and a warning explains why.
        if (!CanSendTransfers)
        {
            App.Toasts.Warning(BranchRights.DenialReason(BranchAction.SendTransfers), "Heads up");
            return;
        }
        var (account, _) = DomainUser;
        var products = new ProductRepository(Data.Db);
        var batches = new ProductBatchRepository(Data.Db);
        // The search callback returns nothing for a blank query. Otherwise it trims the query,
        // keeps only products with a positive quantity and returns at most eight. The save
        // callback sends at once or only saves a draft, depending on the send flag.
        var dialog = new NewTransferDialog(
            _branches.Others,
            query => query.Trim().Length == 0
                ? []
                : [.. products.Search(query.Trim()).Where(p => p.Quantity > 0m).Take(8)],
            productId => batches.GetByProductId(productId, true),
            (to, lines, notes, send) => send
                ? Service.SaveAndSend(account, Rights, to, lines, notes)
                : Service.SaveDraft(account, Rights, to, lines, notes));
        // The toast wording follows the result: in transit means the stock left, and anything
        // else, a null result included, reads as a draft. The page then switches to the Sent tab
        // before reloading.
        if (await AskAsync<bool>(dialog))
        {
            App.Toasts.Success(
                dialog.Result?.Status == "in_transit"
                    ? $"{dialog.Result.Display} is on its way to {dialog.Result.ToBranchName}. The stock left this branch."
                    : "Saved as a draft. No stock has moved yet.",
                "Transfer");
            Tab = Sent;
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Open(TransferRow? row)
    {
        // Without an argument, the selected row is opened.
        row ??= Selected;
        if (row is null)
        {
            return;
        }
        // The dialog returns an action key. A null or unknown key does nothing.
        switch (await AskAsync<string?>(new TransferDetailDialog(row)))
        {
            case "send":
                await Send(row);
                break;
            case "discard":
                await Discard(row);
                break;
            case "receive":
                await Receive(row);
                break;
            case "call_back":
                await CallBack(row);
                break;
        }
    }

    [RelayCommand]
    public async Task Send(TransferRow? row)
    {
        // Declining the confirmation returns before any service call.
        if (row is null || !await App.Dialogs.ConfirmAsync(
            "Send this transfer?",
            $"The stock leaves {row.Transfer.FromBranchName} now and is on the road until {row.Transfer.ToBranchName} receives it."))
        {
            return;
        }
        var (account, _) = DomainUser;
        await Step(
            () => Service.Send(account, Rights, row.Transfer.Id),
            t => $"{t.Display} is on its way to {t.ToBranchName}.");
    }

    [RelayCommand]
    public async Task Discard(TransferRow? row)
    {
        // The confirm button is labelled Discard and shown as dangerous.
        if (row is null || !await App.Dialogs.ConfirmAsync(
            "Discard this draft?",
            "Nothing has moved yet. The draft stays in the list as cancelled.",
            confirmLabel: "Discard",
            danger: true))
        {
            return;
        }
        var (account, _) = DomainUser;
        await Step(
            () => Service.Discard(account, Rights, row.Transfer.Id),
            _ => "Draft discarded.");
    }

    [RelayCommand]
    public async Task Receive(TransferRow? row)
    {
        if (row is null)
        {
            return;
        }
        var (account, _) = DomainUser;
        var dialog = new ReceiveTransferDialog(
            row.Transfer,
            (lines, notes) => Service.Receive(account, Rights, row.Transfer.Id, lines, notes));
        // A null result skips the toast, but the list still reloads.
        if (await AskAsync<bool>(dialog))
        {
            // The receipt reports a shortage, and whether it still has to reach the cloud.
            var received = dialog.Result;
            if (received is not null)
            {
                // The sync state is read at toast time, after the receipt has been stored.
                App.Toasts.Success(ReceivedMessage(received, WaitsForCloud()), "Transfer");
            }
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task CallBack(TransferRow? row)
    {
        if (row is null)
        {
            return;
        }
        var (account, _) = DomainUser;
        // The call back runs inside the dialog with the note typed there, and this method only
        // reports and reloads.
        var dialog = new CallBackDialog(row.Transfer, note => Service.CallBack(account, Rights, row.Transfer.Id, note));
        if (await AskAsync<bool>(dialog))
        {
            App.Toasts.Success("Called back through QuavaRix Cloud. The stock comes back to this branch when the cloud's answer arrives.", "Transfer");
            await LoadAsync();
        }
    }

    /// <summary>Runs one transfer action, then refreshes the list whatever happened.</summary>
    private async Task Step(Func<Transfer> step, Func<Transfer, string> done)
    {
        try
        {
            // Task.Run moves the service call off the calling thread. Only DomainException is
            // turned into an error toast, and any other exception leaves the method before the
            // reload.
            var transfer = await Task.Run(step);
            App.Toasts.Success(done(transfer), "Transfer");
        }
        catch (Core.DomainException ex)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
        }
        // The list reloads after success and after a domain error alike, so rows reflect whatever
        // the service stored.
        await LoadAsync();
    }
}

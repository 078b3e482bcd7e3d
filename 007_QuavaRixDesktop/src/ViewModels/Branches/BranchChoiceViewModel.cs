using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.BackOffice;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Branches;

/// <summary>
/// One branch on offer, with whether it is selected in the list.
/// </summary>
public sealed partial class BranchChoiceItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public BranchChoiceItem(BranchInfo branch, bool isThisPc)
    {
        // Starts selected when this is the PC's own branch, so the list opens with the current
        // choice already marked.
        _isSelected = isThisPc;
        Branch = branch;
        IsThisPc = isThisPc;
    }

    public BranchInfo Branch { get; }
    public string Title => Branch.Name;
    public string Code => Branch.Code;
    public string? Address => Branch.Address;
    public string? Phone => Branch.Phone;

    /// <summary>True only for the branch this PC was last pointed at.</summary>
    public bool IsThisPc { get; }
}

/// <summary>
/// Where this PC says it works.
/// </summary>
[Page("branchChoice")]
public sealed partial class BranchChoiceViewModel : BackOfficePage
{
    public const string PageRoute = "branchChoice";

    private readonly BranchSession _branches;

    public BranchChoiceViewModel(AppServices app, BackOfficeData data, BranchSession branches) : base(app, data) =>
        _branches = branches;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanChoose))]
    private BranchChoiceItem? _picked;
    [ObservableProperty] private string? _error;

    /// <summary>Every active branch for this shop, plus this PC's own branch.</summary>
    [ObservableProperty] private IReadOnlyList<BranchChoiceItem> _items = System.Array.Empty<BranchChoiceItem>();

    public override string Title => "This PC's Branch";
    public override string Subtitle => "Choose the branch this PC sells and receives stock in";
    public override string Icon => "git-branch";

    /// <summary>
    /// Only an administrator may choose this PC's branch: it decides which stock every
    /// cashier on this PC sees.
    /// </summary>
    public bool MayChoose => App.Shell.User?.IsAdmin == true;

    public bool CanChoose => MayChoose && Picked is { Branch.IsActive: true };

    /// <summary>
    /// Says what will change, in the shop's own direction: the badge is useful at a glance
    /// but says nothing about whose stock the next sale comes out of.
    /// </summary>
    public string Intro => _branches.Home is { } home
        ? $"This PC works in {home.Display}. Changing it moves this PC's selling and stock to another branch; its bills so far stay where they were made."
        : "This shop has several branches. Choose the one this PC is in: it sells from that branch's stock, receives its transfers and counts its drawer.";

    /// <summary>What the view shows to a user who may not choose.</summary>
    public string NotAllowed => "Only the owner or an Admin can choose this PC's branch. Ask them to sign in here once.";

    protected override Task OnLoadAsync()
    {
        // Reloads branches only when a database is open; otherwise the list is built from whatever
        // the session already holds.
        if (Data.IsOpen) _branches.Load(Data.Db);

        // A closed branch stays listed only when it is this PC's own, so the current choice never
        // vanishes; CanChoose still refuses to pick it again.
        Items = _branches.Branches
            .Where(b => b.IsActive || b.Id == _branches.Home?.Id)
            .Select(b => new BranchChoiceItem(b, b.Id == _branches.Home?.Id))
            .ToList();

        // Start on whichever branch this PC last pointed at, so opening the page and
        // pressing use is a single confirmation rather than two decisions.
        Picked = Items.FirstOrDefault(i => i.IsThisPc);

        // Intro and MayChoose are computed, not stored, so the view learns of a new home branch or
        // signed-in user only through these notices.
        OnPropertyChanged(nameof(Intro));
        OnPropertyChanged(nameof(MayChoose));
        return Task.CompletedTask;
    }

    [RelayCommand]
    public void Pick(BranchChoiceItem? item)
    {
        // Ignored for a user who may not choose, so the selection cannot be moved even though the
        // list is visible.
        if (item is null || !MayChoose) return;
        // Only the picked item stays selected; the rest are cleared by reference, so two items for
        // the same branch cannot both light up.
        foreach (var i in Items) i.IsSelected = ReferenceEquals(i, item);
        Picked = item;
        Error = null;
    }

    [RelayCommand]
    public async Task Choose()
    {
        // Checked again here because the command can run even when the button's state is out of
        // date.
        if (!CanChoose || Picked is null) return;

        try
        {
            // Only domain and unknown-branch failures become an on-page error; any other exception
            // propagates to the caller.
            _branches.Choose(Data.Db, Picked.Branch.Id);
        }
        catch (System.Exception ex) when (ex is DomainException or UnknownBranchException)
        {
            Error = ex.Message;
            // Stays on the page after a failure so the message can be read and another branch
            // tried.
            return;
        }

        App.Toasts.Success($"This PC now works in {Picked.Branch.Display}.", "Branch");
        // Navigates away only after the choice succeeded and was announced.
        await App.Navigator.GoAsync("dashboard", null);
    }
}

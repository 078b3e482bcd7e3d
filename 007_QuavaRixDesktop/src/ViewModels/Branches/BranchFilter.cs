using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.BackOffice;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Branches;

/// <summary>
/// The branch picker a report or a report list puts above itself.
///
/// <para>
/// It answers three things. <b>What</b> is offered: this branch, every branch, or one
/// named branch. <b>When</b> it may be offered at all: never on a shop with one branch,
/// and other branches only to a user who may see them. <b>How</b> a query limits itself
/// to that choice, which is <see cref="Enter"/>.
/// </para>
/// </summary>
public sealed partial class BranchFilter : ObservableObject
{
    /// <summary>This PC's branch.</summary>
    public const string Home = "home";

    /// <summary>Every branch, in one report.</summary>
    public const string Everything = "all";

    private readonly BranchSession _branches;
    private readonly Func<bool> _canSeeAll;

    /// <summary>
    /// <see cref="Home"/>, <see cref="Everything"/>, or the chosen branch's id.
    ///
    /// <para>
    /// The id is carried as text rather than split into two properties: a chip needs to
    /// know which one it is, the page needs to know what to filter by, and keeping them
    /// as two separate answers is how they come to disagree.
    /// </para>
    /// </summary>
    [ObservableProperty] private string _selected = Home;

    [ObservableProperty] private IReadOnlyList<ChoiceChip> _choices = Array.Empty<ChoiceChip>();

    public BranchFilter(BranchSession branches, Func<bool> canSeeAll)
    {
        _branches = branches;
        _canSeeAll = canSeeAll;
        // Builds the chips at once, so a fresh filter never shows an empty row.
        Refresh();
    }

    /// <summary>
    /// The page's only cue that the selection changed, so it can reset to its first page.
    /// Without it the page would keep showing page three of whatever branch it used to list.
    /// </summary>
    public event EventHandler? Picked;

    /// <summary>
    /// False on a shop with one branch, or for a user who may not see every branch.
    /// </summary>
    public bool IsShown => _branches.IsMultiBranch && _canSeeAll();

    /// <summary>
    /// Names what the figures below it are about, because the chips above it say which
    /// branch is <i>selected</i> but not that a report is <i>currently</i> showing it.
    /// </summary>
    public string? Caption =>
        !_branches.IsMultiBranch ? null
        : Selected == Everything ? "Showing all branches together"
        : Selected == Home ? $"Showing this branch: {_branches.Home?.Display ?? "not chosen"}"
        : $"Showing {_branches.Find(long.Parse(Selected, CultureInfo.InvariantCulture))?.Display ?? "another branch"}";

    /// <summary>Only when the totals mix branches — the sentence that tells that apart.</summary>
    public bool IsCombined => Selected == Everything && _branches.IsMultiBranch;

    /// <summary>
    /// Rebuilds the chips. Called when the access level changes, because whether every
    /// branch may be seen can change under the same branch.
    /// </summary>
    public void Refresh()
    {
        // The home chip is always offered, even when no branch has been chosen, so the filter
        // always has something to select.
        var chips = new List<ChoiceChip> { new(Home, _branches.Home is { } home ? $"This branch · {home.Code}" : "This branch", "map-pin") };

        // Without permission to see every branch, only the home chip exists and nothing else can
        // be picked.
        if (_canSeeAll())
        {
            chips.Add(new(Everything, "All branches", "network"));
            chips.AddRange(_branches.Branches
                .Where(b => b.Id != _branches.Home?.Id)
                .Select(b => new ChoiceChip(b.Id.ToString(CultureInfo.InvariantCulture), b.IsActive ? b.Display : $"{b.Display} (closed)", null)));
        }
        // A branch picked before the permission was lost falls back to this branch. Picked is not
        // raised: Refresh runs at the start of each load, which already reads the new choice.
        if (!_canSeeAll()) Selected = Home;

        // Selection is re-marked from Selected on every rebuild, so chips built afresh never lose
        // the current choice.
        foreach (var chip in chips) chip.IsSelected = chip.Key == Selected;
        Choices = chips;

        OnPropertyChanged(nameof(IsShown));
        OnPropertyChanged(nameof(Caption));
    }

    /// <summary>
    /// Opens every query below it onto exactly what this selection is about.
    ///
    /// <para>
    /// This PC's branch opens no context of its own; every branch and one named branch
    /// each open theirs through <see cref="BranchContext"/>.
    /// </para>
    /// </summary>
    public IDisposable Enter() => Selected switch
    {
        Home => Nothing.Instance,
        Everything => BranchContext.UseAll(),
        _ => BranchContext.Use(long.Parse(Selected, CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Stands in for "no context opened" without allocating one to say so.
    /// </summary>
    private sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();
        public void Dispose() { }
    }

    [RelayCommand]
    public void Pick(ChoiceChip? chip)
    {
        // Re-picking the current chip does nothing, so the page is not reset to its first page for
        // no change.
        if (chip is null || chip.Key == Selected) return;
        // Checked again in case access was lost after the chips were built.
        if (chip.Key != Home && !_canSeeAll()) return;

        Selected = chip.Key;
        // Rebuilt before raising Picked, so listeners already see the new chip marks and caption.
        Refresh();
        Picked?.Invoke(this, EventArgs.Empty);
    }
}

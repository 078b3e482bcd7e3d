using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Branches;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The shop's branches and the branch this PC belongs to, loaded once and shown everywhere.
/// </summary>
public sealed partial class BranchSession : ObservableObject
{
    /// <summary>The <c>v2:</c> flag an older MachineSettings row carries to say this is a multi-branch PC.</summary>
    public const string MultiBranchFlag = "v2:multi_branch";

    /// <summary>The branch this PC belongs to, or <see langword="null"/> when none is set or it is not one of
    /// the shop's branches.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsChoice), nameof(HomeText))]
    private BranchInfo? _home;

    /// <summary>The shop's branches.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMultiBranch), nameof(NeedsChoice), nameof(HomeText))]
    private IReadOnlyList<BranchInfo> _branches = Array.Empty<BranchInfo>();

    /// <summary>Whether this shop has more than one branch.</summary>
    public bool IsMultiBranch => Branches.Count > 1;

    /// <summary>Whether the branch this PC is in has not been chosen yet on a multi-branch shop.</summary>
    public bool NeedsChoice => IsMultiBranch && Home is null;

    /// <summary>The line under the user's name for this PC; <see langword="null"/> on a single-branch shop.</summary>
    public string? HomeText => IsMultiBranch ? Home?.Display ?? "No branch chosen" : null;

    /// <summary>Reads the shop's branches and the branch this PC belongs to from <paramref name="database"/>;
    /// on a database error both are cleared and the error is logged.</summary>
    public void Load(AgroDatabase database)
    {
        try
        {
            // The PC's branch is read before the branch list, so the home can be matched against
            // the list that is read just after.
            var branch = PcBranch.Apply(database);
            var all = database.Read(BranchStore.All);
            Branches = all;
            // When the stored branch id is not among the shop's branches, Home ends up null rather
            // than keeping a stale entry.
            Home = branch is { } id
                ? all.FirstOrDefault(b => b.Id == id)
                : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException or NpgsqlException)
        {
            AppLog.Error("Reading the shop's branches", ex);
            // Both values are cleared together, so the UI never shows a home branch without its
            // list.
            Branches = Array.Empty<BranchInfo>();
            Home = null;
        }
    }

    /// <summary>Makes this PC part of <paramref name="branch"/> and reloads the branches.</summary>
    public void Choose(AgroDatabase database, long branch)
    {
        // Choose has no error handling, so a failure here reaches the caller before the reload
        // happens.
        PcBranch.Choose(database, branch);
        Load(database);
    }

    /// <summary>
    /// Reacts once a sign-in has worked out whose user and branch they are: moves this PC to the seat's branch
    /// when there is one, then reloads the branches.
    /// </summary>
    /// <param name="database">The shop's database, already open for this user.</param>
    /// <param name="seatBranch">The seat's branch when the user has one, otherwise <see langword="null"/>.</param>
    public void SignedIn(AgroDatabase database, long? seatBranch = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (seatBranch is { } id)
        {
            try
            {
                // The seat's branch takes priority over the one this PC had stored.
                PcBranch.Choose(database, id);
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                // The sign-in has already succeeded; failing to move this PC to the seat's branch is logged
                // rather than turning the user away.
                AppLog.Error($"Setting this PC's branch to {id} after sign-in", ex);
            }
        }

        // The reload runs even when moving the branch failed, so the screen shows the branch that
        // is actually stored.
        Load(database);
    }

    /// <summary>The active branches other than <see cref="Home"/>, for the switcher.</summary>
    public IReadOnlyList<BranchInfo> Others =>
        Branches.Where(b => b.IsActive && b.Id != Home?.Id).ToList();

    /// <summary>Looks a branch up by id, or <see langword="null"/> if there is none.</summary>
    public BranchInfo? Find(long id) => Branches.FirstOrDefault(b => b.Id == id);
}

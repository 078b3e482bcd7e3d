/*
 * Wraps a seated PC for display, showing "Never seen" when no last-seen text is given, and groups
 * these items by branch name.
 */
using System.Collections.Generic;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels;

public sealed partial class SeatedPcItem : ObservableObject
{
    public SeatedPcItem(SeatedPc pc, string lastSeen)
    {
        Pc = pc;
        LastSeen = lastSeen ?? "Never seen";
    }

    public SeatedPc Pc { get; }
    public string Label => Pc.Label;
    public string LastSeen { get; }

    /// <summary>
    /// The toolkit generates an IsFreeing property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool _isFreeing;
}

public sealed record SeatedBranch(string Name, IReadOnlyList<SeatedPcItem> Pcs);

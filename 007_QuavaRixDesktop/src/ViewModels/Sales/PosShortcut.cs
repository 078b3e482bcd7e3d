using System;
using System.Collections.Generic;

namespace QuavaRix.Desktop.ViewModels.Sales;

public sealed record PosShortcut(
    PosKeyGroup Group,
    string Keys, string Short, string Action,
    PosKeyShown Shown, PosKeyAction[] Actions,
    string? Note = null, int Rank = 0)
{
    // Short form for the help dialog (2-col list): group Search,
    // no actions, help overlay only — never on the strip.
    public PosShortcut(string keys, string action, string? note = null)
        : this(PosKeyGroup.Search, Keys: keys, Short: action, Action: action,
               PosKeyShown.HelpOnly, Array.Empty<PosKeyAction>(), note) { }

    /// <summary>
    /// Every shown value except HelpOnly puts the shortcut on the strip, so the short constructor's
    /// entries are the only ones guaranteed to stay off it.
    /// </summary>
    public bool OnStrip   => Shown != PosKeyShown.HelpOnly;
    /// <summary>
    /// An empty Note counts as no note, same as null.
    /// </summary>
    public bool HasNote   => !string.IsNullOrEmpty(Note);
}

public sealed record PosShortcutGroup(
    PosKeyGroup Group, string Title,
    IReadOnlyList<PosShortcut> Keys);

/// <summary>
/// IsFirst marks the first heading on the strip.
/// </summary>
public sealed record PosStripHeading(string Title, bool IsFirst);

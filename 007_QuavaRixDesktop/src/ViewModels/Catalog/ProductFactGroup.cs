/*
 * Records a labelled fact with an optional tone, and a titled group of facts with an icon. A fact
 * counts as masked when its value contains the six-star run.
 */
using System;
using System.Collections.Generic;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.ViewModels.Catalog;

public sealed record ProductFact(string Label, string Value, string? Tone = null)
{
    // Masked values are shown as ★★★★★★.
    public bool IsMasked => Value.Contains("★★★★★★", StringComparison.Ordinal);
}

public sealed record ProductFactGroup(string Title, string Icon, IReadOnlyList<ProductFact> Facts);

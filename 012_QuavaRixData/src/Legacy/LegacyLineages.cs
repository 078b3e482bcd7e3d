namespace QuavaRix.Data.Legacy;

/// <summary>Which legacy file this is. The two are siblings, not one file in two states.</summary>
public enum LegacyLineage
{
    /// <summary>QuavaRix.WPF — a single cash counter, a single cheque counter, a single drawer.</summary>
    SingleCounter,

    /// <summary>QuavaRixSoftware — a named set of cash counters, each with its own drawer and its own
    /// daily cash reconciliation, and one cheque counter per counter.</summary>
    MultiCounter,

    /// <summary>The v1 single-counter upgrade chain, the default.</summary>
    Classic = SingleCounter,

    /// <summary>A Multi-Counter shop as V2 names it.</summary>
    V2MultiCounter = MultiCounter,
}

/// <summary>
/// Maps each legacy lineage to the schema version at which it needs no migration. The multi-counter
/// file is one version ahead of the single-counter file.
/// </summary>
public static class LegacyLineages
{
    /// <summary>
    /// The version this format was fully absorbed in. A database stamped at this version or above
    /// needs no migration at all — the same rule the migrator applies to the default, <c>23</c>.
    /// </summary>
    public static int BaselineVersion(this LegacyLineage lineage) =>
        lineage == LegacyLineage.MultiCounter ? 24 : 23;
}

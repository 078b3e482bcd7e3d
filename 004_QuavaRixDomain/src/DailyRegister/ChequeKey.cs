using System;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// The key that identifies one cheque across the register's entries: its channel and source row.
/// </summary>
public readonly record struct ChequeKey(string Channel, long SourceId)
{
    /// <summary>
    /// Two entries with the same channel and source id give equal keys, so they are treated as the
    /// same cheque; a null entry throws.
    /// </summary>
    public static ChequeKey Of(DailyEntry entry) =>
        new((entry ?? throw new ArgumentNullException(nameof(entry))).Channel, entry.SourceId);
}

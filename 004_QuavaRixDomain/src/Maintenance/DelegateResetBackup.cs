/*
 * Turns a path-returning function into the safety backup the reset calls.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Maintenance;

/// <summary>Adapts a delegate.</summary>
public sealed class DelegateResetBackup(Func<string?> create) : IResetSafetyBackup
{
    public string? CreateBackup() => create();
}

namespace QuavaRix.Domain.Maintenance;

/// <summary>Writes the safety backup a data reset takes first; returns its path, or null when none was written.</summary>
public interface IResetSafetyBackup
{
    string? CreateBackup();
}

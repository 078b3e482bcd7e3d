using System.Threading.Tasks;
using QuavaRix.Backup;
using QuavaRix.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Backup;

// Row models for the Backup & History page
// (BackupViewModel.cs) — the local and cloud backup lists.
// Kept in their own file so the page view-model reads as
// one; the row actions delegate back to the page.

/// <summary>One local backup in the current device's list — a restorable row.</summary>
public sealed partial class LocalBackupRow
{
    private readonly BackupViewModel _page;

    public LocalBackupRow(BackupViewModel page, LocalBackup backup)
    {
        _page = page;
        Backup = backup;
    }

    public LocalBackup Backup { get; }
    public string FileName => Backup.FileName;
    public string Subtitle => Backup.Subtitle;

    /// <summary>
    /// The toolkit generates RestoreCommand from this method; the page does the work and owns the
    /// list.
    /// </summary>
    [RelayCommand]
    private Task Restore()
        => _page.RestoreLocalAsync(this);

    [RelayCommand]
    private Task Delete()
        => _page.DeleteLocalAsync(this);
}

/// <summary>One cloud backup — restorable per row.</summary>
public sealed partial class CloudBackupRow : ObservableObject
{
    private readonly BackupViewModel _page;

    public CloudBackupRow(BackupViewModel page, BackupEntry entry)
    {
        _page = page;
        Entry = entry;
    }

    public BackupEntry Entry { get; }
    public string FileName => Entry.Filename;

    /// <summary>True when the backup came from another device.</summary>
    public bool IsOtherDevice => !Entry.ThisDevice;

    /// <summary>
    /// Falls back to the raw CreatedAt text when it can't be parsed as an instant; a parsed value
    /// is shown in local time in a fixed invariant-culture form, e.g. "05/03/2024 02:30 PM".
    /// </summary>
    public string Subtitle
        => $"{LicenceDates.TryParseInstant(Entry.CreatedAt)?.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture) ?? Entry.CreatedAt} · {Entry.Size}";

    /// <summary>True while this row's cloud download is in flight, so the
    /// row shows its "Restoring…" state.</summary>
    [ObservableProperty] private bool _isRestoring;

    /// <summary>
    /// RestoreCloudAsync receives the row itself so the page can toggle its IsRestoring state.
    /// </summary>
    [RelayCommand]
    private Task Restore()
        => _page.RestoreCloudAsync(this);
}

namespace QuavaRix.Desktop.Services;

using System.ComponentModel;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>How the companion thinks it is doing.</summary>
public interface ISyncStatus : INotifyPropertyChanged
{
    SyncState State { get; }
    int Pending { get; }
    int Failed { get; }
    DateTimeOffset? LastSynced { get; }
    string? Detail { get; }
    string? Upload { get; }    // what the shop may push back; null = pushes nothing
    /// <summary>What the cloud last refused to take (quota full, seat locked, version too old),
    /// or null when it is taking this shop's copy.</summary>
    string? CloudCopyRefused => null;
    /// <summary>Whether a second machine on this shop can show up (this machine is the main).</summary>
    bool TwoWay => false;
    /// <summary>Records on this machine that differ from the shop's main copy.</summary>
    int Issues => 0;
}

public sealed partial class PlaceholderSyncStatus : ObservableObject, ISyncStatus
{
    /// <summary>
    /// Every member is a settable observable, so a test or design-time shell can drive any state,
    /// including those the interface defaults.
    /// </summary>
    [ObservableProperty] private SyncState _state;
    [ObservableProperty] private int _pending;
    [ObservableProperty] private int _failed;
    [ObservableProperty] private DateTimeOffset? _lastSynced;
    [ObservableProperty] private string? _detail;
    [ObservableProperty] private string? _upload;
    [ObservableProperty] private string? _cloudCopyRefused;
    [ObservableProperty] private bool _twoWay;
    [ObservableProperty] private int _issues;
}

using System.ComponentModel;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;

namespace QuavaRix.Desktop.Services.AutoUpdate;

/// <summary>What the settings' update card reads and asks of the updater (<see cref="UpdateLink"/>).</summary>
public interface IUpdateStatusSource : INotifyPropertyChanged
{
    UpdateStatus? Status { get; }

    bool Reachable { get; }

    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Null when the check started, else why not.</summary>
    Task<string?> CheckNowAsync();

    /// <summary>Null when QuavaRix closes for the update, else why not.</summary>
    Task<string?> InstallNowAsync(string by);
}

/// <summary>Closes QuavaRix so the updater can install, handing over to the launcher.</summary>
public interface IAppCloser
{
    /// <summary>False when there is no launcher to hand over to; QuavaRix then stays open.</summary>
    bool CloseForUpdate();
}

/// <summary>Everything <see cref="UpdateLink"/> needs to know about this app, read when it is needed.</summary>
public sealed class UpdateLinkContext
{
    public required string AppVersion { get; init; }

    /// <summary>"main", "till" or "single".</summary>
    public required Func<string> Role { get; init; }

    /// <summary>A bill or form is half done.</summary>
    public required Func<bool> Busy { get; init; }

    /// <summary>When someone last touched the keyboard or mouse; null when unknown.</summary>
    public required Func<DateTimeOffset?> LastInput { get; init; }

    /// <summary>The licence proof the updater checks in with; null when there is none.</summary>
    public required Func<Task<UpdateCredentials?>> Credentials { get; init; }

    public required IAppCloser Closer { get; init; }

    /// <summary>Shows a note (text, title) to the person at the counter.</summary>
    public required Action<string, string> Notify { get; init; }

    public required Func<DateTimeOffset> Now { get; init; }
}

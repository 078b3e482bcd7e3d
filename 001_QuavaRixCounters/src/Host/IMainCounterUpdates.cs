using System.IO;

namespace QuavaRix.Counters.Host;

/// <summary>The Main Counter side of a till update: finds a release and opens its setup for streaming.</summary>
public interface IMainCounterUpdates
{
    /// <summary>
    /// Returns null when no release matches; a null version is accepted and passed through.
    /// </summary>
    MainCounterRelease? Find(string? version);

    /// <summary>Opens the setup file of the given release version.</summary>
    Stream OpenSetup(string version);
}

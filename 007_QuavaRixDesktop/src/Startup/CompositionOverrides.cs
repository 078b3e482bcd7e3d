using QuavaRix.Core;
using QuavaRix.Desktop.Services.Database;
using QuavaRix.Migration.Bridge;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// What a caller of <see cref="AppComposition.Build"/> may put in place of the real thing (a test, a
/// second shop on one PC). Every member left null keeps the real service.
/// </summary>
public sealed class CompositionOverrides
{
    public IClock? Clock { get; init; }

    /// <summary>The database host for an environment; null from it keeps the local server host.</summary>
    public Func<AppEnvironment, ShopDatabaseHost?>? DatabaseHost { get; init; }

    /// <summary>Looks for a running 1.x program before the migration.</summary>
    public ILegacyProcessProbe? LegacyProbe { get; init; }

    /// <summary>This PC's machine id; null reads it from the PC.</summary>
    public Func<string>? MachineId { get; init; }

    /// <summary>The licence server's HTTP handler (kept by the caller).</summary>
    public HttpMessageHandler? LicenceHttpHandler { get; init; }

    /// <summary>The cloud's HTTP handler (kept by the caller).</summary>
    public HttpMessageHandler? SyncHttpHandler { get; init; }
}

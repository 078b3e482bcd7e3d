using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// Wires the Wholesale bookkeeping backend into the DI container (<see cref="WholesaleBackend"/>).
/// Needs only the open database, so it has no flags and reads nothing from the environment.
/// </summary>
public sealed class WholesaleModule : IDesktopModule
{
    /// <summary>
    /// The database is looked up on every call rather than once, so the backend sees null until the
    /// database is open and the live database after.
    /// </summary>
    public void Register(IServiceCollection services, AppEnvironment environment) =>
        services.AddSingleton(sp => new WholesaleBackend(
            () => sp.GetService<AppDatabase>() is { IsOpen: true } app ? app.Database : null));
}

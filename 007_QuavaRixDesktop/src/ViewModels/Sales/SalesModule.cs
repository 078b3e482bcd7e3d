using System.IO;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Wires the POS till. The backend and the follow-up board are singletons - GST <c>F12</c>
/// and the Sales <c>⏎ show all</c> switch have to read what the board did this session, so a
/// fresh instance per screen would forget the moment you moved away.
///
/// The backend borrows the open database through the singleton, just as every other module
/// does.
/// </summary>
public sealed class SalesModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // Looked up each time the backend asks rather than once at start, so a database opened
        // after the app started is still found; until then the backend gets null.
        services.AddSingleton<PosBackend>(sp => new PosBackend(() =>
        {
            var app = sp.GetService<AppDatabase>();
            return app is { IsOpen: true } ? app.Database : null;
        }));

        // The file sits in the state directory, so follow-ups outlast this singleton as well as a
        // change of screen.
        services.AddSingleton<PosFollowUps>(_ => new PosFollowUps(
            Path.Combine(environment.StateDirectory, "pos-follow-ups.json")));
    }
}

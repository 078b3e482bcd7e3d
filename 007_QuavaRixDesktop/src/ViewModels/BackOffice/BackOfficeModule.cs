using System.IO;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Reports;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// Registers the Back Office's shared surface.
/// </summary>
public sealed class BackOfficeModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // A singleton is safe to keep because the delegate looks up AppDatabase on each call; a
        // missing registration or a closed database both read as not open.
        services.AddSingleton(sp => new BackOfficeData(() =>
        {
            // GetService rather than GetRequiredService, so an absent AppDatabase gives null
            // instead of throwing.
            var app = sp.GetService<AppDatabase>();
            return app is not null && app.IsOpen ? app.Database : null;
        }));

        // The dashboard's saved state, kept in the state directory, with the legacy
        // preferences file passed beside it.
        services.AddSingleton(_ => new DashboardCurtain(
            Path.Combine(environment.StateDirectory, "dashboard.json"),
            environment.Legacy.PreferencesFile));
    }
}

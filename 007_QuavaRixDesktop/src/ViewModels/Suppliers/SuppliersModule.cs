using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;
namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// One place for this module's service registrations.
///
/// The SuppliersBackend is resolved lazily against AppDatabase.Database
/// rather than captured at registration, so a database the shell opens
/// later is the one it reads.
/// </summary>
public sealed class SuppliersModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // The singleton captures only the service provider, never a database.
        services.AddSingleton<SuppliersBackend>(sp => new SuppliersBackend(() =>
        {
            var app = sp.GetService<AppDatabase>();
            // A registered but closed AppDatabase counts as no database, which makes the backend
            // report its "not open" error.
            return app?.IsOpen == true ? app.Database : null;
        }));
    }
}

using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>The parties bounded context's own services.</summary>
public sealed class PartiesModule : IDesktopModule
{
    // The khata backend reaches whichever database is open at the moment it is asked, and none when it is closed.
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // The database is looked up on every call instead of captured once, so a database opened
        // or closed later is still seen.
        services.AddSingleton(sp => new KhataBackend(
            () => { var db = sp.GetService<AppDatabase>(); return db is { IsOpen: true } ? db.Database : null; }));
    }
}

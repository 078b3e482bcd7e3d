using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>The purchase screens' DI registration.</summary>
public sealed class PurchasesModule : IDesktopModule
{
    /// <summary>
    /// Registered as one shared instance, yet each call still asks the delegate for the database.
    /// </summary>
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // Reads the open shop's database at call time.
        services.AddSingleton(sp => new PurchasesBackend(() =>
        {
            // Null when no AppDatabase is registered or it is not open, which makes each backend
            // call throw the not-open message.
            var app = sp.GetService<AppDatabase>();
            return app is { IsOpen: true } ? app.Database : null;
        }));
    }
}

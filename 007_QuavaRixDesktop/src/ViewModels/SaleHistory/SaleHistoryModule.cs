/*
 * Registers one shared SaleHistoryBackend. Each time the backend calls the factory, it looks up
 * AppDatabase and returns its Database only while it is open, otherwise null.
 */
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>Registers the sale-history backend against the shell's database.</summary>
public sealed class SaleHistoryModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment) =>
        services.AddSingleton(sp => new SaleHistoryBackend(() =>
            sp.GetService<AppDatabase>() is { IsOpen: true } database
                ? database.Database!
                : null));
}

/*
 * Registers one shared StockBackend whose database getter looks up AppDatabase on every call, so
 * stock reads follow whether the shop data is currently open.
 */
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>Registers the stock screen's data access.</summary>
public sealed class StockModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        services.AddSingleton(sp => new StockBackend(() =>
        {
            var db = sp.GetService<AppDatabase>();
            // Returning null here makes StockBackend.IsOpen false and makes its data calls throw
            // NotOpenMessage.
            return db is not null && db.IsOpen ? db.Database : null;
        }));
    }
}

using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// Wires the returns use case's desktop backend (<see cref="ReturnsBackend"/>) into
/// the composition root. The backend reads the shop's open database through
/// <see cref="AppDatabase"/>, so a host that doesn't open the shop data (the login flow)
/// sees a clear, catchable error instead of a crash.
/// </summary>
public sealed class ReturnsModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        services.AddSingleton(sp => new ReturnsBackend(
        () =>
        {
            // GetService rather than GetRequiredService: a host without AppDatabase registered
            // gets null and then NotOpenMessage, not a resolution failure.
            var store = sp.GetService<AppDatabase>();
            // A store that exists but is not open counts as no database, so calls fail with the
            // clear message.
            return store is { IsOpen: true } ? store.Database : null;
        }));
    }
}

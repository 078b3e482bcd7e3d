using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.Startup;

/// <summary>A group of pages that registers its own services (backends, queries) with the app's container.</summary>
public interface IDesktopModule
{
    void Register(IServiceCollection services, AppEnvironment environment);

    /// <summary>Every module in this assembly, in name order, so registration is the same on every run.</summary>
    static IEnumerable<IDesktopModule> Discover() =>
        typeof(IDesktopModule).Assembly.GetTypes()
            .Where(t => t is { IsAbstract: false, IsInterface: false } && typeof(IDesktopModule).IsAssignableFrom(t)
                && t.GetConstructor(BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes) is not null)
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .Select(t => (IDesktopModule)Activator.CreateInstance(t)!)
            .ToList();
}

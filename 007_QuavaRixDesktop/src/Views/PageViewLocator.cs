using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views;

/// <summary>
/// Resolves each ViewModel to the view it implies by convention:
/// a ViewModel <c>Foo.ViewModels.BarViewModel</c> → a view
/// <c>Foo.Views.BarView</c> in the same assembly, with a parameterless
/// constructor. The selector has nothing to register: nothing to
/// forget, nothing to drift.
/// </summary>
public sealed class PageViewLocator : DataTemplateSelector
{
    /// <summary>
    /// One entry per view-model type, including null for types with no convention view, so
    /// reflection runs once per type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, DataTemplate?> Cache = new();

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        if (item is null)
        {
            return null;
        }

        var viewModelType = item.GetType();

        // A convention view wins; otherwise fall back to a template keyed on the
        // ViewModel type in the container's resources. Containers that are not
        // framework elements yield no template.
        var convention = Cache.GetOrAdd(viewModelType, Build);
        if (convention is not null)
        {
            return convention;
        }

        // Reached only when no convention view exists; TryFindResource searches up the resource
        // tree.
        return (container as FrameworkElement)
            ?.TryFindResource(new DataTemplateKey(viewModelType)) as DataTemplate;
    }

    /// <summary>The view type a ViewModel type maps to, or <c>null</c> when no
    /// such view exists. Public so the convention can be tested without UI.</summary>
    public static Type? ViewTypeFor(Type viewModelType)
    {
        var name = viewModelType.FullName;
        // Both conditions are required; e.g. App.ViewModels.Settings is not mapped because it
        // lacks the suffix.
        if (name is null || !name.EndsWith("ViewModel", StringComparison.Ordinal) ||
            !name.Contains(".ViewModels.", StringComparison.Ordinal))
        {
            return null;
        }

        // Example: App.ViewModels.BarViewModel becomes App.Views.BarViewModel, then dropping
        // "Model" gives App.Views.BarView.
        var viewName = name
            .Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
            [..^"Model".Length];

        // Looks only in the view model's own assembly; a view elsewhere is not found.
        var viewType = viewModelType.Assembly.GetType(viewName);
        return viewType is { IsClass: true } &&
               typeof(FrameworkElement).IsAssignableFrom(viewType) &&
               viewType.GetConstructor(Type.EmptyTypes) is not null
            ? viewType
            : null;
    }

    private static DataTemplate? Build(Type viewModelType)
    {
        if (ViewTypeFor(viewModelType) is not { } viewType)
        {
            return null;
        }

        var template = new DataTemplate(viewModelType)
        {
            VisualTree = new FrameworkElementFactory(viewType)
        };
        // Sealed so the cached template can be shared by every container.
        template.Seal();
        return template;
    }
}

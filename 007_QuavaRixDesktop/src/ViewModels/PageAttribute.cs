namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// Names what a view is for, so the router and the setup can find it: routes like
/// "sale", "product/detail/{id?}", "settings/barcode".
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PageAttribute(params string[] routes) : Attribute
{
    /// <summary>The route names this page answers to. The first one is the canonical one.</summary>
    public IReadOnlyList<string> Routes { get; } = routes;
}

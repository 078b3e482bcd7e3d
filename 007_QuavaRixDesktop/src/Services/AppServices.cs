namespace QuavaRix.Desktop.Services;

/// <summary>
/// The bundle handed to page view-models: navigation, toasts, modals, and the shell
/// context.
/// </summary>
public sealed class AppServices(Navigator navigator, Toasts toasts, Dialogs dialogs, IShellContext shell)
{
    /// <summary>
    /// Every member is fixed at construction; the bundle is shared, not rebuilt per page.
    /// </summary>
    public Navigator Navigator { get; } = navigator;

    public Toasts Toasts { get; } = toasts;

    public Dialogs Dialogs { get; } = dialogs;

    public IShellContext Shell { get; } = shell;
}

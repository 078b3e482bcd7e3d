namespace QuavaRix.Desktop.Services;

/// <summary>Lets any screen ask for a move to the cloud, or for going back from it.</summary>
public sealed class CloudMoveRequests
{
    public event EventHandler? MoveRequested;
    public event EventHandler? GoingBackRequested;

    /// <summary>
    /// With no subscriber the request is dropped silently.
    /// </summary>
    public void RequestMove() => MoveRequested?.Invoke(this, EventArgs.Empty);

    public void RequestGoingBack() => GoingBackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Both checks default to refusing until a composition root supplies them.
    /// </summary>
    public Func<bool> CanMove { get; init; } = () => false;

    public Func<bool> CanGoBack { get; init; } = () => false;
}

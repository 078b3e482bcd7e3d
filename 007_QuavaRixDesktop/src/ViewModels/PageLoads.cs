namespace QuavaRix.Desktop.ViewModels;

/// Runs a page's read on the thread pool, honouring its cancellation before it starts.
internal static class PageLoads
{
    /// <summary>
    /// The token is passed to Task.Run too, so a load cancelled before it is scheduled never
    /// starts.
    /// </summary>
    internal static Task<T> RunAsync<T>(Func<CancellationToken, T> read, CancellationToken cancel) =>
        Task.Run(() =>
        {
            // Cancellation can also land between scheduling and running; this check stops the read
            // before it touches the database.
            cancel.ThrowIfCancellationRequested();
            return read(cancel);
        }, cancel);
}

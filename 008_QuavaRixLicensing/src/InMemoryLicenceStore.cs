namespace QuavaRix.Licensing;

/// <summary>
/// A <see cref="ILicenceStore"/> that keeps the envelope in a field — the same
/// state the file store would hold, with no path, document or IO to go wrong.
/// For tests; the app uses the file store.
/// </summary>
public sealed class InMemoryLicenceStore(LicenceState? initial = null) : ILicenceStore
{
    /// <summary>
    /// One gate guards both the state and the save count, so a reader never sees a state from one
    /// save next to a count from another.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// A null initial state gives the never-activated empty state, matching a store with no saved
    /// document.
    /// </summary>
    private LicenceState _state = initial ?? LicenceState.Empty;

    /// <summary>The envelope as last saved.</summary>
    public LicenceState State { get { lock (_gate) return _state; } }

    /// <summary>How many times the envelope has been saved.</summary>
    public int Saves { get; private set; }

    /// <inheritdoc />
    public ValueTask<LicenceState> LoadAsync(CancellationToken ct = default) =>
        ValueTask.FromResult(State);

    /// <inheritdoc />
    public ValueTask SaveAsync(LicenceState state, CancellationToken ct = default)
    {
        // A null state is rejected before the gate, so a failed save changes neither the state nor
        // the count.
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            _state = state;
            // Saves is written only under the gate, but its getter does not take the gate. Read it
            // after saves have finished.
            Saves++;
        }
        // Completes synchronously with no IO, so a caller's await never yields here.
        return ValueTask.CompletedTask;
    }
}

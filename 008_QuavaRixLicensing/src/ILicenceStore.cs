namespace QuavaRix.Licensing;

/// <summary>
///   The durable slot for the licence record.
/// </summary>
public interface ILicenceStore
{
    /// <summary>Reads the stored licence record.</summary>
    ///
    /// <param name="ct">Cancels the read.</param>
    ValueTask<LicenceState> LoadAsync(CancellationToken ct = default);

    /// <summary>Writes the licence record.</summary>
    ///
    /// <param name="state">The record to store.</param>
    /// <param name="ct">Cancels the write.</param>
    ValueTask SaveAsync(LicenceState state, CancellationToken ct = default);
}

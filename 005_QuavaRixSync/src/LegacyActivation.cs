namespace QuavaRix.Sync;

/// <summary>
/// The legacy licence key, legacy token and machine id stored on this PC.
/// </summary>
public sealed record LegacyActivation(string LicenseKey, string LegacyToken, string? MachineId = null)
{
    /// <summary>Prints the machine id only, so the secrets stay out of logs.</summary>
    public override string ToString() => "LegacyActivation { MachineId = " + MachineId + " }";
}

/// <summary>An activation source that always answers with the same activation.</summary>
public sealed class FixedActivationSource : ILegacyActivationSource
{
    /// <summary>
    /// The activation is not null-checked; a null reaches EnrolAsync, which throws
    /// ArgumentNullException.
    /// </summary>
    public FixedActivationSource(LegacyActivation activation)
    {
        Activation = activation;
    }

    /// <summary>
    /// Settable so a later Current call returns the replacement activation.
    /// </summary>
    public LegacyActivation Activation { get; set; }

    public LegacyActivation Current() => Activation;
}

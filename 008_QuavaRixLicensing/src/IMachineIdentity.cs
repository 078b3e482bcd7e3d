namespace QuavaRix.Licensing;

/// <summary>
///   Supplies the identifier of this machine.
/// </summary>
public interface IMachineIdentity
{
    /// <summary>Returns the identifier of this machine.</summary>
    string GetMachineId();
}

namespace QuavaRix.Domain.Maintenance;

/// <summary>Clears this computer's recorded activation, so a factory reset starts as a new install.</summary>
public interface IMachineIdentityReset
{
    void ClearMachineIdentity();
}

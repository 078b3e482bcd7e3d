namespace QuavaRix.Sync;

/// <summary>
/// The details a PC sends when it signs in to the cloud.
/// </summary>
/// <param name="MachineId">Stable hardware fingerprint of this PC.</param>
/// <param name="InstallId">Stable identity of this install of the app.</param>
/// <param name="PcName">The PC's display name.</param>
/// <param name="CounterTag">The counter that runs this PC, when one has been chosen.</param>
/// <param name="CounterName">The counter's display name.</param>
public sealed record CloudSignInRequest(
    string Login,
    string Username,
    string Password,
    string MachineId,
    string InstallId,
    string PcName,
    string AppVersion,
    string? CounterTag = null,
    string? CounterName = null)
{
    /// <summary>
    /// Only Login, Username and MachineId appear, so Password and the other fields never reach logs
    /// through ToString.
    /// </summary>
    public override string ToString() =>
        $"CloudSignInRequest {{ Login = {Login}, Username = {Username}, MachineId = {MachineId} }}";
}

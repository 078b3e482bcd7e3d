namespace QuavaRix.Domain.Branches;

/// <summary>What <see cref="Seats.Reserve"/> is asked for: the PC that is signing in, and its first seat at one branch.</summary>
/// <param name="DeviceId">The PC's identity in the cloud — its receiving inbox.</param>
/// <param name="MachineId">The disk it sits on: a machine that had a seat gets it back under the same number.</param>
/// <param name="InstallId">The PC's own installation.</param>
/// <param name="Label">The name a backoffice lists it by, when the PC has one to give; otherwise a "PC 7" is told.</param>
/// <param name="Branch">The branch the PC sells at.</param>
/// <param name="InvoicePrefix">The prefix the PC's invoices carry, when an operator chose one. Null means the branch's code and number.</param>
/// <param name="DrawerName">The name the PC's cash drawer draws as on every workstation, when it has one to give; otherwise the PC's label.</param>
public sealed record SeatRequest(
    string DeviceId, string MachineId, string InstallId, string? Label, long Branch, string? InvoicePrefix = null,
    string? DrawerName = null);

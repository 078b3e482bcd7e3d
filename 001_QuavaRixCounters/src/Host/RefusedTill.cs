namespace QuavaRix.Counters.Host;

/// <summary>A till that has recently been turned away at the door - refused at handshake. <c>Address</c>
/// is how to find the till, <c>Name</c> who it is, <c>AppVersion</c> the version it announced,
/// <c>Code</c> and <c>Message</c> why it was refused, and <c>Times</c> how often it has knocked.</summary>
public sealed record RefusedTill(
    DateTimeOffset At,
    string Address,
    string Name,
    string MachineId,
    string AppVersion,
    string Code,
    string Message,
    int Times,
    bool IsLegacy);

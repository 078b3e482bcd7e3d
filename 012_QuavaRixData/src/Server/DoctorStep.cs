namespace QuavaRix.Data.Server;

/// <summary>
/// One progress event from a database repair: shown while the repair runs. Only text and
/// numbers cross to user code.
/// </summary>
public sealed record DoctorStep(string Text, int Attempt, int Attempts);

namespace QuavaRix.Backup;

/// <summary>How an online database copy went.</summary>
public sealed record OnlineCopyReport(TimeSpan Elapsed, int Steps, int Restarts, bool SinglePass);

namespace QuavaRix.Licensing;

/// <summary>The server's confirmation that a device transfer was recorded.</summary>
/// <param name="Message">A short human sentence, shown to the operator as-is.</param>
public sealed record TransferReceipt(string Message);

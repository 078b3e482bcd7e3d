namespace QuavaRix.Licensing;

/// <summary>The server's confirmation that a restore point was stored.</summary>
/// <param name="Message">A short human sentence, shown to the operator as-is.</param>
/// <param name="BackupId">The id of the stored row, or <see langword="null"/> when the server did not say.</param>
/// <param name="Filename">The server's name for the stored file, verbatim.</param>
/// <param name="Size">The server's size string, verbatim (e.g. <c>8.20MB</c>).</param>
/// <param name="CreatedAt">The server's timestamp, verbatim.</param>
public sealed record BackupUploadReceipt(
    string Message,
    long? BackupId,
    string Filename,
    string Size,
    string CreatedAt);

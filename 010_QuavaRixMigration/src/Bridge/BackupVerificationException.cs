namespace QuavaRix.Migration.Bridge;

/// <summary>Thrown when a verified copy's row counts differ from the source.</summary>
public sealed class BackupVerificationException : Exception
{
    /// <summary>
    /// The message is the whole report; no counts are carried as properties.
    /// </summary>
    public BackupVerificationException(string message) : base(message) { }
}

namespace QuavaRix.Printing.Files;

/// <summary>
/// One file offered to the system share sheet (BR-51), with its content type
/// and subject.
/// </summary>
public sealed record ShareRequest(string FilePath, string ContentType, string Subject);

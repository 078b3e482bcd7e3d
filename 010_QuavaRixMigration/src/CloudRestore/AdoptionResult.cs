namespace QuavaRix.Migration.CloudRestore;

/// <summary>
/// What Install Engine's Restore Adoption produced, on top of its result — the pointer the Restore Item Card offers (<c>§12.1.18</c>: the device's existing file is replaced, after a fresh safety copy of it).
/// </summary>
public sealed record AdoptionResult(string DatabasePath, string SafetyCopy, string SafetyZip, string SafetySha256);

namespace QuavaRix.Domain.Reports;

/// <summary>The complete model of a register document.</summary>
public sealed record RegisterDocument(
    string Title,
    string Period,
    string? Subtitle,
    IReadOnlyList<SummaryBox> Summary,
    IReadOnlyList<RegisterSection> Sections,
    bool HasDeclaration,
    string? EmptyText = null);

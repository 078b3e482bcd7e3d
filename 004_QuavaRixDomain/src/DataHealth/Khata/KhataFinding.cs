namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// One line of a khata report: a name, the bill or record that gave it away,
/// and what is wrong with it.
/// </summary>
public sealed record KhataFinding(
    string? Party,
    long? PartyId,
    string? Name,
    string Reference,
    string What,
    decimal? Amount = null);

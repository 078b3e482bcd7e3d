namespace QuavaRix.Domain.Settings;

/// <summary>
/// The explanation of a module: what it is, how to use it, where it lives,
/// a pitfall if any, and what turning it off means.
/// </summary>
public sealed record ModuleExplainer(
    string What,
    IReadOnlyList<string> How,
    string Where,
    string? Gotcha,
    string OffMeans);

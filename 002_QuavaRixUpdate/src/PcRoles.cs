namespace QuavaRix.Update;

/// <summary>
/// How a PC uses QuavaRix.
/// </summary>
/// <remarks>
/// <see cref="Single"/> is the default. <see cref="Main"/>/<see cref="Till"/> name PCs in a
/// shop with several.
/// </remarks>
public static class PcRoles
{
    public const string Single = "single";
    public const string Main = "main";
    public const string Till = "till";

    /// <summary>
    /// Comparison is exact and case-sensitive, so "Till" is not known.
    /// </summary>
    public static bool IsKnown(string role) => role is Single or Main or Till;
}

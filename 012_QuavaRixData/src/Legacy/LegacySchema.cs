namespace QuavaRix.Data.Legacy;

/// <summary>
/// The user_version numbers of legacy's schema, one per rung of its upgrade ladder. Legacy has no
/// rung at 16; 23 tops the single-counter lineage and 24 the multi-counter one
/// (<see cref="LegacyLineages.BaselineVersion"/>).
/// </summary>
public static class LegacySchema
{
    public const int Version2 = 2;
    public const int Version3 = 3;
    public const int Version4 = 4;
    public const int Version5 = 5;
    public const int Version6 = 6;
    public const int Version7 = 7;
    public const int Version8 = 8;
    public const int Version9 = 9;
    public const int Version10 = 10;
    public const int Version11 = 11;
    public const int Version12 = 12;
    public const int Version13 = 13;
    public const int Version14 = 14;
    public const int Version15 = 15;
    public const int Version17 = 17;
    public const int Version18 = 18;
    public const int Version19 = 19;
    public const int Version20 = 20;
    public const int Version21 = 21;
    public const int Version22 = 22;
    public const int Version23 = 23;
    public const int Version24 = 24;
}

namespace QuavaRix.Counters;

/// <summary>How old (1.x) tills are answered while the main counter keeps its data in the new
/// QuavaRix database: they are refused with an update message.</summary>
public static class LegacyTillsOnPostgreSql
{
    /// <summary>Whether old tills are refused with <see cref="UpdateMessage"/>.</summary>
    public const bool RefuseWithUpdateMessage = true;

    /// <summary>The error code sent with the refusal.</summary>
    public const string Code = LanErrors.ProtocolMismatch;

    /// <summary>The message an old till shows.</summary>
    public const string UpdateMessage =
        "Update this PC to QuavaRix V2. The main counter now runs QuavaRix V2 with its new database,"
        + " which this older QuavaRix Multi-Counter cannot use. Nothing was saved from this PC."
        + " Install QuavaRix V2 here (Fenrelia support: +92-300-0000000, WhatsApp or call), then open QuavaRix again.";

    /// <summary>The note shown in the main counter's settings.</summary>
    public const string SettingsNote =
        "This main counter's data is in the new QuavaRix database. Older QuavaRix Multi-Counter tills (1.x)"
        + " cannot work with it: they are told to update to QuavaRix V2, and nothing they send is saved."
        + " Update every till to QuavaRix V2.";
}

using QuavaRix.Core;
using QuavaRix.Launcher;
using QuavaRix.Legacy;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// What a PC chose last time, plus what the legacy app left behind — the kit from the closed
/// §10.7 procedure and the QuavaRix-usable kit from the §10.5 procedure.
/// </summary>
/// <remarks>
/// <c>LegacyMainHost</c> is a <b>kit</b>, not a decision (§10.7.2). When present, a chosen <see cref="CounterRole.Till"/>
/// may restore silently because the network knows where the main counter is. A <c>null</c> means
/// "do not guess" — never "use localhost" or "this".
/// </remarks>
public sealed record RoleDecision(
    CounterRole? Role,                 // what to restore — null = ask the operator
    string Source,                     // a RoleInference value, for the diagnostics
    string? LegacyMainHost = null,     // §10.5.3 — where the main counter is; null = unknown
    bool TillAllowed = true,           // a main counter opens only a Multi-Counter licence (§10.5.2)
    bool LegacyMulti = false,          // keep serving older tills (§10.5.5)
    string? LegacyCounterName = null)  // §10.5.4 — the paired name, provisioning the MainName target
{
    public const string TillNeedsMultiCounter = "Needs a Multi-Counter licence: this PC's licence is for one counter.";
}

/// <summary>
/// The three-step inference (§7.3.1) plus the §10.5 rows inserted between step 1 and step 3.
/// </summary>
public static class RoleInference
{
    public const string Chosen = "chosen";
    public const string LegacySingle = "legacy-single";
    public const string LegacyMultiMain = "legacy-multi-main";
    public const string LegacyMultiTill = "legacy-multi-till";
    public const string SingleCounterLicence = "single-counter-licence";
    public const string Ask = "ask";

    /// <summary>§10.5.4: a main counter paired to no tills is named "Counter".</summary>
    public const string LegacyDefaultCounterName = "Counter";

    /// <param name="edition">The install's edition (§10.13.7): legacy files — predecessor or
    /// iteration-2 — never infer an answer on a different edition's install over them.</param>
    public static RoleDecision Decide(
        CounterDevice stored,
        LegacyPaths legacy,
        LicenceState licence,
        InstallEdition? edition = null)
    {
        // With no edition given, Single Counter is assumed, which means the legacy Multi-Counter
        // preferences are never read.
        var effective = edition ?? InstallEdition.SingleCounter;
        // A till is allowed unless the licence is activated for the Single Counter product; an
        // unactivated licence allows a till.
        bool tillAllowed = !IsSingleCounterLicence(licence, effective);

        // 1. A previously chosen role wins — the first licence read can only start the process,
        //    never change its mind.
        if (stored.Role is { } chosen)
            return new RoleDecision(chosen, stored.Source ?? Chosen, stored.LegacyMainHost, TillAllowed: tillAllowed, LegacyCounterName: stored.LegacyCounterName);

        // 2. Legacy Multi-Counter preferences are the strongest first-run evidence (§7.3.1):
        //    its MainActivity resolves the role on every start from this exact file (§10.5.1).
        //    They win only when the target edition is itself Multi-Counter (§10.13.7) — an
        //    existing Multi-Counter shop adopts them before step 3 (a Single Counter licence
        //    cannot coordinate tills later).
        string preferences = Path.Combine(legacy.MultiCounterDataFolder, "shared_preferences.json");
        // A missing file or a role other than "main" or "secondary" falls through to the later
        // steps.
        if (effective.IsMultiCounter && File.Exists(preferences))
        {
            var prefs = LegacyPreferences.Load(preferences);
            switch (prefs.GetString("counter_role"))
            {
                case "main":
                    // A blank or missing name becomes "Counter", so a main counter always carries
                    // a name to provision MainName.
                    return new RoleDecision(
                        CounterRole.Main, LegacyMultiMain,
                        TillAllowed: tillAllowed,
                        LegacyMulti: true,                                                  // §10.5.5
                        LegacyCounterName: prefs.GetString("counter_name") is { } name && !string.IsNullOrWhiteSpace(name)
                            ? name.Trim()
                            : LegacyDefaultCounterName);                                    // §10.5.4

                case "secondary":
                    // The host may be null here; a null host means the main counter is unknown and
                    // must not be guessed.
                    return new RoleDecision(
                        CounterRole.Till, LegacyMultiTill,
                        LegacyMainHost: prefs.GetString("main_counter_host"),               // §10.5.3
                        TillAllowed: true,                                                  // a till needs no licence (§7.9)
                        LegacyMulti: true,                                                  // §10.5.5 — the adoption's "Yes"
                        LegacyCounterName: prefs.GetString("counter_name") is { } tillName && !string.IsNullOrWhiteSpace(tillName)
                            ? tillName.Trim()
                            : null);
            }
        }

        // 3. The predecessor's database is the legacy automatic answer: an older Single Counter
        //    app held its one database at AppData\Roaming\QuavaRix (§7.3.1) (it never ran as a
        //    till) — so installing a Single Counter edition over a predecessor keeps the main
        //    role and the database it always had.
        if (!effective.IsMultiCounter && legacy.DatabaseExists)
            return new RoleDecision(CounterRole.Main, LegacySingle, TillAllowed: tillAllowed);

        // 4. A Single Counter licence is main by definition.
        if (!licence.IsActivated || tillAllowed)
            return new RoleDecision(null, Ask, TillAllowed: tillAllowed);

        // Only an activated Single Counter licence lands here, and it is always main.
        return new RoleDecision(CounterRole.Main, SingleCounterLicence, TillAllowed: false);
    }

    /// <summary>Records what was decided, so later starts do not need the legacy clues again.</summary>
    public static CounterDevice Remember(CounterDevice current, RoleDecision decision, CounterRole inferred, DateTimeOffset now) =>
        current with
        {
            Role = inferred,
            Source = decision.Source,
            DecidedAt = now,
            LegacyMainHost = decision.LegacyMainHost,
            LegacyCounterName = decision.LegacyCounterName,
            MainName = inferred == CounterRole.Main ? decision.LegacyCounterName ?? current.MainName : current.MainName,
            LegacyMode = decision.LegacyMulti && inferred == CounterRole.Main,
            // A paired legacy till is live evidence — a fresh window, not zero (§10.5.5).
            LegacyModeSince = decision.LegacyMulti && inferred == CounterRole.Main ? now : null,
        };

    /// <summary>A Single Counter licence cannot coordinate tills (§7.9) — so it is main even over a legacy hint.</summary>
    public static bool IsSingleCounterLicence(LicenceState licence) =>
        IsSingleCounterLicence(licence, InstallEdition.SingleCounter);

    /// <summary>Per edition (§10.13.7): a valid licence for the OTHER product grants nothing here.</summary>
    public static bool IsSingleCounterLicence(LicenceState licence, InstallEdition edition) =>
        licence.IsActivated
        && (licence.Product ?? edition.ProductSlug) == "agripos";
}

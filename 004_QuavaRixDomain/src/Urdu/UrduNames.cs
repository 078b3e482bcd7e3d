using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Urdu;

/// <summary>How words and names in Urdu are stored, read and kept up to date.</summary>
public static class UrduNames
{
    /// <summary>A name or a translation is at most this many characters. One Urdu name is an English
    /// name with its translation kept beside it.</summary>
    public const int MaxLength = 200;

    /// <summary>The setting that remembers the translation API key - kept between translation attempts.</summary>
    public const string KeySetting = "urdu_translation_key";

    /// <summary>The API key kept from an earlier attempt, or null if there isn't one.</summary>
    public static string? StoredKey(DbSession session)
    {
        var key = Clean(Setting(session, KeySetting));
        // A blank or whitespace-only key counts as no key.
        return key is { Length: > 0 } ? key : null;
    }

    /// <summary>Keeps an API key for the next attempt.</summary>
    public static void KeepKey(DbSession session, string key) =>
        session.Execute("""
            INSERT INTO settings (key, value) VALUES (@k, @key)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value
            """, new { k = KeySetting, key = Clean(key) });

    /// <summary>The table key for one name - the kind and the English, joined.</summary>
    public static string KeyOf(string kind, string english) => kind + "|" + Clean(english);

    /// <summary>Every name in the system, English and (where kept) Urdu, in the order the screen shows them.
    /// Names that are added later - a new product, a new customer - are picked up here: the catalogue is
    /// looked at now, not when the screen was built.</summary>
    public static IReadOnlyList<UrduName> All(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var stored = Stored(session);
        var names = new Dictionary<string, UrduName>(StringComparer.Ordinal);

        // Every name the system holds, paired with its kept translation if there is one.
        foreach (var (kind, english) in Gather(session))
        {
            var key = KeyOf(kind, english);
            // TryAdd keeps the first of any duplicate key, and a kept translation replaces the
            // bare name.
            names.TryAdd(key, stored.TryGetValue(key, out var saved)
                ? saved
                : new UrduName(kind, Clean(english)));
        }

        // Kept translations for names no longer in use stay here so the owner doesn't lose them - a
        // product retired or a shop renamed still has its translation waiting if it comes back.
        foreach (var (key, name) in stored) names.TryAdd(key, name);

        // A kind not in the catalogue gets int.MaxValue and sorts after every known kind.
        var order = UrduNameKind.All.Select((k, i) => (k.Kind, i)).ToDictionary(x => x.Kind, x => x.i);
        return [.. names.Values
            .OrderBy(n => order.GetValueOrDefault(n.Kind, int.MaxValue))

            // The labels keep their catalogue order. The rest stays alphabetical.
            .ThenBy(n => n.Kind == "label" ? LabelOrder(n.English) : 0)
            .ThenBy(n => n.English, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The names with no Urdu kept - what the "translate the rest" button asks the model for,
    /// and what the printer falls back to English for.</summary>
    public static IReadOnlyList<UrduName> Missing(DbSession session) =>
        [.. All(session).Where(n => !n.HasUrdu)];

    /// <summary>Where the Urdu work stands: how many of the names reports and slips will print already
    /// have a translation, and whether that is enough to print a whole slip in Urdu.</summary>
    public static UrduCoverage Coverage(DbSession session) => CoverageOf(All(session), Shop(session));

    /// <summary>The coverage for a set of names - where <see cref="Coverage(QuavaRix.Data.DbSession)"/> reads the
    /// names off the shop's database, a test calls this with names it has set out rather than a database alone.</summary>
    public static UrduCoverage CoverageOf(IReadOnlyCollection<UrduName> names, string? shopName)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Labels in NotRequired don't hold up printing; an empty label set never counts as done,
        // so coverage is not ready with no labels at all.
        var labels = names.Where(n => n.Kind == "label" && !UrduLabels.NotRequired.Contains(n.English)).ToList();
        var shop = Clean(shopName);
        // With no shop name set, or one too long to keep, there is nothing to translate, so the shop name counts as done.
        var shopDone = shop.Length == 0 || shop.Length > MaxLength || names.Any(n => n.Kind == "shop_info" && n.English == shop && n.HasUrdu);
        // Total counts kept translations for retired names too, so Missing can include names no
        // longer in use.
        return new UrduCoverage(names.Count, names.Count(n => n.HasUrdu), labels.Count > 0 && labels.All(n => n.HasUrdu), shopDone);
    }

    /// <summary>The English-to-Urdu pairs a report or slip can draw from: every label that has Urdu kept,
    /// and every other name that has Urdu kept, labels first. Null when receipts are not set to print in
    /// Urdu or the translations are not yet complete enough to print.</summary>
    public static IReadOnlyDictionary<string, string>? ForSlips(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // All three must hold: printing is available, the receipt language setting is "ur", and
        // coverage is ready; otherwise slips print in English.
        if (!UrduReceipts.PrintingAvailable || Setting(session, "receipt_language") != "ur" || !Coverage(session).ReadyToPrint)
            return null;
        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Labels go in first, so when a label and another name share the same English, ignoring
        // case, the label's Urdu wins.
        foreach (var n in Stored(session).Values.Where(n => n.HasUrdu).OrderBy(n => n.Kind == "label" ? 0 : 1))
            named.TryAdd(n.English, n.Urdu!);
        return named;
    }

    /// <summary>One per name key, for the receipt printer: a name's kept translation when it has
    /// one, otherwise no entry at all so the name goes out in English.</summary>
    public static IReadOnlyDictionary<string, string> Lookup(DbSession session) =>
        Stored(session).Where(kv => kv.Value.HasUrdu).ToDictionary(kv => kv.Key, kv => kv.Value.Urdu!, StringComparer.Ordinal);

    /// <summary>Keeps what the owner typed - an empty translation takes the name off the list, so a
    /// mistake can be taken back.</summary>
    public static void SaveTyped(DbSession session, IEnumerable<(string Kind, string English, string Urdu)> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        V2Schema.EnsureUrduNames(session);
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        foreach (var (kind, english, urdu) in names)
        {
            // Checked throws before any write for this name, but names earlier in the list are
            // already written.
            var (key, u) = Checked(kind, english, urdu);
            // An empty translation deletes the row, including one the model filled, so the name
            // goes back to missing.
            if (u.Length == 0) session.Execute("DELETE FROM v2_urdu_names WHERE name_key = @key", new { key });
            else Upsert(session, key, kind, Clean(english), u, "manual", now);
        }
    }

    /// <summary>Keeps what the model returned, without putting over anything the owner typed - translating
    /// the rest fills the gaps, it doesn't overrule a decision already made. Returns how many were kept.</summary>
    public static int SaveTranslated(DbSession session, IEnumerable<(string Kind, string English, string Urdu)> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        V2Schema.EnsureUrduNames(session);
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var current = Stored(session);
        var kept = 0;
        foreach (var (kind, english, urdu) in names)
        {
            var (key, u) = Checked(kind, english, urdu);
            // An empty model answer is skipped rather than deleted, unlike a typed one, so a
            // failed translation never removes a kept name.
            if (u.Length == 0) continue;
            // Only a manual row that still has Urdu is protected; a manual row with no Urdu can be
            // filled by the model.
            if (current.TryGetValue(key, out var existing) && existing.Source == "manual" && existing.HasUrdu) continue;
            Upsert(session, key, kind, Clean(english), u, "translated", now);
            kept++;
        }
        return kept;
    }

    /// <summary>The text with surrounding whitespace dropped and every run of inner whitespace made a
    /// single space; an empty string for null.</summary>
    public static string Clean(string? text) =>
        string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static (string Key, string Urdu) Checked(string kind, string english, string urdu)
    {
        if (!UrduNameKind.IsKnown(kind))
            throw new DomainException("urdu_kind_unknown", "This kind of name is not kept in Urdu.", nameof(kind));
        var e = Clean(english);
        var u = Clean(urdu);
        if (e.Length == 0) throw new DomainException("urdu_name_blank", "A name is needed.", nameof(english));
        // The limit is checked after cleaning, so extra spaces do not count against the 200
        // characters.
        if (e.Length > MaxLength || u.Length > MaxLength)
            throw new DomainException("urdu_name_too_long", $"A name is at most {MaxLength} characters.", nameof(urdu));
        return (KeyOf(kind, e), u);
    }

    private static void Upsert(DbSession session, string key, string kind, string english, string urdu, string source, string now) =>
        session.Execute("""
            INSERT INTO v2_urdu_names (name_key, kind, english, urdu, source, updated_at)
            VALUES (@key, @kind, @english, @urdu, @source, @now)
            ON CONFLICT (name_key) DO UPDATE SET urdu = excluded.urdu, source = excluded.source, updated_at = excluded.updated_at
            """, new { key, kind, english, urdu, source, now });

    /// <summary>Kept translations, by name key. A database that has never translated anything yet has no
    /// table for them, and an empty result is the right answer.</summary>
    private static Dictionary<string, UrduName> Stored(DbSession session)
    {
        if (!session.TableExists("v2_urdu_names")) return new Dictionary<string, UrduName>(StringComparer.Ordinal);
        return session.Query("SELECT name_key, kind, english, urdu, source, updated_at FROM v2_urdu_names")
            .ToDictionary(r => r.TextOrEmpty("name_key"), r =>
                new UrduName(r.TextOrEmpty("kind"), r.TextOrEmpty("english"), r.Text("urdu"), r.Text("source"), r.Text("updated_at")),
                StringComparer.Ordinal);
    }

    /// <summary>Every English name the system holds, kind by kind. Duplicates are left in -
    /// <see cref="All(DbSession)"/> keeps the first of each name.</summary>
    private static IEnumerable<(string Kind, string English)> Gather(DbSession session)
    {
        foreach (var w in UrduLabels.Words) yield return ("label", w);
        foreach (var setting in new[] { "shop_name", "shop_address", "invoice_footer" })
        {
            var value = Clean(Setting(session, setting));
            if (value is { Length: > 0 } && value.Length <= MaxLength) yield return ("shop_info", value);
        }

        // Distinct up front - a product on thirty sales is one row here, not thirty.
        foreach (var (kind, table, column) in new[]
        {
            ("product", "products", "name"),
            ("company", "products", "company"),
            ("category", "categories", "name"),
            ("customer", "customers", "name"),
            ("supplier", "suppliers", "company_name"),
            ("shop", "shops", "shop_name"),
        })
        {
            // A table a database doesn't have yet just adds no names.
            if (!session.TableExists(table)) continue;
            // Table and column come from the fixed list above, never from input, which is why they
            // can be put into the SQL text.
            foreach (var r in session.Query($"SELECT DISTINCT {column} AS name FROM {table} WHERE {column} IS NOT NULL"))
            {
                var name = Clean(r.Text("name"));
                // Names longer than MaxLength are skipped here, since Checked would refuse to save
                // them anyway.
                if (name is { Length: > 0 } and var n && n.Length <= MaxLength) yield return (kind, name);
            }
        }
    }

    private static string? Shop(DbSession session) => Setting(session, "shop_name");

    /// <summary>A setting, or null when there is no settings table yet - a database that has never opened.</summary>
    private static string? Setting(DbSession session, string key) =>
        session.TableExists("settings")
            ? session.Scalar("SELECT value FROM settings WHERE key = @key", new { key }) as string
            : null;

    /// <summary>Where a label falls in the label catalogue. A label missing from the catalogue sorts to
    /// the end of its own group.</summary>
    private static int LabelOrder(string english)
    {
        // A straight scan per label; the result is the label's index in UrduLabels.Words.
        for (var i = 0; i < UrduLabels.Words.Count; i++)
        {
            if (UrduLabels.Words[i] == english) return i;
        }
        return int.MaxValue;
    }
}

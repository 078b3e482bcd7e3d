using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Audit;
using Npgsql;

namespace QuavaRix.Domain.Settings;

/// <summary>
/// Reads and writes the settings table — one row per setting, every value a string.
/// </summary>
public sealed class SettingsRepository
{
    private readonly AgroDatabase database;

    /// <summary>
    /// The repository only holds the database; each call below opens its own read or write through
    /// it.
    /// </summary>
    public SettingsRepository(AgroDatabase database) => this.database = database;

    public IReadOnlyDictionary<string, string> GetAll() => database.Read(session => GetAll(session));

    /// <summary>
    /// Keys compare ordinally, so a lookup of "Shop_Name" does not find "shop_name". A duplicate
    /// key in the table would make ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetAll(DbSession session) =>
        session.Query("SELECT key, value FROM settings").ToDictionary(
            r => r.TextOrEmpty("key"),
            r => r.TextOrEmpty("value"),
            StringComparer.Ordinal);

    public string Get(string key) => database.Read(session => Get(session, key));

    /// <summary>
    /// Returns null when the key has no row, unlike ShopSettings.Get, which falls back to a
    /// default.
    /// </summary>
    public static string Get(DbSession session, string key) =>
        session.QuerySingleOrDefault("SELECT value FROM settings WHERE key = @key", new { key })?.Text("value");

    /// <summary>The sentence shown when the bill-number series belongs to another writer.</summary>
    public static string SeriesFromCloud(string head) =>
        $"This PC bills in the series QuavaRix Cloud gave it ({head}), so no two PCs give the same bill number. Change it in QuavaRix Cloud (Devices).";

    /// <summary>
    /// {@code invoice_prefix} is assigned by the head. A store that is not the writing series refuses to change it.
    /// </summary>
    private static void RequireOwnSeries(DbSession s, IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> before)
    {
        // SetAll writes every key it is given, whether it changed or not — so the guard looks at the VALUE. Comparing keys would lock a store out of saving its own shop name the moment cloud billing switched on.
        if (values.TryGetValue("invoice_prefix", out var v)
            && DartText.Trim(v) != DartText.Trim(before.GetValueOrDefault("invoice_prefix") ?? "INV")
            && WriterSeries.Of(s) is { OnMaster: false } series)
        {
            // Throwing inside the write aborts the whole SetAll, so none of the other keys in the
            // same save are written either.
            throw new DomainException("invoice_prefix_from_cloud", SeriesFromCloud(series.Head), "invoice_prefix");
        }
    }

    public void Set(string key, string value) => database.Write(s => Set(s, key, value));

    /// <summary>
    /// Upsert: a new key is inserted, an existing one overwritten, so Set needs no prior read.
    /// </summary>
    public static void Set(DbSession session, string key, string value) =>
        session.Execute(
            @"INSERT INTO settings (key, value) VALUES (@key, @value)
              ON CONFLICT (key) DO UPDATE SET value = excluded.value",
            new { key, value });

    /// <summary>Saves every key in one transaction, and nothing at all if one fails validation.</summary>
    public void SetAll(IReadOnlyDictionary<string, string> values, long? userId) =>
        database.Write(s =>
        {
            // Read before anything is written, so both the prefix guard and the audit compare
            // against the stored values rather than the ones this save is writing.
            var before = GetAll(s);
            // Runs before the first Set, so a refused prefix leaves the table untouched.
            RequireOwnSeries(s, values, before);
            foreach (var (key, value) in values)
            {
                Set(s, key, value);
            }
            // With no user id the values are still saved but no audit entry is written.
            if (userId is { } uid)
            {
                foreach (var (key, value) in values)
                {
                    // Only audited keys whose value actually moved are recorded, with the old and the new value.
                    if (SettingKeys.Audited.Contains(key))
                    {
                        // A key with no row before counts as null, so a first-time save of an
                        // audited key is always recorded, as null to the new value.
                        var priorValue = before.TryGetValue(key, out var p) ? p : null;
                        if (priorValue != value)
                        {
                            AuditLog.RecordOne(s, "setting", null, key, key, priorValue, value, uid);
                        }
                    }
                }
            }
        });

    /// <summary>
    /// Load reads the whole table in its own read, so the snapshot does not change when settings
    /// are written later.
    /// </summary>
    public ShopSettings Load() => new(GetAll());
}

/// <summary>
/// Typed read of the settings table — every field falls back to its default when the key is
/// missing, and numeric settings fall back to their default when unparsable.
/// </summary>
public sealed class ShopSettings
{
    public ShopSettings(IReadOnlyDictionary<string, string> values) => Values = values;

    public IReadOnlyDictionary<string, string> Values { get; }

    public string Get(string key, string defaultValue = "") =>
        Values.TryGetValue(key, out var v) ? v : defaultValue;

    /// <summary>
    /// Only the exact lowercase string "true" switches a module on; "True", "1" or a missing key
    /// all read as off.
    /// </summary>
    private bool Flag(string key) => Get(key) == "true";

    /// <summary>
    /// Parsed with the invariant culture so the stored digits read the same on any machine locale;
    /// anything unparsable, or a missing key, gives the fallback.
    /// </summary>
    private int Int(string key, int fallback) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : fallback;

    public string ShopName => Get("shop_name", "My Agriculture Shop");
    public string ShopPhone => Get("shop_phone");
    public string ShopAddress => Get("shop_address");
    public string CurrencySymbol => Get("currency_symbol", "Rs.");
    public int LowStockThreshold => Int("low_stock_threshold", 10);
    /// <summary>
    /// Zero or a negative number of days also falls back to 30, not only a missing or unparsable
    /// value.
    /// </summary>
    public int ExpiryAlertDays => Int("expiry_alert_days", 30) is > 0 and var d ? d : 30;

    /// <summary>
    /// Read as a double and converted, so "17.5" gives 17.5; an unparsable value gives 0, not an
    /// error.
    /// </summary>
    public decimal TaxPercent =>
        double.TryParse(Get("tax_percent", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? Dec.FromReal(d) : 0m;

    public string InvoiceFooter => Get("invoice_footer", "Thank you for your business!");
    /// <summary>
    /// A missing key locks after 15 minutes, while the stored value 0, as in IdleChoices, means
    /// never.
    /// </summary>
    public int IdleLockMinutes => Int("idle_lock_minutes", 15);
    public bool WholesaleEnabled => Flag("wholesale_enabled");
    public bool ParchoonEnabled => Flag("parchoon_enabled");
    public bool BookingsEnabled => Flag("bookings_enabled");
    public bool TwoWayTradingEnabled => Flag("two_way_trading_enabled");
    public bool PartySettlementsEnabled => Flag("party_settlements_enabled");
    public bool ChequeEnabled => Flag("cheque_enabled");
    public bool DeleteSaleEnabled => Flag("delete_sale_enabled");
    public bool PermanentDeleteEnabled => Flag("permanent_delete_enabled");
    public bool DeleteBankEntryEnabled => Flag("delete_bank_entry_enabled");
    public bool AutoPrintReceipt => Flag("auto_print_receipt");
    public bool AutoPostToAccounts => Flag("auto_post_to_accounts");
}

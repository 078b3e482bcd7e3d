/*
 * Keeps the shop settings as one snapshot read from the database and swaps in a new snapshot on
 * each successful reload, raising Changed only when a key was added, removed or given a different
 * value.
 */
using QuavaRix.Domain.Settings;
using QuavaRix.Desktop.Startup;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Shop settings loaded from the database. <see cref="Reload"/> reads them again and raises
/// <see cref="Changed"/> when any value differs.
/// </summary>
public sealed class DatabaseShopSettings : IShopSettings
{
    private readonly AppDatabase _database;
    private ShopSettings _current;

    public DatabaseShopSettings(AppDatabase database)
    {
        _database = database;
        // Starts empty, so Get returns the caller's default until the first successful Reload.
        _current = new ShopSettings(new Dictionary<string, string>());
    }

    public ShopSettings Current => _current;

    public event EventHandler Changed;

    public string Get(string key, string defaultValue = "") => _current.Get(key, defaultValue);

    public void Reload()
    {
        // A closed database leaves the last snapshot in place and raises nothing.
        if (!_database.IsOpen)
        {
            return;
        }

        IReadOnlyDictionary<string, string> fresh;
        try
        {
            fresh = _database.Settings.GetAll();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // A failed read is logged and keeps the old snapshot, with no event.
            AppLog.Error("Reading shop settings", ex);
            return;
        }

        // Example: with the same count, a renamed key fails the lookup and a differing value fails
        // the compare, so either case counts as changed.
        var changed = fresh.Count != _current.Values.Count
            || fresh.Any(kv => !_current.Values.TryGetValue(kv.Key, out var existing) || existing != kv.Value);

        _current = new ShopSettings(fresh);

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}

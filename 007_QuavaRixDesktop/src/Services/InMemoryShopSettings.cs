/*
 * Holds shop settings in an ordinal, case-sensitive dictionary copied from the optional seed,
 * returning the caller's default for missing keys and raising Changed after every Set.
 */
namespace QuavaRix.Desktop.Services;

using QuavaRix.Data;

public sealed class InMemoryShopSettings(IDictionary<string, string>? values = null) : IShopSettings
{
    private readonly Dictionary<string, string> _values = new (
        values ?? new Dictionary<string, string>(), StringComparer.Ordinal);

    public event EventHandler? Changed;

    public string Get(string key, string defaultValue = "") => _values.TryGetValue(key, out var value)
        ? value
        : defaultValue;

    public void Set(string key, string value)
    {
        _values[key] = value;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Holds one message per field and raises change notifications so bound views refresh after each
 * change. Set replaces the whole map, Add merges one entry and Clear empties it, and each ends in
 * Changed. Changed notifies the indexer and every derived property together, so the count, first
 * message and summary always agree.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels;

/// Field errors of a page, keyed by field name.
public sealed class ErrorBag : ObservableObject
{
    private Dictionary<string, string> _errors = new();

    /// The message for one field. A key ending in '*' matches that field or any field below it.
    public string? this[string key]
    {
        get
        {
            if (!key.EndsWith('*')) return _errors.GetValueOrDefault(key);
            // Both "line.*" and "line*" give the prefix "line", which matches "line" itself or
            // keys such as "line.0"; the first match in dictionary order wins.
            var prefix = key.EndsWith(".*", StringComparison.Ordinal) ? key[..^2] : key[..^1];
            return _errors
                .FirstOrDefault(kv => kv.Key == prefix || kv.Key.StartsWith(prefix + ".", StringComparison.Ordinal))
                .Value;
        }
    }

    public bool Any => _errors.Count > 0;
    public int Count => _errors.Count;
    public string? First => _errors.Values.FirstOrDefault();

    /// <summary>
    /// For example, three errors give "3 fields need attention".
    /// </summary>
    public string? Summary => _errors.Count switch
    {
        0 => null,
        1 => "1 field needs attention",
        var n => $"{n} fields need attention",
    };

    public void Set(IReadOnlyDictionary<string, string> errors)
    {
        _errors = new Dictionary<string, string>(errors, StringComparer.Ordinal);
        Changed();
    }

    public void Set(string field, string message)
    {
        // This discards every other field's error rather than merging with it.
        _errors = new Dictionary<string, string>(StringComparer.Ordinal) { [field] = message };
        Changed();
    }

    public void Add(string field, string message)
    {
        _errors[field] = message;
        Changed();
    }

    public void Clear()
    {
        // Returning early skips five notifications when nothing was stored.
        if (_errors.Count == 0) return;
        _errors = new Dictionary<string, string>();
        Changed();
    }

    private void Changed()
    {
        // "Item[]" tells bindings that every indexed lookup must be read again.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(Any));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(First));
        OnPropertyChanged(nameof(Summary));
    }
}

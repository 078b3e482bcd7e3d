namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// Which blocks a WhatsApp card draws, built from the fields the user switched off.
/// </summary>
/// <remarks>
/// Anything not in the set shows.
/// </remarks>
public sealed class WhatsAppCardOptions
{
    private readonly HashSet<string> _hidden;

    public WhatsAppCardOptions(IEnumerable<string>? hidden = null)
    {
        // Keys compare ordinally and case-sensitively, and duplicates collapse; null input hides
        // nothing.
        _hidden = new HashSet<string>(hidden ?? [], StringComparer.Ordinal);
    }

    /// <summary>
    /// A key that is not a known field simply reads as shown.
    /// </summary>
    public bool Shows(string field) => !_hidden.Contains(field);

    /// <summary>The hidden keys.</summary>
    public IReadOnlyCollection<string> Hidden => _hidden;

    /// <summary>Show everything — the card with no switches thrown.</summary>
    public static WhatsAppCardOptions All { get; } = new();
}

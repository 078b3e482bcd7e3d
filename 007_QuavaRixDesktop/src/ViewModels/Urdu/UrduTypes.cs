using QuavaRix.Domain.Urdu;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Urdu;

/// <summary>
/// One step on the card, under its number — "استعمال سے قبل ہلا کر استعمال کریں".
/// </summary>
/// <param name="Number">the bundle's own, "(1)"</param>
/// <param name="Text">the Urdu, written as it reads</param>
public sealed record UrduStep(string Number, string Text);

/// <summary>
/// One name with a place to put its Urdu beside it.
/// </summary>
/// <remarks>
/// The saved value and the showing one are kept apart because <see cref="Source"/>
/// asks the difference — a row is translated until the cashier types over it, and
/// <c>manual</c> after, and the two answers are not the same thing.
/// </remarks>
public sealed partial class UrduNameRow : ObservableObject
{
    private string _saved;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChanged), nameof(HasUrdu))]
    private string _urdu;

    [ObservableProperty] private string _source;

    public UrduNameRow(UrduName name)
    {
        Name = name;
        // A name with no Urdu starts as an empty string, so Trim and Clean never see null.
        _saved = name.Urdu ?? string.Empty;
        _urdu = _saved;
        _source = name.Source;
    }

    public UrduName Name { get; }

    /// <summary>"brand" or "generic" — the tag on the left of the cell.</summary>
    public string Kind => Name.Kind;

    /// <summary>The English name, quiet enough to be the reference rather than the edit.</summary>
    public string English => Name.English;

    /// <summary>
    /// Whether there is anything to type over.
    /// <para>
    /// This is the only thing that decides what the right-to-left page does —
    /// a directionality switch is global, so left on for every name the cashier
    /// hasn't reached would cost the whole screen alignment for the sake of four.
    /// </para>
    /// </summary>
    public bool HasUrdu => Urdu.Trim().Length > 0;

    /// <summary>
    /// Whether the cashier has typed over what's saved — and only then may the
    /// save write, which is how seeded text never touches the file.
    /// </summary>
    public bool IsChanged => UrduNames.Clean(Urdu) != UrduNames.Clean(_saved);

    /// <summary>The line under the field — where the value came from.</summary>
    public string? Badge => HasUrdu
        ? (IsChanged || Source == "manual" ? "Typed" : "Translated")
        : null;

    /// <summary>
    /// Takes what the save wrote as the new saved value and where it came from.
    /// </summary>
    public void Saved(string urdu, string source)
    {
        // The saved copy is updated first, so the Urdu assignment below compares equal and
        // IsChanged turns false.
        _saved = urdu;
        Source = source;

        // Putting the same string back is not a change, and setting the
        // property says so — the second save would then be accepted for
        // nothing, from every row, each time the cashier presses it again.
        Urdu = urdu;
        // Raised by hand because changing _saved notifies nobody, and when urdu equals the current
        // text the setter raises nothing at all.
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(Badge));
    }

    /// <summary>
    /// Badge depends on Urdu but is not in the attribute's notify list, so it is raised here on
    /// every edit.
    /// </summary>
    partial void OnUrduChanged(string value) => OnPropertyChanged(nameof(Badge));
}

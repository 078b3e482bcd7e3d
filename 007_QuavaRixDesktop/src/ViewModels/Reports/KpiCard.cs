using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One KPI card on the dashboard. <see cref="IsMasked"/> says whether the card's
/// number is subject to masking; this type also carries the theme the card is drawn in
/// and the command that opens its detail.</summary>
/// <param name="Title">The card's label.</param>
/// <param name="Value">The rendered figure (empty while pending), shown masked or clear.</param>
/// <param name="Subtitle">The sub-figure under the number; empty when the card has none.</param>
/// <param name="Tone">The theme kind <paramref name="Value"/> is drawn in; <see cref="ToneOf"/>
/// maps a legacy theme word to it.</param>
/// <param name="Glyph">The MDI glyph name (without the <c>mdi-</c> prefix) for the card's
/// leading icon.</param>
/// <param name="IsMasked">Whether this card's number is policy-masked.</param>
/// <param name="Open">Opens the card's detail.</param>
/// <param name="OpenHint">The hint shown for <paramref name="Open"/>.</param>
public sealed record KpiCard(
    string Title,
    string Value,
    string Subtitle,
    string Tone,
    string Glyph,
    bool IsMasked,
    ICommand Open,
    string OpenHint)
{
    /// <summary>Maps the legacy theme word to the port's theme kind: <c>success</c> →
    /// success, <c>primary</c> → brand, <c>warning</c> → warning, <c>danger</c> → danger,
    /// <c>info</c> and <c>secondary</c> → info, anything else → neutral.</summary>
    public static string ToneOf(string legacy) => legacy switch
    {
        "success" => "success",
        "primary" => "brand",
        "warning" => "warning",
        "danger" => "danger",
        "info" or "secondary" => "info",
        _ => "neutral"
    };
}

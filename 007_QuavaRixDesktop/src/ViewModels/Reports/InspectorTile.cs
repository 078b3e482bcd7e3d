using QuavaRix.Domain.Reports;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>
/// One tile of the dashboard inspector, with a busy flag of its own.
/// </summary>
public sealed partial class InspectorTile : ObservableObject
{
    /// <summary>
    /// Card, glyph and tone are fixed at construction. Only IsBusy changes afterwards.
    /// </summary>
    public InspectorTile(InspectorCard card, string glyph, string tone)
    {
        Card = card;
        Glyph = glyph;
        Tone = tone;
    }

    public InspectorCard Card { get; }
    public string Glyph { get; }
    public string Tone { get; }

    /// <summary>
    /// Each tile keeps its own busy flag, so one tile refreshing doesn't mark the others busy.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>A choice in a selector: the value it saves, and what it reads as.</summary>
public sealed record WhatsAppChoice(string Key, string Label);

/// <summary>A field the message shows, with the box to ask for it.</summary>
public sealed partial class WhatsAppFieldChoice : ObservableObject
{
    /// <summary>
    /// IsShown is set through the generated property, so the starting state raises a change as the
    /// object is built.
    /// </summary>
    public WhatsAppFieldChoice(string key, string label, bool shown)
    {
        IsShown = shown;
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isShown;
}

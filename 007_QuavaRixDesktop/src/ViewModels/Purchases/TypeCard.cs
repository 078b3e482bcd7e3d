/*
 * Holds one selectable purchase-type card: fixed icon, tone and caption, a label derived from the
 * type, and an observable selection flag.
 */
using System;
using QuavaRix.Domain.Purchases;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Purchases;

public sealed partial class TypeCard : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public TypeCard(PurchaseType type, string icon, string tone, string caption)
    {
        Type = type;
        Icon = icon;
        Tone = tone;
        Caption = caption;
    }

    public PurchaseType Type { get; }
    /// <summary>
    /// Derived on each read, so it always matches Type.
    /// </summary>
    public string Label => PurchaseFormRules.Label(Type);
    public string Icon { get; }
    public string Tone { get; }
    public string Caption { get; }
}

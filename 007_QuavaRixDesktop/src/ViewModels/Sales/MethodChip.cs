using System.Globalization;
using QuavaRix.Domain.Payments;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// One payment method on the sale screen, picked with the number key shown on it.
/// </summary>
public sealed partial class MethodChip : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Index counts from zero, so the first chip in the row carries key 1.
    /// </summary>
    public MethodChip(string method, int index)
    {
        Method = method;
        Index = index;
    }

    public string Method { get; }

    public int Index { get; }

    /// <summary>The key that picks it: its place in the row, counted from one.</summary>
    public string Key => (Index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// With Index 0 and method Cash this reads "Cash (key 1)".
    /// </summary>
    public string KeyTip => Method + " (key " + Key + ")";

    public bool IsBanked => PaymentMethods.IsBanked(Method);
}

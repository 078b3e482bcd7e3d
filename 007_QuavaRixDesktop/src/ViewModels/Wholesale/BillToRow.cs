using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// One dropdown row of the bill-to picker — the party with its subtitle, label and tone.
/// </summary>
public sealed partial class BillToRow : ObservableObject
{
    public BillToRow(Domain.Parties.WholesaleParty party, int index)
    {
        Party = party;
        Index = index;
    }

    public Domain.Parties.WholesaleParty Party { get; }
    /// <summary>
    /// The row's position in the dropdown list, given by whoever builds the rows.
    /// </summary>
    public int Index { get; }
    public string Name => Party.Name;

    /// <summary>
    /// Store for a wholesaler, truck for a supplier.
    /// </summary>
    public string Icon => Party.IsSupplier ? "truck" : "store";

    public string Subtitle => Domain.Wholesale.BillToPicker.RowSubtitle(Party);
    public string Label => Domain.Wholesale.BillToPicker.RowLabel(Party);
    /// <summary>
    /// Any tone that is not credit, overdue or settled shows as info.
    /// </summary>
    public string Tone => Domain.Wholesale.BillToPicker.LabelTone(Party) switch
    {
        Domain.Wholesale.BillToPicker.RowTone.Advance => "success",
        Domain.Wholesale.BillToPicker.RowTone.Warning => "danger",
        Domain.Wholesale.BillToPicker.RowTone.Clear => "warning",
        _ => "info"
    };

    /// <summary>
    /// Observable so the dropdown can move the highlight without rebuilding the rows.
    /// </summary>
    [ObservableProperty] private bool _isHighlighted;

}

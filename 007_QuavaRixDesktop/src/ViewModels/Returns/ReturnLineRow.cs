using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Returns;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// One row of the sales-return dialog's selling-unit list: Product, Batch, Sold, Returnable,
/// Price, the adjusted price where there is one, the typed quantity and its total.
/// </summary>
public sealed partial class ReturnLineRow : ObservableObject
{
    private readonly SaleReturnDialog _owner;
    private bool _writing;
    internal ReturnLineRow(SaleReturnDialog owner, ReturnDialogLine line, int index)
    {
        _owner = owner;
        Line = line;
        Index = index;
        // Writing the backing field skips OnQtyTextChanged, so building a row neither normalises
        // the text nor recalculates the dialog.
        _qtyText = line.Text; // direct backing write — opening stock is not an edit
    }
    public ReturnDialogLine Line { get; }
    /// <summary>The editor-surface row index the shell forwards key input to.</summary>
    public int Index { get; }
    public string Product => Line.Item.ProductName;
    public string BatchLabel => Line.BatchLabel;
    public string SoldText => Line.SoldText;
    public string ReturnableText => Line.ReturnableText;
    public bool IsEnabled => Line.IsEnabled;
    public string ListPriceText => Fmt.Money(Line.ListPrice);
    public bool IsAdjusted => Line.IsAdjusted;
    public string UnitRefundText => Fmt.Money(Line.UnitRefund);
    public string AdjustmentNote => Line.AdjustmentNote;
    /// <summary>The row's effective total while an amount is typed (the dialog's own figure).</summary>
    public string? LineRefundText => Line.Typed > 0 ? "= " + Fmt.Money(Line.Typed * Line.UnitRefund) : null;
    /// <summary>The base-quantity hint under a fractional caption's Qty box (pre-formatted).</summary>
    public string UnitWord => Line.UnitWord;

    [ObservableProperty]
    private string _qtyText;

    partial void OnQtyTextChanged(string value)
    {
        // The guard stops the write-back below from re-entering this handler and normalising
        // twice.
        if (_writing)
        {
            return; // the filter's own normalisation coming back through the binding
        }
        // The domain side normalises what was typed; anything but a valid quantity empties the row.
        string normalised = _owner.Dialog.TypeQuantity(Line.Item.Id, value);
        if (normalised != value)
        {
            _writing = true;
            QtyText = normalised;
            _writing = false;
        }
        // The line total depends on the typed amount inside Line, which the generated setter does
        // not announce.
        OnPropertyChanged(nameof(LineRefundText));
        // The dialog total and confirm state change with any row edit, so the owner recomputes
        // after each one.
        _owner.Recalculate();
    }
}

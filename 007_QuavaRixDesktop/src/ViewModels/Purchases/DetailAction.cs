namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>What the purchase details dialog was closed with.</summary>
public enum DetailAction
{
    Close,
    ConfirmDelivery,
    ReturnItems,
}

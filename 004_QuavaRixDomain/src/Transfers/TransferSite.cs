namespace QuavaRix.Domain.Transfers;

/// <summary>Where the store doing transfer work lives: the shop PC (a branch's own store) or the laptop, through the cloud.</summary>
public enum TransferSite
{
    Pc,
    Branch = Pc,
    Laptop,
}

namespace QuavaRix.Domain.Parties;

/// <summary>Which screen adds a customer: the customers (parties) screen, or the sale screen (POS).</summary>
public enum CustomerEntryPoint
{
    CustomersScreen,
    PartiesScreen = CustomersScreen,
    Pos,
    SaleScreen = Pos,
}

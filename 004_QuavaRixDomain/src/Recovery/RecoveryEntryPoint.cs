namespace QuavaRix.Domain.Recovery;

/// <summary>
/// Which screen a collection came from. The desktop's names: Selected and Khata are the
/// Recovery screen, CustomerMenu and PartiesScreen the customers list, Payments the Payments screen.
/// </summary>
public enum RecoveryEntryPoint
{
    RecoveryScreen,
    Selected = RecoveryScreen,
    Khata = RecoveryScreen,
    CustomersList,
    CustomerMenu = CustomersList,
    PartiesScreen = CustomersList,
    PaymentsScreen,
    Payments = PaymentsScreen,
}

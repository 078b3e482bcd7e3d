using QuavaRix.Core;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// A checkout that cannot proceed as it came in. {@link OpensCustomerPicker} says whether
/// answering it starts with choosing a customer.
/// </summary>
public sealed class CheckoutRefusedException : DomainException
{
    /// <summary>
    /// The picker flag defaults to off, so only refusals that are answered by choosing a customer
    /// need pass it.
    /// </summary>
    public CheckoutRefusedException(string code, string message, bool opensCustomerPicker = false)
        : base(code, message) => OpensCustomerPicker = opensCustomerPicker;

    public bool OpensCustomerPicker { get; }
}

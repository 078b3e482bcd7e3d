using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// One row in the register.
/// The supplier the backend built, plus which buttons the row offers, decided once when the data
/// is read rather than asked again for every row while the supplier list paints.
/// </summary>
public sealed class SupplierRow
{
    /// <summary>
    /// The two flags come from the view model's permission and settings checks, made once per
    /// filter pass and shared by every row.
    /// </summary>
    public SupplierRow(Supplier supplier, bool canDelete, bool canReceive)
    {
        Supplier = supplier;
        CanDelete = canDelete;
        CanReceive = canReceive;
    }

    public Supplier Supplier { get; }
    public long Id => Supplier.Id;
    public string Company => Supplier.CompanyName;
    /// <summary>
    /// Null stays null rather than an empty label, so the template can hide the line when no NTN is
    /// stored.
    /// </summary>
    public string? NtnText => Supplier.Ntn is null ? null : $"NTN: {Supplier.Ntn}";
    public string Contact => Supplier.ContactPerson ?? "—";
    public string Phone => Supplier.Phone ?? "—";
    public string City => Supplier.City ?? "—";

    /// <summary>
    /// The amount shown is the advance held when there is one, otherwise the balance.
    /// The tone is "danger" when something is owed, "info" when an advance is held,
    /// and "success" otherwise.
    /// </summary>
    public string BalanceText => Fmt.Money(Supplier.HasAdvance ? Supplier.AdvanceHeld : Supplier.Balance);

    /// <summary>
    /// Tone tests Balance first, so a positive balance reads "danger" even if HasAdvance were also
    /// true; the amount text instead prefers the advance.
    /// </summary>
    public string BalanceTone => Supplier.Balance > 0 ? "danger"
                                : Supplier.HasAdvance ? "info"
                                : "success";

    public bool HasAdvance => Supplier.HasAdvance;

    /// <summary>
    /// "Pay" is the whole button, and it can mean two different payments.
    /// On an account holding an advance the payment adds to that advance, so the tooltip says so;
    /// otherwise it is a plain payment toward what is owed.
    /// </summary>
    public string PayTip => Supplier.HasAdvance ? "Pay / add advance" : "Add payment";

    /// Stamped when the row is built, for the template's sake.
    public bool CanDelete { get; }
    /// <summary>
    /// Only the register's Receive button reads this; it reflects the "collectRecovery" permission,
    /// not anything about the supplier.
    /// </summary>
    public bool CanReceive { get; }
}

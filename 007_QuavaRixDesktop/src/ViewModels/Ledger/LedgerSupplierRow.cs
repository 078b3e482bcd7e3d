/*
 * Wraps one Supplier for the ledger's supplier list and recomputes each display string from it
 * whenever that string is read, so the row never keeps its own copy of the supplier's figures.
 */
using QuavaRix.Domain.Parties;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>One supplier in the ledger's list, with what is still owed to them.</summary>
public sealed class LedgerSupplierRow
{
    public LedgerSupplierRow(Supplier supplier)
    {
        Supplier = supplier;
    }

    public Supplier Supplier { get; }
    public string Name => Supplier.CompanyName;
    public string Initial => KhataText.Initial(Supplier.CompanyName);
    public string Details => KhataText.Join(" · ", new string[] { Supplier.City, Supplier.Phone });
    /// <summary>
    /// Only a positive balance shows as money, and Owed uses the same test. A balance of zero or a
    /// negative balance reads "—", and Owed is false.
    /// </summary>
    public string BalanceText => Supplier.Balance > 0m ? Fmt.Money(Supplier.Balance) : "—";
    public bool Owed => Supplier.Balance > 0m;
}

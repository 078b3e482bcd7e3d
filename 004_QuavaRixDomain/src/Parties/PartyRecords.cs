using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.Parties;

/// <summary>A shop's editable fields.</summary>
public sealed record ShopForm(
    string ShopName, string? ProprietorName = null, string? Phone = null, string? Phone2 = null,
    string? Address = null, string? Area = null, string? City = null, string? Ntn = null,
    string? LicenseNo = null, decimal OpeningBalance = 0m, decimal CreditLimit = 0m,
    string? Notes = null, decimal? Balance = null);

/// <summary>
/// The typed amount is taken by magnitude only, so -500 typed with Advance off stores 500 and with
/// Advance on stores -500; zero stays zero either way.
/// </summary>
public static class OpeningBalanceInput
{
    /// <summary>`signed` of the Opening Balance field. The field is unsigned; the SIGN comes only from
    /// the Advance flag — advance is negative (we owe them), otherwise positive.</summary>
    public static decimal Signed(decimal typed, bool isAdvance) => isAdvance ? -Math.Abs(typed) : Math.Abs(typed);
}

using System.Globalization;

namespace QuavaRix.Domain.OpenReturns
{
    /// <summary>
    /// The rate a voucher with no invoice is pre-filled with, and what it was
    /// read off — plan 16. The screens say it under the field so the cashier sees
    /// where the default came from.
    /// </summary>
    public sealed record DefaultRate(decimal Rate, RateSource Source, string? Invoice, DateTime? BilledOn)
    {
        /// <summary>The sentence the screens render.</summary>
        public string Text => Source switch
        {
            RateSource.LastSale =>
                "Their last bill" +
                (Invoice is { Length: > 0 } ? " " + Invoice : string.Empty) +
                (BilledOn is { } on ? " · " + on.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : string.Empty),
            RateSource.WholesalePrice => "Wholesale price now",
            _ => "Sale price now",
        };
    }
}

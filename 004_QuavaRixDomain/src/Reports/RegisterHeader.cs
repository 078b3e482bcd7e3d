using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Reports;

/// <summary>The dealer block printed at the top of every register — shop, logo initial, address,
/// phones, NTN, dealer license and the generated timestamp.</summary>
/// <param name="LogoInitial">First letter of the shop name, shown in the small brand box.</param>
public sealed record RegisterHeader(
    string ShopName,
    string LogoInitial,
    string? Address,
    string? Phones,
    string? Ntn,
    string? DealerLicence,
    string Generated)
{
    /// <summary>Builds the header from the shop's settings.</summary>
    public static RegisterHeader From(ShopSettings settings, DateTime now)
    {
        // A null settings object fails here, before any lookup, so every later read can assume
        // settings exist.
        ArgumentNullException.ThrowIfNull(settings);

        // Empty strings are the defaults for the optional fields, so the Length checks below turn
        // unset values into null lines.
        var shop = settings.Get("shop_name", "Agriculture Store");
        var address = settings.Get("shop_address", "");
        var phone1 = settings.Get("shop_phone", "");
        var phone2 = settings.Get("shop_phone2", "");
        var ntn = settings.Get("shop_ntn", "");
        var licence = settings.Get("dealer_license_no", "");

        // A second phone only prints beside the first; without shop_phone, shop_phone2 is dropped.
        // Example: "0300" and "0311" give "Tel: 0300  |  0311".
        return new RegisterHeader(
            ShopName: shop,
            LogoInitial: shop.Length > 0 ? shop[..1].ToUpperInvariant() : "A",
            Address: address.Length > 0 ? address : null,
            Phones: phone1.Length > 0 ? "Tel: " + phone1 + (phone2.Length > 0 ? "  |  " + phone2 : string.Empty) : null,
            Ntn: ntn.Length > 0 ? "NTN: " + ntn : null,
            DealerLicence: licence.Length > 0 ? "Dealer License No: " + licence : null,
            Generated: "Generated: " + ReportText.DateTime12(now));
    }
}

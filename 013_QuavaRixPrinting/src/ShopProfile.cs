using System;
using QuavaRix.Core;

namespace QuavaRix.Printing;

/// <summary>
/// The shop identity printed on invoices, quotes and reports.
/// </summary>
/// <remarks>
/// <para>
/// <b>"Name" vs "Report name" — kept distinct, on purpose.</b>
/// Both come from the same saved <c>shop_name</c> value but fall back to
/// different defaults. An invoice/quote header uses <see cref="Name"/>
/// (<c>'My Agriculture Shop'</c>); report headings use <see cref="ReportName"/>
/// (<c>'Agriculture Store'</c>). Collapsing them into one would make either
/// reports always say "My Agriculture Shop", or invoices always say
/// "Agriculture Store", when the saved name is blank.
/// </para>
/// <para>
/// <b><see cref="LogoPath"/>'s default is <c>""</c>, not null</b> — a blank
/// value means "use the built-in logo".
/// </para>
/// <para>
/// <b>Every header text field defaults to <c>""</c></b> — only
/// <see cref="SavedName"/> and <see cref="BranchName"/> stay
/// <see langword="null"/> when unset.
/// </para>
/// <para>
/// <b>No invariant</b> — this is plain settings data; there is no validation
/// between these fields, and inventing one (trimming, rejecting empties)
/// would change printed output.
/// </para>
/// </remarks>
public sealed record ShopProfile
{
    /// <summary>The shop-name default used by every invoice/quote header — <c>'My Agriculture Shop'</c>.</summary>
    public const string DefaultName = "My Agriculture Shop";

    /// <summary>The saved report-name default — <c>'Agriculture Store'</c>.</summary>
    public const string DefaultReportName = "Agriculture Store";

    /// <summary>The invoice-footer default — <c>'Thank you for your business!'</c>.</summary>
    public const string DefaultFooter = "Thank you for your business!";

    /// <summary>The currency-symbol default — <c>'Rs.'</c>.</summary>
    public const string DefaultCurrency = "Rs.";

    /// <summary>The raw <c>shop_name</c> value as saved, or <see langword="null"/> when unset.</summary>
    /// <remarks>
    /// Each consumer applies its own fallback — <see cref="DefaultName"/> for headers,
    /// <see cref="DefaultReportName"/> for report headings — rather than this type
    /// conflating two defaults that differ by one word.
    /// </remarks>
    public string? SavedName { get; init; }

    /// <summary>The header name — the saved name, or <c>'My Agriculture Shop'</c>. Invoices and quotes use this; reports use <see cref="ReportName"/>. See the type remarks.</summary>
    public string Name => SavedName ?? DefaultName;

    /// <summary>Report heading name — the saved name, or <c>'Agriculture Store'</c> when <c>shop_name</c> is unset.</summary>
    public string ReportName => SavedName ?? DefaultReportName;

    /// <summary>
    /// Primary phone number, or <c>""</c> when unset (<c>shop_phone</c>).
    /// </summary>
    /// <remarks>
    /// Header values are read raw, so a whitespace-only value passes through as-is
    /// rather than collapsing to "unset"; no filtering happens in <see cref="From(System.Collections.Generic.IReadOnlyDictionary{string, string?})"/>.
    /// </remarks>
    public string? Phone { get; init; } = string.Empty;

    /// <summary>Secondary phone number, or <c>""</c> when unset (<c>shop_phone2</c>).</summary>
    public string? Phone2 { get; init; } = string.Empty;

    /// <summary>Street address, or <c>""</c> when unset (<c>shop_address</c>).</summary>
    public string? Address { get; init; } = string.Empty;

    /// <summary>
    /// City, or <c>""</c> when unset (<c>shop_city</c>).
    /// </summary>
    public string? City { get; init; } = string.Empty;

    /// <summary>Pakistan NTN (tax) number, or <c>""</c> when unset (<c>shop_ntn</c>).</summary>
    public string? Ntn { get; init; } = string.Empty;

    /// <summary>Dealer License No, or <c>""</c> when unset (<c>dealer_license_no</c>).</summary>
    public string? DealerLicenseNo { get; init; } = string.Empty;

    /// <summary>Invoice footer — <c>invoice_footer</c>, or <see cref="DefaultFooter"/> when unset.</summary>
    public string Footer { get; init; } = DefaultFooter;

    /// <summary>Currency symbol — <c>currency_symbol</c>, or <see cref="DefaultCurrency"/> when unset.</summary>
    public string CurrencySymbol { get; init; } = DefaultCurrency;

    /// <summary>
    /// Shop-logo path override; "" means "use the built-in logo"
    /// (<c>shop_logo_path</c>, never trimmed).
    /// </summary>
    public string LogoPath { get; init; } = string.Empty;

    /// <summary>The branch's name, or <see langword="null"/> when no branch has been applied.</summary>
    public string? BranchName { get; init; }

    /// <summary>
    /// Stamps <paramref name="branch"/>'s own details onto a copy of this profile.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="BranchName"/> is always taken from the branch. Where the branch
    /// supplies an address, it overrides the shop's and the shop's city is
    /// cleared. Where it supplies a phone, phone1 overrides and phone2 is
    /// cleared. Otherwise those fields keep the shop's own values.
    /// </para>
    /// <para>
    /// A <see langword="null"/> <paramref name="branch"/> returns <c>this</c> unchanged.
    /// </para>
    /// </remarks>
    public ShopProfile ForBranch(QuavaRix.Data.Branches.BranchInfo branch)
    {
        // The parameter is non-nullable, but a null branch is still accepted and leaves the
        // profile as it is.
        if (branch is null)
        {
            // Returning the same instance is enough because the record is immutable and only
            // changes through `with`.
            return this;
        }

        // `address_override ?? shop.address` / `phone_override ?? shop.phone` —
        // the branch values are trimmed first; the shop's own values are not.
        // City and phone2 are reset to "" wherever the matching field is used.
        var addr = branch.Address?.Trim();
        // A blank or whitespace-only branch address counts as no override. For example, "  " trims
        // to "", so the shop's own address and city stay.
        string? addrOverride = addr is { Length: > 0 } ? addr : null;
        // Only the branch phone is trimmed. The shop's Phone passes through exactly as it was
        // saved.
        var phone = branch.Phone?.Trim();
        // Same rule as the address: a branch phone that is empty after trimming leaves Phone and
        // Phone2 untouched.
        string? phoneOverride = phone is { Length: > 0 } ? phone : null;

        // `with` copies every other field from the shop, so Name, Footer, Ntn, CurrencySymbol and
        // LogoPath never change per branch. BranchName is taken from the branch even when it is
        // null.
        return this with
        {
            BranchName = branch.Name,
            Address = addrOverride ?? Address,
            City = addrOverride is null ? City : string.Empty,
            Phone = phoneOverride ?? Phone,
            Phone2 = phoneOverride is null ? Phone2 : string.Empty,
        };
    }

    /// <summary>
    /// Builds from a fully-loaded <see cref="QuavaRix.Domain.Settings.ShopSettings"/>
    /// key/value map.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="settings"/> is <see langword="null"/>.
    /// </exception>
    public static ShopProfile From(QuavaRix.Domain.Settings.ShopSettings settings)
    {
        // Checked here so a null fails before `settings.Values` is read.
        ArgumentNullException.ThrowIfNull(settings);

        // Both overloads share one mapping, so the keys and fallbacks are defined only once.
        return From(settings.Values);
    }

    /// <summary>
    /// Builds from a plain settings dictionary; a missing or <see langword="null"/>
    /// value takes the field's fallback.
    /// </summary>
    /// <remarks>
    /// No database read happens in here — the caller does it, so this stays a pure
    /// function testable against a plain dictionary.
    /// </remarks>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="settings"/> is <see langword="null"/>.
    /// </exception>
    public static ShopProfile From(System.Collections.Generic.IReadOnlyDictionary<string, string?> settings)
    {
        // A null map throws rather than producing an all-defaults profile.
        ArgumentNullException.ThrowIfNull(settings);

        // SavedName keeps an empty saved shop_name as "", not null. Because Name and ReportName
        // only fall back on null, an empty saved name prints empty in both places rather than
        // showing either default.
        return new()
        {
            SavedName = settings.TryGetValue("shop_name", out var shopName) ? shopName : null,
            Phone = Value("shop_phone"),
            Phone2 = Value("shop_phone2"),
            Address = Value("shop_address"),
            City = Value("shop_city"),
            Ntn = Value("shop_ntn"),
            DealerLicenseNo = Value("dealer_license_no"),
            Footer = Value("invoice_footer", DefaultFooter),
            CurrencySymbol = Value("currency_symbol", DefaultCurrency),
            LogoPath = Value("shop_logo_path", string.Empty),
        };

        // `settings['k'] ?? fallback` — a missing key or a null value both
        // take the fallback.
        string Value(string key, string fallback = "") =>
            settings.TryGetValue(key, out var value) && value is not null ? value : fallback;
    }
}

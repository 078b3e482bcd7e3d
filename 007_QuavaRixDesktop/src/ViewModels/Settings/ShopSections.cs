using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>Shop name, contact details and the company registration numbers. The till's view of settings is read-only, so these controls are too.</summary>
public sealed class ShopSection
{
    /// <summary>
    /// Each field comes from the page's shared list, so a key shown in more than one section is
    /// edited through the same object and saved once.
    /// </summary>
    public ShopSection(SettingsViewModel page)
    {
        ShopName = page.Field("shop_name", string.Empty);
        OwnerName = page.Field("owner_name", string.Empty);
        Phone = page.Field("shop_phone", string.Empty);
        Phone2 = page.Field("shop_phone2", string.Empty);
        Email = page.Field("shop_email", string.Empty);
        City = page.Field("shop_city", string.Empty);
        Address = page.Field("shop_address", string.Empty);
        Ntn = page.Field("shop_ntn", string.Empty);
        DealerLicence = page.Field("dealer_license_no", string.Empty);
    }

    public SettingField ShopName { get; }
    public SettingField OwnerName { get; }
    public SettingField Phone { get; }
    public SettingField Phone2 { get; }
    public SettingField Email { get; }
    public SettingField City { get; }
    public SettingField Address { get; }
    public SettingField Ntn { get; }
    public SettingField DealerLicence { get; }
}

/// <summary>Invoice numbering, the logo, footer and default tax. The printed-bill preview updates as text is typed and is never saved on its own.</summary>
public sealed class BillingSection : ObservableObject
{
    public BillingSection(SettingsViewModel page)
    {
        // Defaults here apply only when the key has never been stored and no other section has
        // created the field first.
        Prefix = page.Field("invoice_prefix", "INV");
        NextSeq = page.Field("invoice_next_seq", "1");
        Logo = new LogoPicker(page.Field("shop_logo_path", string.Empty), page.Files, page.Backend.Paths.BrandingFolder);
        Footer = page.Field("invoice_footer", "Thank you for your business!");
        Tax = page.Field("tax_percent", "0");
        Currency = page.Field("currency_symbol", "Rs.");
        // Preview is computed, so it raises no change of its own; without these handlers the
        // preview would stay stale while typing.
        Prefix.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Preview));
        NextSeq.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Preview));
    }

    public SettingField Prefix { get; }
    public SettingField NextSeq { get; }
    public LogoPicker Logo { get; }
    public SettingField Footer { get; }
    public SettingField Tax { get; }
    public SettingField Currency { get; }
    /// <summary>The next number to be allocated, formatted from the controls as they are now.</summary>
    public string Preview => PreviewOf(Prefix.Text, NextSeq.Text);

    /// <summary>The next number to be allocated, from the controls as they are now.</summary>
    public static string PreviewOf(string prefix, string seq)
    {
        // A blank or all-space prefix falls back to "INV", matching the stored default.
        var text = prefix.Trim().Length == 0 ? "INV" : prefix.Trim();
        // Text that does not parse as a whole number shows as 1. A leading sign is allowed, so
        // "-3" gives "INV-000-3".
        var parsed = long.TryParse(seq.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : 1;
        // PadLeft only widens, so "7" gives "INV-00007" while "123456" stays "INV-123456".
        return text + "-" + parsed.ToString(CultureInfo.InvariantCulture).PadLeft(5, '0');
    }
}

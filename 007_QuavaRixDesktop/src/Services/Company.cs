using QuavaRix.Core;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Branding and contact details, kept in one place.
/// </summary>
public static class Company
{
    public const string ProductName = "QuavaRix";
    public const string CompanyName = "Fenrelia Technologies";
    /// <summary>The company's own site.</summary>
    public const string Website = "www.fenrelia.example";
    /// <summary>QuavaRix's own home.</summary>
    public const string ProductWebsite = "quavarix.example";
    public const string Phone = "+92-300-0000000";
    public const string Email = "agro@fenrelia.example";
    public const string Tagline = "Complete Agriculture ERP Solution";
    public const string Copyright = "© 2026 Fenrelia Technologies. All rights reserved.";

    /// <summary>Digits only, country code first, as <c>wa.me</c> expects.</summary>
    public const string WhatsAppNumber = "923000000000";

    /// <summary>Opens a WhatsApp chat with the company, prefilled with <paramref name="text"/>.</summary>
    public static string WhatsAppLink(string text)
        => "https://wa.me/" + WhatsAppNumber + "?text=" + System.Uri.EscapeDataString(text);

    /// <summary>
    /// The address of an installer to offer instead of a superseded build; null when none was set.
    /// </summary>
    public static string? PreviousVersionInstallerUrl { get; set; }

    // The assembly version — {Major}.{Minor}.{Build} only (Revision, the 4th part, is
    // not shown).
    public static string Version
    {
        get
        {
            // Read from the assembly that holds this class, so it follows the desktop build's own
            // version.
            var v = typeof(Company).Assembly.GetName().Version;
            // Build is -1 when the version has only two parts; clamping gives "1.2.0" rather than
            // "1.2.-1". With no version at all, "2.0.0" is shown.
            return v is null ? "2.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }

    /// <summary>The purchase page.</summary>
    public static readonly string PurchaseUrl = CloudAddress.Page("/#pricing");
}

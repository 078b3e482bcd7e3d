namespace QuavaRix.Domain.Reports;

/// <summary>The declaration, signature slots and brand line that close every register.</summary>
public static class RegisterFooter
{
    /// <summary>The heading over the declaration paragraph.</summary>
    public const string DeclarationTitle = "DECLARATION";

    /// <summary>The left signature slot label.</summary>
    public const string SignatureSlot = "Dealer / Authorised Signature";

    /// <summary>The right signature slot label.</summary>
    public const string StampSlot = "Date & Shop Stamp";

    /// <summary>The brand line of the footer.</summary>
    public const string FooterBrand = "QuavaRix  ·  pos-vendor.example";

    /// <summary>The line with the dealer's own signature.</summary>
    public const string FooterSignature = "Dealer Signature: ______________________";

    /// <summary>The dealer declaration, mentioning the license number when one is set.</summary>
    public static string Declaration(string? dealerLicence)
    {
        // An empty or null licence adds nothing, so the sentence ends at "printing." with no
        // dangling label.
        var lic = string.IsNullOrEmpty(dealerLicence)
            ? string.Empty
            : $"  Dealer License No: {dealerLicence}.";
        // The licence sentence is appended after the fixed text, two spaces after its full stop.
        return "This is a record maintained by the undersigned dealer. The stock listed above is a "
               + "true and complete account of the agricultural inputs held at this premises as at "
               + "the date and time of printing." + lic;
    }

    /// <summary>The footer page label, e.g. "Page 2/9".</summary>
    public static string Page(int page, int pages) => $"Page {page}/{pages}";
}

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Is there, on the cloud, a record set for this shop that this PC must not replace. <see cref="Verdict"/> is the
/// whole answer; the figures round the dialog off, and <see cref="Reason"/> tells WHOSE copy it is.
/// </summary>
public sealed record CloudCopyCheck(
    CloudCopyVerdict Verdict,
    string? ShopName = null,
    long Rows = 0,
    DateTimeOffset? LastChangeAt = null,
    string? Reason = null)
{
    /// <summary>Whether such a copy exists is not known: hold the sync back. Never treated as "no".</summary>
    public static readonly CloudCopyCheck Unknown = new(CloudCopyVerdict.Unknown);

    /// <summary>Letting the sync run.</summary>
    public static readonly CloudCopyCheck Allowed = new(CloudCopyVerdict.Allowed);

    /// <summary>The dialog's explanation.</summary>
    public string Explanation
    {
        // An unrecognised or null Reason falls through to the generic "from another PC" wording.
        get
        {
            // What the dialog names as the other copy.
            var from = Reason switch
            {
                "another_install" => "from before QuavaRix was installed again on this PC",
                "another_lineage" => "from the other QuavaRix edition (QuavaRix and QuavaRix Multi-Counter keep different data)",
                "another_upload" => "from another PC, which is sending it right now",
                _ => "from another PC",
            };

            // Figures are left out entirely when Rows is zero or negative; otherwise, e.g. Rows
            // 12345 gives " (12,345 records" with the invariant culture's comma grouping.
            var figures = Rows <= 0 ? string.Empty
                : " (" + Rows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " records"
                  + (LastChangeAt is { } changed
                      ? ", last change " + changed.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture) + ")"
                      : ")");

            // The pieces join as "...records" + figures + " " + from, so with no figures the text
            // reads "records from another PC".
            return "QuavaRix Cloud already keeps this shop's records" + figures + " " + from + ". If Cloud Sync were turned on here, this PC's data would "
                 + "replace them, so QuavaRix does not send it. To work on this PC, restore the shop from the cloud: this PC then carries on from the cloud copy.";
        }
    }
}

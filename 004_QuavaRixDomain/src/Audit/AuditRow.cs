using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Domain.Reports;

namespace QuavaRix.Domain.Audit;

/// <summary>
/// Shared render rules for the change history, so the table row and the detail
/// panel describe a change identically.
/// </summary>
/// <remarks>
/// <para>
/// An account that has since been removed reads as <c>Unknown</c> rather than
/// silently losing the attribution.
/// </para>
/// </remarks>
public sealed class AuditRow
{
    /// <summary>Field keys rendered as words. Anything unknown falls back to a
    /// humanised version of its own key, which is always safe to show.</summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["purchase_price"] = "Purchase Price",
        ["sale_price"] = "Sale Price",
        ["wholesale_price"] = "Wholesale Price",
        ["parchoon_price"] = "Parchoon Rate",
        ["credit_limit"] = "Credit Limit",
        ["min_quantity"] = "Low Stock Alert",
        ["tax_percent"] = "Tax %",
        ["invoice_prefix"] = "Invoice Prefix",
        ["invoice_next_seq"] = "Next Invoice Number",
        ["role"] = "Role",
        ["is_active"] = "Active",
        ["opening_balance"] = "Opening Balance",
    };

    /// <summary>
    /// The row holds the entry as-is; every label below is computed from it on each read.
    /// </summary>
    public AuditRow(AuditEntry entry)
    {
        Entry = entry;
    }

    public AuditEntry Entry { get; }

    /// <summary>The record type in plain words — "Product", "Supplier".</summary>
    public string EntityLabel =>
        Entry.EntityType switch
        {
            "product" => "Product",
            "customer" => "Customer",
            "supplier" => "Supplier",
            "shop" => "Shop",
            "user" => "User",
            "setting" => "Setting",
            "role.create" => "Role added",
            "role.update" => "Role changed",
            "role.delete" => "Role deleted",
            "day_book" => "Day Book",
            _ => Humanise(Entry.EntityType),
        };

    /// <summary>The changed field in plain words — "Sale Price", "Role".</summary>
    public string FieldLabel =>
        Labels.TryGetValue(Entry.Field, out var label) ? label : Humanise(Entry.Field);

    /// <summary>"Butter — Sale Price" — what changed and on which record, so a
    /// row makes sense without the surrounding context.</summary>
    public string Heading =>
        Entry.EntityName is null ? FieldLabel : $"{Entry.EntityName} — {FieldLabel}";

    /// <summary>
    /// Whether the change is a 0/1 flag: the old value is "0", "1" or absent
    /// and the new value is "0" or "1", so a flag that was previously unset
    /// also reads as On/Off rather than as a blank change.
    /// </summary>
    public bool IsToggle =>
        (Entry.OldValue is "0" or "1" or null) && (Entry.NewValue is "0" or "1");

    /// <summary>The old value, made readable. Never blank: an absent value is a
    /// dash.</summary>
    public string OldDisplay => Display(Entry.OldValue);

    /// <summary>
    /// Same rule as the old value: blank becomes a dash, and a toggle reads On or Off.
    /// </summary>
    public string NewDisplay => Display(Entry.NewValue);

    /// <summary>The user's name, else their login, or "Unknown" when the
    /// account is gone.</summary>
    public string Who => Entry.UserName ?? Entry.UserLogin ?? "Unknown";

    /// <summary>The moment of the change, in the 12-hour format shown
    /// everywhere else in the app.</summary>
    public string When
    {
        get
        {
            // A stored time that does not parse is shown as raw text rather than being hidden.
            if (LegacyDates.TryParse(Entry.ChangedAt) is { } at)
                return ReportText.DateTime12(at);
            return Entry.ChangedAt;
        }
    }

    private string Display(string? value)
    {
        // Checked before the toggle test, so an absent old value on a toggle still shows as a dash
        // instead of Off.
        if (string.IsNullOrEmpty(value)) return "—";
        // IsToggle looks at both values of the change, so a lone "1" only reads On when the whole
        // change is a flag.
        return IsToggle ? (value == "1" ? "On" : "Off") : value;
    }

    /// <summary>Turns an unknown field key into readable words without losing
    /// information: <c>min_quantity</c> → <c>Min Quantity</c>.</summary>
    public static string Humanise(string raw) =>
        string.Join(' ', raw.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}

using QuavaRix.Domain.Settings;

namespace QuavaRix.Printing.Settings;

/// <summary>
/// The printer preferences a till persists, shaped from the shop settings
/// key/value rows: the selected thermal printer and whether every receipt
/// prints automatically.
/// </summary>
public sealed record PrinterSettings(string ThermalPrinterName, bool AutoPrintReceipt)
{
    /// <summary>
    /// Shapes the raw key/value rows. The wire format is text; only the
    /// literal string "true" turns the switch on, and the printer name is
    /// trimmed, so a client binding gets settled values.
    /// </summary>
    public static PrinterSettings From(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A missing key or a null value both settle to an empty name, so Trim below never sees
        // null.
        var printer = settings.TryGetValue("thermal_printer_name", out var printerName)
            ? printerName ?? string.Empty
            : string.Empty;
        // Comparison is ordinal and case-sensitive: "True", "1" or "yes" all leave automatic
        // printing off.
        var auto = settings.TryGetValue("auto_print_receipt", out var autoPrint) ? autoPrint : "false";

        // The name is trimmed here, so DirectPrint's length check treats a whitespace-only name as
        // no printer.
        return new PrinterSettings(
            ThermalPrinterName: printer.Trim(),
            AutoPrintReceipt: auto == "true"
        );
    }

    /// <summary>Shape straight off the wire payload.</summary>
    public static PrinterSettings From(ShopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Delegates to the dictionary overload, so both entry points settle values identically.
        return From(settings.Values);
    }

    /// <summary>
    /// True when receipts go straight to the chosen printer: automatic
    /// printing is on and a printer name is set.
    /// </summary>
    public bool DirectPrint => AutoPrintReceipt
        && ThermalPrinterName.Length > 0;

    /// <summary>
    /// The key/value form of <see cref="From(IReadOnlyDictionary{string, string})"/>
    /// — the inverse shaping, for a client that has settled values to persist.
    /// Automatic printing is only written as on when a printer is named.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToSettings() => new Dictionary<string, string>
    {
        ["thermal_printer_name"] = ThermalPrinterName,
        ["auto_print_receipt"] = AutoPrintReceipt && ThermalPrinterName.Trim().Length > 0 ? "true" : "false",
    };
}

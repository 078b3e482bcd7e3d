namespace QuavaRix.Printing.Settings;

/// <summary>
/// The printer selector behavior as pure rules: the option list, the
/// messages and the auto-print switch, kept here so they are unit-testable
/// independent of any UI.
/// </summary>
public static class PrinterSettingsRules
{
    public const string PrinterLabel = "Thermal Printer";
    public const string Detecting = "Detecting printers…";
    public const string NoPrinters = "No printers detected — check USB/driver, then Rescan";
    public const string Rescan = "Rescan for printers";
    public const string DefaultChip = "Default";
    public const string AutoPrintTitle = "Print every receipt automatically";
    public const string AutoPrintOn =
        "The slip prints on this printer as soon as a sale is confirmed — no print dialog.";
    public const string AutoPrintNeedsPrinter = "Choose your receipt printer above first.";
    public const string Help =
        "Connect your 80mm thermal printer via USB (or network) and install its Windows driver — it will then "
        + "appear in this list automatically. With automatic printing on, every receipt goes straight to it; "
        + "otherwise the print dialog opens so you can confirm before printing.";

    /// <summary>Could not list printers: {reason}</summary>
    public static string ListError(string reason) => $"Could not list printers: {reason}";

    /// <summary>
    /// The auto-print switch is usable only once a printer is chosen.
    /// </summary>
    public static bool CanSwitchAutoPrint(string printerName) =>
        !string.IsNullOrWhiteSpace(printerName);

    /// <summary>
    /// Builds the selector option list: detected printers first (not
    /// disabled) plus the saved printer as a disabled offline entry when it
    /// isn't currently listed. Values are the exact listed printer names.
    /// </summary>
    public static IReadOnlyList<(string Value, string Label, bool Disabled)> Options(
        IEnumerable<string> listed, string? saved)
    {
        ArgumentNullException.ThrowIfNull(listed);
        // Materialised once because the sequence is enumerated twice below.
        var printers = listed.ToList();

        var options = printers.Select(n => (Value: n, Label: n, Disabled: false)).ToList();
        // The saved name is trimmed, but listed names are compared as given, so a listed name with
        // stray spaces would not match.
        var selectedPrinter = (saved ?? string.Empty).Trim();
        // Ordinal comparison: a name differing only in case is shown as a separate offline entry.
        if (selectedPrinter.Length > 0
            && !printers.Contains(selectedPrinter, StringComparer.Ordinal))
        {
            // The offline entry keeps the saved name as its value so the current choice stays
            // selected while the printer is absent.
            options.Add((Value: selectedPrinter, Label: selectedPrinter + " (offline)", Disabled: true));
        }

        return options;
    }
}

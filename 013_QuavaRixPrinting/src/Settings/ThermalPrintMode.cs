namespace QuavaRix.Printing.Settings;

/// <summary>
/// How the shop gets receipts printed on its thermal printer.
/// </summary>
public enum ThermalPrintMode
{
    /// <summary>Through the printer driver.</summary>
    Driver,
    /// <summary>Raw ESC/POS bytes.</summary>
    EscPos
}

using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Parchoon;

public static partial class ParchoonMath
{
    /// <summary>
    /// A register row's quantity: with <paramref name="includeBonus"/> the unit rides along and a
    /// kg pack is split into whole bags plus the loose kg ("3 bags + 47 Kg", as
    /// <see cref="StockText.Stock"/> writes stock); without it (the registers that print a Unit
    /// column of their own) only the figure is written.
    /// </summary>
    public static string RegisterQty(decimal quantity, string? packSize, string? unitType, bool includeBonus = true) =>
        includeBonus ? StockText.Stock(quantity, unitType ?? string.Empty, packSize).TrimEnd() : StockText.Qty(quantity);
}

using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Adjustments;

/// <summary>
/// The recorded mode a stock correction books under — build 7's
/// StockCorrection.aspx whole-Press toggle (ADR-0055). WORDS ARE UI: Khata
/// is the restock wording the tab would otherwise keep (on a cash sale Khata
/// means no till money moves); Cash is the Admin payment variation the
/// effect note and the top money strip react to.
/// </summary>
public static class AdjustmentModes
{
    /// <summary>
    /// Stored mode strings; renaming them breaks matching on rows already written.
    /// </summary>
    public const string Khata = "Khata";

    public const string Cash = "Cash";
}

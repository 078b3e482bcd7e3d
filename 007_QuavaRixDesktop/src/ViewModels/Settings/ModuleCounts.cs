using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>A question about a module that is loaded once and asked again: not "is this switch on" but "how many open bookings, or parties, or cheques does the saved setting govern". The page reads these only to state what a change touches.</summary>
public sealed record ModuleCounts(
    int OpenBookings,
    long LinkedParties,
    int Settlements,
    ChequeTotals OutstandingCheques,
    IReadOnlyList<BankAccount> Accounts,
    IReadOnlyDictionary<string, long?> Mappings,
    int Shops = 0)
{
    /// <summary>
    /// Stands in before counts load: every count is zero, there are no accounts and no mappings, so
    /// summaries state nothing is touched.
    /// </summary>
    public static ModuleCounts Empty { get; } = new(
        0, 0, 0, new ChequeTotals(0, 0m), [], new Dictionary<string, long?>());
}

/// <summary>Per-module text that more than one place states. The posting methods come from the domain so the page and the counting query can never disagree about which methods a module covers.</summary>
internal static class ModuleTexts
{
    /// <summary>
    /// Evaluated on every read, producing a fresh list, so any change to the domain's method list
    /// or posting rule shows up without a restart.
    /// </summary>
    public static IReadOnlyList<string> PostingMethods =>
        PaymentMethods.All.Where(AccountPosting.Posts).ToList();

    // Switch-off texts live with their module and reach the UI through FeatureDetail.
    public static FeatureDetail Wholesale { get; } = FeatureDetail.Of(ModuleExplainers.Wholesale);
    /// <summary>
    /// Each detail is built once on first use of this class and shared by every switch that shows
    /// it.
    /// </summary>
    public static FeatureDetail Parchoon { get; } = FeatureDetail.Of(ModuleExplainers.Parchoon);
    public static FeatureDetail Bookings { get; } = FeatureDetail.Of(ModuleExplainers.Bookings);
    public static FeatureDetail IdleLock { get; } = FeatureDetail.Of(ModuleExplainers.IdleLock);
    public static FeatureDetail TwoWay { get; } = FeatureDetail.Of(ModuleExplainers.TwoWay);
    public static FeatureDetail Settlement { get; } = FeatureDetail.Of(ModuleExplainers.Settlement);
    public static FeatureDetail Cheques { get; } = FeatureDetail.Of(ModuleExplainers.Cheques);
    public static FeatureDetail AutoPost { get; } = FeatureDetail.Of(ModuleExplainers.AutoPost);
    public static FeatureDetail DeleteSale { get; } = FeatureDetail.Of(ModuleExplainers.DeleteSale);
    public static FeatureDetail PermanentDelete { get; } = FeatureDetail.Of(ModuleExplainers.PermanentDelete);
    public static FeatureDetail DeleteBankEntry { get; } = FeatureDetail.Of(ModuleExplainers.DeleteBankEntry);
}

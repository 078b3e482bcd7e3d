using QuavaRix.Domain.Cheques;

namespace QuavaRix.Domain.Settings;

/// <summary>
/// What is still outstanding under each optional module, for turning one
/// off.
///
/// A record rather than a tuple so that two equal counts cannot be wired
/// to the wrong switches.
/// </summary>
/// <param name="OpenBookings">Bookings with goods not yet lifted.</param>
/// <param name="LinkedParties">Customers and suppliers linked to a shop.</param>
/// <param name="Settlements">Recorded settlements.</param>
/// <param name="Shops">Customers with a trade rate.</param>
/// <param name="OutstandingCheques">Cheques not yet cleared or bounced.</param>
public sealed record ModuleSwitchCounts(
    int OpenBookings,
    long LinkedParties,
    int Settlements,
    int Shops,
    ChequeTotals OutstandingCheques);

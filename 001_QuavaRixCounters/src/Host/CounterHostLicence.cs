namespace QuavaRix.Counters.Host;

/// <summary>
/// What the operating counter knows of its licence: the shop, whether it is unlocked, the product tier and its seat count.
/// </summary>
public sealed record CounterHostLicence(
    string ShopName, bool IsUnlocked, string? Product, int? SeatLimit)
{
    /// <summary>The tier that includes no tills beyond the operating counter.</summary>
    public const string SingleCounterProduct = "agripos";

    /// <summary>The seats a tier includes beyond the operating one; null where there is no seat limit.</summary>
    public int? Tills => Product == SingleCounterProduct ? 0 : SeatLimit is { } limit ? Math.Max(0, limit - 1) : null;
}

namespace QuavaRix.Desktop.Services;

/// <summary>
/// What the cloud holds for this shop: a number, not a list. Enough to ask "do you want to fetch it?" and nothing else.
/// </summary>
public sealed record RestoreOffer(string ShopName, long Rows, int Tables, DateTimeOffset? LastChangeAt, bool Resume = false);

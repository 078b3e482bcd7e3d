namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// Everything a till needs to find its shop's server and to identify itself.
/// </summary>
public sealed record TillLink(
    string Host,
    int Port,
    string Fingerprint,
    string Token,
    string CounterId,
    string Tag,
    string Name,
    string ShopName);

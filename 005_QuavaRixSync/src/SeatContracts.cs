using System.Security.Cryptography;
using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// Per-shop seat licensing data contracts. The licence's text form shows
/// only the customer id, shop name and product, so the token, licence key
/// and customer name never end up in diagnostics or logs.
/// </summary>
public sealed record SeatLicence(
    string Token, long CustomerId, string CustomerName, string LicenceKey,
    string ShopName, string Product, string ExpiresAt, string TokenExpiresAt,
    bool IsTrial, int? SeatLimit)
{
    /// <summary>
    /// Records generate ToString from every positional property, so this override is what keeps
    /// Token, LicenceKey and CustomerName out of the text form.
    /// </summary>
    public override string ToString() =>
        $"SeatLicence {{ CustomerId = {CustomerId}, ShopName = {ShopName}, Product = {Product} }}";
}

public sealed record SeatFacts(long Writer, long Branch, string BranchName,
    string InvoicePrefix, string DrawerName, bool Reused);

public sealed record SeatGrant(SeatLicence Licence, DeviceCredential Device,
    SeatFacts Seat, string AdminUsername, long PushLastSeq = 0);

public sealed record CloudSeatResult<T>(T? Value, ApiError? Error = null,
    SeatsFull? Full = null) where T : class
{
    /// <summary>
    /// Success rests only on Value being non-null; a result carrying neither Error nor Full still
    /// reads as not Ok.
    /// </summary>
    public bool Ok => Value is not null;
}

using System.Text;

namespace QuavaRix.Licensing;

/// <summary>
/// What a successful activation hands back. The token is a bearer secret,
/// so the printed form of the record never shows it.
/// </summary>
public sealed record ActivationGrant(
    string Token,
    long CustomerId,
    string? CustomerName,
    string? ShopName,
    string? Product,
    string? ExpiresAt,
    string? TokenExpiresAt,
    bool IsTrial,
    int? SeatLimit)
{
    /// <summary>
    /// Replaces the record's generated member printer, so ToString, logging and debugger views list
    /// every field except the token.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Token = <redacted>, CustomerId = ").Append(CustomerId)
            .Append(", CustomerName = ").Append(CustomerName)
            .Append(", ShopName = ").Append(ShopName)
            .Append(", Product = ").Append(Product)
            .Append(", ExpiresAt = ").Append(ExpiresAt)
            .Append(", TokenExpiresAt = ").Append(TokenExpiresAt)
            .Append(", IsTrial = ").Append(IsTrial)
            .Append(", SeatLimit = ").Append((object?)SeatLimit);
        // Returning true tells the generated ToString that members were written, so it adds the
        // closing space before the brace.
        return true;
    }
}

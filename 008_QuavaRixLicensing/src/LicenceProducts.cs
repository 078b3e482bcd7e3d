using System;
namespace QuavaRix.Licensing;

/// <summary>
/// Identifiers a firm's copies are minted under and told apart by.
/// </summary>
public static class LicenceProducts
{
    /// <summary>
    /// The day-to-day single-counter product — this app's own product.
    /// </summary>
    public const string SingleCounter = "agripos";

    /// <summary>
    /// The owner's cross-counter oversight product.
    /// </summary>
    public const string MultiCounter = "quavarix-multi";

    /// <summary>
    /// The other of the two products.
    /// </summary>
    public static string Other(string productSlug)
        => string.Equals(productSlug, MultiCounter, StringComparison.Ordinal)
            ? SingleCounter
            : MultiCounter;
}

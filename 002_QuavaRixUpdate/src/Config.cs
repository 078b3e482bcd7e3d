using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>
/// The update service configuration, written by the installing package.
/// </summary>
public sealed record UpdateServiceConfig
{
    /// <summary>The origin and path the signed manifest is read from.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>The product and organization whose releases this serves.</summary>
    [JsonPropertyName("product")]
    public required string Product { get; init; }

    /// <summary>
    /// Required like Product, so a config file without "organization" fails to deserialize rather
    /// than producing an empty value.
    /// </summary>
    [JsonPropertyName("organization")]
    public required string Organization { get; init; }

    /// <summary>
    /// The only optional field here. When it is null it is still written as "number": null, because
    /// the context never skips null values.
    /// </summary>
    [JsonPropertyName("number")]
    public string? Number { get; init; }

    /// <summary>The release channels this one accepts.</summary>
    [JsonPropertyName("channels")]
    public required string[] Channels { get; init; }
}

/// <summary>
/// What the package was installed for: a release channel and where it came
/// from.
/// </summary>
public sealed record InstalledRelease
{
    /// <summary>The manifest root key id this package was built with.</summary>
    [JsonPropertyName("root_key")]
    public required string RootKey { get; init; }

    /// <summary>The release channel this package follows.</summary>
    [JsonPropertyName("channel")]
    public required string Channel { get; init; }

    /// <summary>The origin and path the signed manifest is read from.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; init; }
}

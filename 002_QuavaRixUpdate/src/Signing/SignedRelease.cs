using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaRix.Update.Signing;

/// <summary>
/// The checksums/*.sha256.signed file shape: the release statement flattened next
/// to the key id and the signature. A file that does not parse here falls to "unsigned".
/// </summary>
public sealed record SignedRelease
{
    /// <summary>
    /// Defaults fill fields a file leaves out, so a file without "format" or "product" still reads
    /// as the current format and product and is judged on the rest.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; init; } = "quavarix-release/1";
    [JsonPropertyName("product")] public string Product { get; init; } = "quavarix";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("file")] public string FileName { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    /// <summary>
    /// Size and Sha256 are part of the signed statement, so changing either after signing makes the
    /// signature fail rather than the file merely mismatch.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("key_id")] public string KeyId { get; init; } = "";
    /// <summary>
    /// Held as Base64 text; the verifier decodes it and reports bad Base64 as an invalid signature,
    /// not as a parse failure.
    /// </summary>
    [JsonPropertyName("signature")] public string Signature { get; init; } = "";

    /// <summary>The statement the signature covers, re-built from the signed lines.</summary>
    [JsonIgnore]
    public ReleaseStatement Statement => new(Product, Version, FileName, Size, Sha256);

    /// <summary>A signed release over a statement with a detached signature.</summary>
    public static SignedRelease Create(ReleaseStatement statement, string keyId, byte[] signature) => new()
    {
        Product = statement.Product,
        Version = statement.Version,
        FileName = statement.FileName,
        Size = statement.Size,
        Sha256 = statement.Sha256,
        KeyId = keyId,
        Signature = Convert.ToBase64String(signature),
    };

    /// <summary>The file's JSON form.</summary>
    public string ToJson() =>
        JsonSerializer.Serialize(this, UpdateJson.Default.SignedRelease);

    /// <summary>A signed release parsed from JSON; <c>null</c> when it does not parse.</summary>
    public static SignedRelease? FromJson(string json)
    {
        // Only JsonException is caught; any other exception from deserializing still reaches the
        // caller.
        try
        {
            // Deserialize returns null for the JSON literal null, which callers then treat the
            // same as an unparseable file.
            return JsonSerializer.Deserialize(json, UpdateJson.Default.SignedRelease);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

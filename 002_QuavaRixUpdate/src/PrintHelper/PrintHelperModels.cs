using System.Text.Json.Serialization;

namespace QuavaRix.Update.PrintHelper;

// The print helper's request and answer shapes. Element order on every answer is declaration
// order, so reordering a property here changes the JSON the helper writes.

/// <summary>
/// A printer installed on this computer, as a browser lists it. Ordered: name, then whether it is
/// this till's default.
/// </summary>
public sealed record HelperPrinter(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("default")] bool IsDefault);

/// <summary>
/// Answer of <c>GET /v1/status</c>. Ordered: <c>product</c>, <c>protocol</c>, <c>version</c>, <c>paired</c>.
/// </summary>
public sealed record HelperStatusAnswer
{
    [JsonPropertyName("product")]
    public string Product { get; init; } = "QuavaRix print helper";

    /// <summary>The helper's protocol version.</summary>
    [JsonPropertyName("protocol")]
    public int Protocol { get; init; } = 1;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>True when the bearer token names a pairing still remembered for the asking origin.</summary>
    [JsonPropertyName("paired")]
    public bool Paired { get; init; }
}

/// <summary>
/// Body of <c>POST /v1/pair</c>: the code the operator read from the helper's own screen, and a
/// label for the paired browser.
/// </summary>
public sealed record PairRequest
{
    [JsonPropertyName("code")]
    public string? Code { get; init; }

    [JsonPropertyName("label")]
    public string? Label { get; init; }
}

/// <summary>
/// Answer of a successful pairing: the opaque token the browser presents from now on.
/// </summary>
public sealed record HelperPairAnswer
{
    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;
}

/// <summary>
/// Body of <c>POST /v1/print</c>: which installed printer, a label for its queue, and the
/// document's bytes base64-encoded because JSON has no byte-string type.
/// </summary>
public sealed record PrintRequest
{
    [JsonPropertyName("printer")]
    public string? Printer { get; init; }

    /// <summary>Shown in the queue and the spool only; bounded to a printable title.</summary>
    [JsonPropertyName("job")]
    public string? Job { get; init; }

    [JsonPropertyName("data")]
    public string? Data { get; init; }
}

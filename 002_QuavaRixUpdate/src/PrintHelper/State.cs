/*
 * Records for the print helper's persisted pairing state and for a pairing status view.
 * PrintHelperState lists paired browsers, each carrying a token_sha256 string. PairedBrowserInfo
 * repeats PairedBrowser without that field, so PrintHelperPairing can list pairings without it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuavaRix.Update.PrintHelper;

public sealed record PairedBrowser
{
    [JsonPropertyName("token_sha256")]
    public string TokenSha256 { get; init; } = "";

    [JsonPropertyName("origin")]
    public string Origin { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("paired_at")]
    public DateTimeOffset PairedAt { get; init; }

    [JsonPropertyName("last_used")]
    public DateTimeOffset LastUsed { get; init; }
}

public sealed record PrintHelperState
{
    [JsonPropertyName("paired")]
    public List<PairedBrowser> Paired { get; init; } = [];
}

public sealed record PrintHelperPairing
{
    /// <summary>
    /// Required members must be set in every object initializer, and System.Text.Json fails
    /// deserialization when any is missing.
    /// </summary>
    [JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }

    [JsonPropertyName("code")]
    public required string Code { get; init; }

    /// <summary>
    /// Required yet nullable, so a value must be given explicitly, but null is allowed.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public required DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("origins")]
    public IReadOnlyList<string> Origins { get; init; } = [];

    [JsonPropertyName("paired")]
    public IReadOnlyList<PairedBrowserInfo> Paired { get; init; } = [];
}

public sealed record PairedBrowserInfo
{
    [JsonPropertyName("origin")]
    public string Origin { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("paired_at")]
    public DateTimeOffset PairedAt { get; init; }

    [JsonPropertyName("last_used")]
    public DateTimeOffset LastUsed { get; init; }
}

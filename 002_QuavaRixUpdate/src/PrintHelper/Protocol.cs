/*
 * Defines the JSON answer shapes the print helper sends: a printer list, an ok acknowledgement,
 * and an error envelope wrapping a code and message. Properties absent from the JSON keep their
 * initializer defaults instead of becoming null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuavaRix.Update.PrintHelper;

public sealed record HelperPrintersAnswer
{
    [JsonPropertyName("printers")]
    public IReadOnlyList<HelperPrinter> Printers { get; init; } = [];
}

public sealed record HelperOkAnswer
{
    /// <summary>
    /// Defaults to true, so an object lacking an "ok" property still reads as success.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; } = true;
}

public sealed record HelperError
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";
}

public sealed record HelperErrorAnswer
{
    [JsonPropertyName("error")]
    public HelperError Error { get; init; } = new();
}

using System.Net;

namespace QuavaRix.Update.PrintHelper;

/// <summary>
/// One HTTP request as the helper works with it, without the .NET types. The Windows
/// host reads it from an <see cref="HttpListenerRequest"/>, the tests build it directly.
/// </summary>
/// <param name="Method">GET or POST.</param>
/// <param name="Target">The path and the query, for example <c>/print?token=x</c>.</param>
/// <param name="Headers">The request headers.</param>
/// <param name="Body">The body; empty for a request without one.</param>
public sealed record HelperRequest(
    string Method,
    string Target,
    IReadOnlyDictionary<string, string> Headers,
    byte[] Body)
{
    /// <summary>One header, or <c>null</c>.</summary>
    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
}

/// <summary>One HTTP answer as the helper builds it.</summary>
/// <param name="Status">The HTTP status code.</param>
/// <param name="Headers">Extra headers.</param>
/// <param name="Body">The payload; empty for an answer without one.</param>
public sealed record HelperResponse(int Status, IReadOnlyList<KeyValuePair<string, string>> Headers, byte[] Body);

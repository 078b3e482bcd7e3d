// Release server stand-in: answers the update agent's check, report and download calls from a folder of signed releases.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace QuavaRix.Stubs.Releases;

/// <summary>
/// A release server for runs and tests on this machine. A release is a signed statement
/// (<c>*.signed</c>, the JSON the agent verifies) beside the installer it names, with an optional
/// <c>&lt;installer&gt;.offer.json</c> (<c>channel</c>, <c>mandatory</c>, <c>notes</c>). A check is answered with
/// the newest release of the asked product and channel that is newer than the asked version, read from the
/// folder at the moment of the check; reports are appended to <c>reports.jsonl</c> in the folder; installers
/// are served with byte ranges. A check or report without the licence proof is refused, as the cloud does.
/// </summary>
public sealed class ReleaseServerStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Lock _gate = new();

    private ReleaseServerStandIn(WebApplication app, string folder)
    {
        _app = app;
        Folder = folder;
    }

    public string Folder { get; }

    public string BaseUrl { get; private set; } = "";

    /// <summary>The agent's "endpoint": check and report are under it.</summary>
    public string Endpoint => BaseUrl + "/api/v2/desktop/releases";

    public static async Task<ReleaseServerStandIn> StartAsync(string folder, int port = 0)
    {
        Directory.CreateDirectory(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}");
        var app = builder.Build();
        var server = new ReleaseServerStandIn(app, folder);
        app.MapPost("/{**path}", server.PostAsync);
        app.MapGet("/files/{name}", server.Download);
        await app.StartAsync();
        server.BaseUrl = app.Urls.First().TrimEnd('/');
        return server;
    }

    private async Task<IResult> PostAsync(HttpContext context, string path)
    {
        JsonObject body;
        try
        {
            body = (await JsonNode.ParseAsync(context.Request.Body)) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return Refuse(400, "bad_request", "The body is not JSON.");
        }
        if (string.IsNullOrEmpty(Text(body, "license_key")) || string.IsNullOrEmpty(Text(body, "install_id")))
            return Refuse(401, "unauthorized", "The licence proof is missing.");

        if (path.EndsWith("check", StringComparison.Ordinal)) return Check(body);
        if (path.EndsWith("report", StringComparison.Ordinal))
        {
            lock (_gate) File.AppendAllText(Path.Combine(Folder, "reports.jsonl"), body.ToJsonString() + "\n");
            Console.WriteLine($"report: {Text(body, "event")} {Text(body, "version")}: {Text(body, "message")}");
            return Results.Json(new JsonObject { ["ok"] = true });
        }
        return Refuse(404, "not_found", "No such call.");
    }

    private IResult Check(JsonObject request)
    {
        var product = Text(request, "product") ?? "quavarix";
        var channel = Text(request, "channel") ?? "stable";
        var installed = Text(request, "version") ?? "0.0.0";
        JsonObject? best = null;
        Version? bestVersion = null;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.signed"))
        {
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject signed || Text(signed, "product") != product) continue;
            if (!Version.TryParse(Text(signed, "version"), out var version) || !Version.TryParse(installed, out var have) || version <= have) continue;
            var offer = Offer(Text(signed, "file") ?? "");
            var offered = Text(offer, "channel") ?? "stable";
            // A pilot PC takes stable releases too; a stable PC only stable ones.
            if (offered != channel && offered != "stable") continue;
            if (bestVersion is not null && version <= bestVersion) continue;
            bestVersion = version;
            best = new JsonObject
            {
                ["release_id"] = Path.GetFileNameWithoutExtension(file),
                ["version"] = Text(signed, "version"),
                ["signed"] = signed,
                ["mandatory"] = offer["mandatory"]?.GetValue<bool>() ?? false,
                ["notes"] = Text(offer, "notes") ?? "",
                ["channel"] = offered,
                ["download_url"] = BaseUrl + "/files/" + Uri.EscapeDataString(Text(signed, "file") ?? ""),
            };
        }
        Console.WriteLine($"check: {product} {installed} on {channel}: {(best is null ? "nothing newer" : "offering " + Text(best, "version"))}");
        return Results.Json(new JsonObject { ["update"] = best, ["next_check_seconds"] = 3600 });
    }

    private IResult Download(string name)
    {
        var file = Path.Combine(Folder, Path.GetFileName(name));
        return File.Exists(file) && !file.EndsWith(".signed", StringComparison.Ordinal)
            ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
            : Refuse(404, "not_found", "No such file.");
    }

    private JsonObject Offer(string installer)
    {
        var file = Path.Combine(Folder, installer + ".offer.json");
        return File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject offer ? offer : [];
    }

    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static IResult Refuse(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    /// <summary>Until Ctrl+C or the process is told to end.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

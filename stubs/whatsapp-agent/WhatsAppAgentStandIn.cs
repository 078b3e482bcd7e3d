// WhatsApp agent stand-in: the loopback HTTP calls of WhatsAppAgentClient (status, send, events), on a phone that is linked.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace QuavaRix.Stubs.WhatsApp;

/// <summary>
/// Answers on 127.0.0.1 with the token it was started with, like the agent. Its phone is linked from the
/// start. A message is checked as the agent checks it (a number of 10 to 15 digits, an existing file in the
/// outgoing folder, something to send), written to <c>sent.jsonl</c> in the state folder instead of going to
/// WhatsApp, and its delivery receipt comes back as an event.
/// </summary>
public sealed class WhatsAppAgentStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Lock _gate = new();
    private readonly List<JsonObject> _events = [];
    private readonly string _token;
    private readonly string _outgoing;
    private long _seq;
    private long _sent;

    private WhatsAppAgentStandIn(WebApplication app, string token, string outgoing, string state, string me)
    {
        _app = app;
        _token = token;
        _outgoing = outgoing;
        Me = me;
        SentFile = Path.Combine(state, "sent.jsonl");
    }

    public string BaseUrl { get; private set; } = "";

    /// <summary>The linked phone's number.</summary>
    public string Me { get; }

    /// <summary>Where the messages that were "sent" are written, one JSON line each.</summary>
    public string SentFile { get; }

    public static async Task<WhatsAppAgentStandIn> StartAsync(int port, string token, string outgoing, string state, string me)
    {
        Directory.CreateDirectory(state);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}");
        var app = builder.Build();
        var agent = new WhatsAppAgentStandIn(app, token, outgoing, state, me);
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + agent._token)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(Error("unauthorized", "Wrong or missing token."));
                return;
            }
            await next(context);
        });
        app.MapGet("/status", agent.Status);
        app.MapPost("/send", agent.SendAsync);
        app.MapGet("/events", agent.Events);
        await app.StartAsync();
        agent.BaseUrl = app.Urls.First().TrimEnd('/');
        return agent;
    }

    private IResult Status() => Results.Json(new JsonObject
    {
        ["status"] = "open",
        ["linked"] = true,
        ["me"] = Me,
        ["name"] = "Stand-in phone",
    });

    private async Task<IResult> SendAsync(HttpRequest request)
    {
        JsonObject message;
        try { message = (await JsonNode.ParseAsync(request.Body)) as JsonObject ?? []; }
        catch (JsonException) { return Results.Json(Error("bad_request", "The body is not JSON."), statusCode: 400); }

        var to = Text(message, "to") ?? "";
        if (to.Length is < 10 or > 15 || !to.All(char.IsAsciiDigit))
            return Results.Json(Error("bad_number", $"\"{to}\" is not a phone number."), statusCode: 400);
        var file = Text(message, "file");
        if (file is not null && !File.Exists(Path.Combine(_outgoing, Path.GetFileName(file))))
            return Results.Json(Error("no_file", $"{file} is not in the outgoing folder."), statusCode: 400);
        if (file is null && string.IsNullOrWhiteSpace(Text(message, "text")))
            return Results.Json(Error("empty", "There is nothing to send."), statusCode: 400);

        lock (_gate)
        {
            var id = "STANDIN" + (++_sent).ToString("D6", CultureInfo.InvariantCulture);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            message["id"] = id;
            message["at"] = now;
            File.AppendAllText(SentFile, message.ToJsonString() + "\n");
            // What the phone reports next: the message reached the customer's phone.
            _events.Add(new JsonObject { ["seq"] = ++_seq, ["at"] = now, ["type"] = "receipt", ["id"] = id, ["status"] = "delivered" });
            return Results.Json(new JsonObject { ["id"] = id, ["to"] = to });
        }
    }

    private IResult Events(long after)
    {
        lock (_gate)
        {
            var events = new JsonArray(_events.Where(e => e["seq"]!.GetValue<long>() > after).Select(e => (JsonNode)e.DeepClone()).ToArray());
            return Results.Json(new JsonObject { ["events"] = events, ["last"] = _seq });
        }
    }

    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonObject Error(string code, string message) => new() { ["error"] = code, ["message"] = message };

    /// <summary>Until Ctrl+C or the process is told to end.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

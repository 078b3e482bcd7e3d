/*
 * Pairs a browser-like HTTP client with the update agent's local print helper and prints through
 * it. The agent starts with an empty key set, and a Counter printer folder with a default marker
 * file is made under its update root. Call sends each request to the helper's loopback port with
 * an Origin header, an optional bearer token and an optional JSON body, and returns the status
 * with the parsed body. The flow runs status, pairing code over the pipe, pair, list printers,
 * print, then a request from a foreign origin.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;

namespace QuavaRix.Tests.Update;

public sealed class PrintHelperTests
{
    [Fact]
    public async Task A_browser_pairs_with_the_code_the_pipe_shows_and_prints()
    {
        await using var agent = await RunningAgent.StartAsync(new ReleaseKeys([]));
        var printer = Directory.CreateDirectory(Path.Combine(agent.Paths.Root, "printers", "Counter")).FullName;
        // The empty default file is what makes Counter report default true below.
        File.WriteAllText(Path.Combine(printer, "default"), "");
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{agent.PrintHelperPort}") };

        async Task<(HttpStatusCode Status, JsonNode? Body)> Call(HttpMethod method, string path, string origin = "https://pos-cloud.example",
            string? token = null, string? json = null)
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Add("Origin", origin);
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request);
            return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync()));
        }

        var status = await Call(HttpMethod.Get, "/v1/status");
        Assert.Equal((HttpStatusCode.OK, false), (status.Status, status.Body!["paired"]!.GetValue<bool>()));

        var code = (await agent.AskAsync(new PipeRequest { Op = "print-helper-code" }))!.PrintHelper!.Code;
        // The code the pipe hands out is exchanged for a bearer token used by every later call.
        var paired = await Call(HttpMethod.Post, "/v1/pair", json: $$"""{"code":"{{code}}","label":"Till browser"}""");
        var token = paired.Body!["token"]!.GetValue<string>();

        var printers = await Call(HttpMethod.Get, "/v1/printers", token: token);
        Assert.Equal("""[{"name":"Counter","default":true}]""", printers.Body!["printers"]!.ToJsonString());

        var printed = await Call(HttpMethod.Post, "/v1/print", token: token,
            json: $$"""{"printer":"Counter","job":"Bill 12","data":"{{Convert.ToBase64String("RECEIPT"u8)}}"}""");
        Assert.Equal(HttpStatusCode.OK, printed.Status);
        // The base64 data is decoded and written as the only .prn file in the printer's folder.
        Assert.Equal("RECEIPT", File.ReadAllText(Directory.GetFiles(printer, "*.prn").Single()));

        var foreign = await Call(HttpMethod.Get, "/v1/status", origin: "https://shop.example");
        // A different origin is refused with 403 and origin.refused, before any token is needed.
        Assert.Equal((HttpStatusCode.Forbidden, "origin.refused"), (foreign.Status, foreign.Body!["error"]!["code"]!.GetValue<string>()));
    }
}

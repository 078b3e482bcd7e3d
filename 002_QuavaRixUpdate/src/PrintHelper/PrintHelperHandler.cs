using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace QuavaRix.Update.PrintHelper;

// The print helper's behaviour.
//
// The channel to it is plain HTTP on 127.0.0.1. Three independent gates, all inside the helper,
// all checked before a single printer is touched:
//
//   * the Host header must be the helper's own loopback name and port, so DNS rebinding against
//     127.0.0.1 is refused;
//   * the Origin header must be a site the operator has allowed, and a request that cannot name
//     its origin is refused;
//   * every operation after pairing must carry that browser's token, which it gets only by typing
//     the pairing code shown on this PC.
//
// Requests and print jobs are limited per minute by the options; pairings to ten a minute, and
// notes about refused requests to twenty a minute.

/// <summary>
/// The helper's routes and rules, free of HTTP framing: the channel feeds it <see cref="HelperRequest"/>s and
/// writes what it returns, and one instance serves until the listener stops.
/// </summary>
public sealed class PrintHelperHandler
{
    private readonly PrintHelperOptions _options;
    private readonly PairingBook _pairingBook;
    private readonly IHelperPrinters _printers;
    private readonly IUpdateLog _log;
    private readonly string _version;
    private readonly MinuteLimiter _requests;
    private readonly MinuteLimiter _prints;
    private readonly MinuteLimiter _pairs;
    private readonly MinuteLimiter _logs;

    public PrintHelperHandler(
        PrintHelperOptions options,
        PairingBook pairing,
        IHelperPrinters printers,
        IUpdateClock clock,
        IUpdateLog log,
        string version)
    {
        _options = options;
        _pairingBook = pairing;
        _printers = printers;
        _log = log;
        _version = version;
        // Requests and print jobs share the options' limits; every limiter window is taken from
        // the clock passed in here, so tests can drive the minute.
        _requests = new MinuteLimiter(_options.RequestsPerMinute, clock);
        _prints = new MinuteLimiter(_options.PrintsPerMinute, clock);
        // Pairing tries get their own fixed budget of ten a minute. That caps code guessing
        // whatever the general request limit is set to.
        _pairs = new MinuteLimiter(10, clock);
        _logs = new MinuteLimiter(20, clock);

        // Copied once from the options; later changes to the property take effect on the next
        // request, and the options' port is not read again.
        Port = _options.Port;
    }

    /// <summary>The port the helper answers on. It is read for every request, not captured, so it may be
    /// changed while the helper is serving.</summary>
    public int Port { get; set; }

    /// <summary>Answers one request. Never throws for anything a browser can send: a malformed body is a 400, not
    /// a crash, because one bad page must not take the shop's printing down.</summary>
    public HelperResponse Handle(HelperRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Host only; an origin check exists to refuse other sites, and the host gate covers the machine.
        if (!IsOwnHost(request.Header("host")))
        {
            Note($"Refused a print helper request for host \"{Clip(request.Header("host"))}\" (not this PC's helper).");
            return Error(HttpStatusCode.MisdirectedRequest, "host.refused", "This is the QuavaRix print helper on 127.0.0.1 only.", origin: null);
        }

        // Holds for the GET that answers /v1/status as well: the status route is not exempt from binding.
        var origin = PrintHelperOptions.NormaliseOrigin(request.Header("origin"));
        // A missing or unparseable Origin normalises to null and is refused. The allowed list is
        // matched exactly, case included, so the options must hold origins in normalised form.
        if (origin is null || !_options.Origins.Contains(origin, StringComparer.Ordinal))
        {
            Note($"Refused a print helper request from origin \"{Clip(request.Header("origin"))}\".");
            // No origin is echoed on this refusal, so the browser cannot read the answer from a
            // site that is not allowed.
            return Error(HttpStatusCode.Forbidden, "origin.refused", "This site may not use the QuavaRix print helper.", origin: null);
        }

        // The general budget is spent only after both gates pass, so refused foreign traffic
        // cannot use up the allowance of allowed pages.
        if (!_requests.TryTake())
        {
            return Error(HttpStatusCode.TooManyRequests, "rate.limited", "Too many requests to the print helper; try again in a minute.", origin);
        }

        var path = Path(request.Target);

        // A preflight carries no body or token and must succeed before the browser sends the real
        // request; it still costs one request from the budget.
        if (request.Method == "OPTIONS")
        {
            return Preflight(request, origin);
        }

        // Only JsonException is caught. Bodies are only deserialised in pairing and printing, and
        // any other failure there is theirs to handle.
        try
        {
            return request.Method switch
            {
                "GET" when path == "/v1/status" => Json(
                    HttpStatusCode.OK,
                    new HelperStatusAnswer { Version = _version, Paired = _pairingBook.IsPaired(Token(request), origin) },
                    PrintHelperJson.Default.HelperStatusAnswer,
                    origin),

                "POST" when path == "/v1/pair" => Pair(request, origin),
                "DELETE" when path == "/v1/pair" => Unpair(request, origin),
                "GET" when path == "/v1/printers" => Printers(request, origin),
                "POST" when path == "/v1/print" => Print(request, origin),

                _ => Error(HttpStatusCode.NotFound, "not_found", "The print helper does not do that.", origin),
            };
        }
        catch (JsonException)
        {
            return Error(HttpStatusCode.BadRequest, "request.invalid", "The request is not valid JSON.", origin);
        }
    }

    /// <summary>
    /// Answers a browser's preflight from its own origin. The helper's declared methods and headers
    /// are its whole router — never a wildcard — and the private-network answer is made only when the
    /// browser asks for it.
    /// </summary>
    private HelperResponse Preflight(HelperRequest request, string origin)
    {
        var headers = Cors(origin);
        headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Methods", "GET, POST, DELETE"));
        headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "Authorization, Content-Type"));
        headers.Add(new KeyValuePair<string, string>("Access-Control-Max-Age", "600"));

        // Either request header is enough, and both allow headers are sent together, so a browser
        // using either name gets its answer.
        if (request.Header("access-control-request-private-network") is not null
            || request.Header("access-control-request-local-network") is not null)
        {
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Private-Network", "true"));
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Local-Network", "true"));
        }

        return new HelperResponse(StatusCodes.NoContent, headers, []);
    }

    private HelperResponse Pair(HelperRequest request, string origin)
    {
        if (!IsJson(request))
        {
            return Error(HttpStatusCode.UnsupportedMediaType, "request.not_json", "Send the pairing code as JSON.", origin);
        }

        // The try is taken after the content-type check but before the code is read. A wrong code
        // still spends it, and a wrong media type does not.
        if (!_pairs.TryTake())
        {
            return Error(HttpStatusCode.TooManyRequests, "rate.limited", "Too many pairing tries; wait a minute.", origin);
        }

        // A JSON "null" body becomes an empty request. Its null code is left for the pairing book
        // to refuse.
        var body = JsonSerializer.Deserialize(request.Body, PrintHelperJson.Default.PairRequest) ?? new PairRequest();

        var token = _pairingBook.Pair(body.Code, origin, body.Label, out var failure);
        if (token is null)
        {
            _log.Info($"A print helper pairing from {origin} was refused ({failure}).");

            // Only the no-code case gets its own advice; every other refusal shares one message.
            // The pairing book's failure code is passed to the browser as it is.
            return failure switch
            {
                "pair.no_code" => Error(
                    HttpStatusCode.Forbidden,
                    failure,
                    "No pairing code is showing on this PC. Open \"Pair a browser for printing\" on the PC and type the code it shows.",
                    origin),

                _ => Error(HttpStatusCode.Forbidden, failure, "That code is not the one showing on this PC.", origin),
            };
        }

        _log.Info($"A browser was paired with the print helper from {origin}.");

        return Json(HttpStatusCode.OK, new HelperPairAnswer { Token = token }, PrintHelperJson.Default.HelperPairAnswer, origin);
    }

    private HelperResponse Unpair(HelperRequest request, string origin)
    {
        return _pairingBook.Forget(Token(request), origin)
            ? Json(HttpStatusCode.OK, new HelperOkAnswer(), PrintHelperJson.Default.HelperOkAnswer, origin)
            : NotPaired(origin);
    }

    private HelperResponse Printers(HelperRequest request, string origin)
    {
        if (!_pairingBook.IsPaired(Token(request), origin))
        {
            return NotPaired(origin);
        }

        return Json(
            HttpStatusCode.OK,
            new HelperPrintersAnswer { Printers = _printers.List() },
            PrintHelperJson.Default.HelperPrintersAnswer,
            origin);
    }

    private HelperResponse Print(HelperRequest request, string origin)
    {
        // Pairing is checked before the content type and the print budget, so an unpaired page
        // cannot use up the print allowance.
        if (!_pairingBook.IsPaired(Token(request), origin))
        {
            return NotPaired(origin);
        }

        if (!IsJson(request))
        {
            return Error(HttpStatusCode.UnsupportedMediaType, "request.not_json", "Send the print job as JSON.", origin);
        }

        // A job that later fails to decode, names no installed printer or fails to send has
        // already used its place in the minute.
        if (!_prints.TryTake())
        {
            return Error(HttpStatusCode.TooManyRequests, "rate.limited", "Too many print jobs in a minute; try again shortly.", origin);
        }

        var job = JsonSerializer.Deserialize(request.Body, PrintHelperJson.Default.PrintRequest) ?? new PrintRequest();

        var bytes = Decode(job.Data);
        if (bytes is null)
        {
            return Error(
                HttpStatusCode.RequestEntityTooLarge,
                "print.data_invalid",
                $"The print job must be base64 bytes of at most {_options.MaxPrintBytes / 1024} KB.",
                origin);
        }

        // The printer list is read again for every job and matched exactly, case included. Only a
        // name the system lists now reaches Send.
        var printer = _printers.List().FirstOrDefault(p => string.Equals(p.Name, job.Printer, StringComparison.Ordinal));
        if (printer is null)
        {
            return Error(
                HttpStatusCode.NotFound,
                "print.no_printer",
                "That printer is not installed on this PC. Choose it again in the print settings.",
                origin);
        }

        try
        {
            _printers.Send(printer.Name, JobName(job.Job), bytes);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _log.Info($"A print helper job for \"{printer.Name}\" failed: {exception.Message}");

            return Error(HttpStatusCode.BadGateway, "print.failed", exception.Message, origin);
        }

        return Json(HttpStatusCode.OK, new HelperOkAnswer(), PrintHelperJson.Default.HelperOkAnswer, origin);
    }

    /// <summary>
    /// Decodes the base64 text into bytes, refusing anything that is not base64 or is larger than
    /// the helper is prepared to print. The text form of a limit is bounded first, so a huge string
    /// cannot ask for a huge buffer.
    /// </summary>
    private byte[]? Decode(string? data)
    {
        // Base64 text for n bytes is 4·ceil(n/3) characters. With a 1,024-byte limit, 1,027/3 =
        // 342 groups, so 1,368 characters is the longest allowed.
        if (string.IsNullOrEmpty(data) || data.Length > ((_options.MaxPrintBytes + 2) / 3) * 4)
        {
            return null;
        }

        // Three bytes per four characters, plus slack: 1,368 characters give a 1,029-byte buffer.
        // Padding makes the bytes written fewer, never more.
        var buffer = new byte[(data.Length * 3 / 4) + 3];

        // Zero bytes written is refused as well as oversize, so an all-padding string is not sent
        // as an empty job.
        return Convert.TryFromBase64String(data, buffer, out var written) && written > 0 && written <= _options.MaxPrintBytes
            ? buffer[..written]
            : null;
    }

    /// <summary>
    /// Turns the browser's job label into a printable document name: only letters, digits and a few
    /// punctuation marks, at most 60 characters, and a generic one when nothing usable is left. This
    /// keeps a stray quote out of the spool name and the queue screen.
    /// </summary>
    internal static string JobName(string? job)
    {
        // The 60-character cut is taken after filtering, and Trim runs last, so the cleaned title
        // can end up shorter than 60.
        var clean = new string((job ?? string.Empty)
            .Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '/' or '#')
            .Take(60)
            .ToArray()).Trim();

        return clean.Length > 0 ? "QuavaRix web " + clean : "QuavaRix web";
    }

    /// <summary>
    /// Gate zero: the request must address this helper by name. A browser reaches
    /// <c>127.0.0.1:&lt;port&gt;</c> or <c>localhost:&lt;port&gt;</c>; a rebinding attack reaches the
    /// helper with its own hostname, which is refused before the origin or the token is considered.
    /// </summary>
    private bool IsOwnHost(string? host)
    {
        if (host is null)
        {
            return false;
        }

        var port = Port.ToString(CultureInfo.InvariantCulture);

        // Only these two exact spellings pass. A Host without a port, "[::1]" or a trailing dot is
        // refused even though it reaches the same socket.
        return string.Equals(host, "127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "localhost:" + port, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsJson(HelperRequest request)
    {
        var contentType = request.Header("content-type");

        // Some stacks attach a parameter; anything that is not JSON is refused either way.
        return contentType is not null
            && contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Token(HelperRequest request)
    {
        var header = request.Header("authorization");

        // The scheme must be exactly "Bearer " with that case; any other form is treated as no
        // token at all.
        return header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..].Trim()
            : null;
    }

    /// <summary>The request target without its query string — the helper has no routes with one.</summary>
    private static string Path(string target)
    {
        var cut = target.IndexOf('?', StringComparison.Ordinal);

        return cut >= 0 ? target[..cut] : target;
    }

    private HelperResponse NotPaired(string origin)
    {
        return Error(HttpStatusCode.Unauthorized, "pair.required", "This browser is not paired with the print helper on this PC. Pair it in the print settings.", origin);
    }

    /// <summary>The headers every answer that knows its origin carries; a wildcard origin is never sent.</summary>
    private static List<KeyValuePair<string, string>> Cors(string? origin)
    {
        var headers = new List<KeyValuePair<string, string>>
        {
            new("Cache-Control", "no-store"),
            new("X-Content-Type-Options", "nosniff"),
        };

        // Only the host and origin refusals pass null. They carry no Allow-Origin header, so a
        // foreign page cannot read why it was turned away.
        if (origin is not null)
        {
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", origin));
            // Vary tells caches that the answer differs by origin, even though Cache-Control
            // already forbids storing it.
            headers.Add(new KeyValuePair<string, string>("Vary", "Origin"));
        }

        return headers;
    }

    private static HelperResponse Json<T>(HttpStatusCode status, T body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, string? origin)
    {
        var headers = Cors(origin);
        headers.Add(new KeyValuePair<string, string>("Content-Type", "application/json; charset=utf-8"));

        return new HelperResponse((int)status, headers, JsonSerializer.SerializeToUtf8Bytes(body, type));
    }

    private static HelperResponse Error(HttpStatusCode status, string code, string message, string? origin)
    {
        return Json(
            status,
            new HelperErrorAnswer { Error = new HelperError { Code = code, Message = message } },
            PrintHelperJson.Default.HelperErrorAnswer,
            origin);
    }

    /// <summary>Writes a note about a refused request, rationed so a hostile page cannot flood the log.</summary>
    private void Note(string message)
    {
        if (_logs.TryTake())
        {
            _log.Info(message);
        }
    }

    /// <summary>The request-controlled value as logged: control characters stripped and bounded, so a header
    /// cannot forge a second log line.</summary>
    private static string Clip(string? text)
    {
        // Control characters are removed before the 100-character cut, so the limit counts only
        // the characters that are kept.
        return text is null ? "(none)" : new string(text.Where(c => !char.IsControl(c)).Take(100).ToArray());
    }

    private static class StatusCodes
    {
        public const int NoContent = 204;
    }

    /// <summary>Test seam: the answer's second half, by itself.</summary>
    internal static string BodyText(HelperResponse response) => Encoding.UTF8.GetString(response.Body);
}

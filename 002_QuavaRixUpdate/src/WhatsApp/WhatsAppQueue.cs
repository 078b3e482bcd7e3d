using System.Text.Json;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// The queue a shopkeeper edits, and the worker sends from. Every change is one
/// call to <see cref="Change{T}"/>: it loads the file, hands it to the change, writes it
/// back beside itself, and returns whatever the change answered. One gate around each
/// read-modify-write keeps a second click from being lost.
///
/// The object handed in is never mutated — a change returns the file it wants saved — so a
/// caller never observes a half-made edit through a field it kept a reference to.
/// </summary>
public sealed class WhatsAppQueue
{
    /// <summary>
    /// 716800 bytes is 700 KiB; Accept refuses a decoded attachment above this as too large.
    /// </summary>
    public const int MaxAttachmentBytes = 716800;

    /// <summary>
    /// Finished rows stay this long after DoneAt so the status line and Cancel can still see them;
    /// waiting rows are never dropped.
    /// </summary>
    private static readonly TimeSpan KeepFinished = TimeSpan.FromDays(7);
    private const int KeepResults = 5000;

    private WhatsAppPaths _paths;
    private readonly object _gate = new();
    private WhatsAppQueueFile? _file;

    public WhatsAppQueue(WhatsAppPaths paths) => _paths = paths;

    /// <summary>
    /// The queue file lives in the private folder; Save writes through "queue.json.tmp" beside it.
    /// </summary>
    public string File => Path.Combine(_paths.Private, "queue.json");

    /// <summary>The file around a change of it, serialized against every other change.</summary>
    public T Change<T>(Func<WhatsAppQueueFile, (WhatsAppQueueFile File, T Value)> change)
    {
        // The whole read-modify-write runs under one gate, so two changes from two clicks never
        // both start from the same file.
        lock (_gate)
        {
            var (next, value) = change(Load());
            Save(next);
            return value;
        }
    }

    /// <summary>The file right now.</summary>
    public WhatsAppQueueFile Snapshot()
    {
        // Load returns the cached file once read, so a snapshot costs no disk read after the
        // first.
        lock (_gate) return Load();
    }

    /// <summary>
    /// Queue one message and, for an image or a PDF bill, its file. The request carries the
    /// bytes, which are written into <c>outgoing\</c>. Returns the reason it was refused, else null.
    /// </summary>
    public string? Accept(WhatsAppHandOver message, DateTimeOffset now)
    {
        // The id becomes part of a file name in outgoing, so only ASCII letters, digits and '-'
        // are let through, up to 64 characters.
        if (string.IsNullOrWhiteSpace(message.Id) || message.Id.Length > 64 ||
            !message.Id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return "bad id";
        // Digits only, 10 to 15 of them, with no '+' or spaces.
        if (message.To.Length is < 10 or > 15 || !message.To.All(char.IsAsciiDigit))
            return "bad number";

        byte[]? bytes = null;
        if (message.Kind is "image" or "pdf")
        {
            try { bytes = Convert.FromBase64String(message.Attachment ?? string.Empty); }
            catch (FormatException) { return "bad attachment"; }
            // An empty decode is refused too, under the same reason as an oversized one.
            if (bytes.Length > MaxAttachmentBytes || bytes.Length == 0) return "attachment too large";
        }
        else if (string.IsNullOrWhiteSpace(message.Text))
        {
            return "nothing to send";
        }

        return Change(@file =>
        {
            // A repeated id is answered as accepted but adds nothing, so a retried hand-over never
            // queues a second send.
            if (@file.Items.Any(i => i.Id == message.Id)) return (@file, null); // sending the same thing twice is not a second send

            string? fileName = null;
            if (bytes is not null)
            {
                Directory.CreateDirectory(_paths.Outgoing);
                // The stored file is named by the id, not by the caller's name, so two bills
                // called "Bill.pdf" never overwrite each other.
                fileName = message.Id + (message.Kind == "image" ? ".png" : ".pdf");
                System.IO.File.WriteAllBytes(Path.Combine(_paths.Outgoing, fileName), bytes);
            }

            var item = new WhatsAppQueueItem
            {
                Id = message.Id, To = message.To,
                Text = message.Text is { Length: > 4000 } text ? text[..4000] : message.Text,
                Kind = bytes is null ? "text" : message.Kind!,
                File = fileName, FileName = SafeName(message.FileName, message.Kind!),
                NextAt = now, QueuedAt = now,
            };
            return (@file with { Items = [.. @file.Items, item] }, (string?)null);
        });
    }

    /// <summary>True when the row was still waiting; false when it was already sending or done.</summary>
    public bool Cancel(string id, DateTimeOffset now) =>
        Change(@file =>
        {
            // Only a waiting row can be cancelled; a row the sender already finished is left as it
            // is.
            var waiting = @file.Items.FirstOrDefault(i => i.Id == id && i.State == "waiting");
            if (waiting is null) return (@file, false);
            return (Finish(@file, waiting with { State = "cancelled", Detail = "Cancelled" }, now), true);
        });

    /// <summary>Everything after <paramref name="after"/>, and the number to cursor from next time.</summary>
    public (IReadOnlyList<WhatsAppResult> Results, long Last) Results(long after)
    {
        var file = Snapshot();
        // At most 200 results per call; a full page answers the Seq of its last row, so a caller
        // paging with it picks up the rest next time.
        var fresh = file.Results.Where(r => r.Seq > after).Take(200).ToList();
        return (fresh, fresh.Count == 200 ? fresh[^1].Seq : file.LastSeq);
    }

    /// <doc>Finish a row: log the terminal state, forget the file, forget what is done.</doc>
    internal WhatsAppQueueFile Finish(WhatsAppQueueFile file, WhatsAppQueueItem item, DateTimeOffset now)
    {
        // A row that is still waiting gets no DoneAt and keeps its file, so a retry can still send
        // it.
        if (item.State != "waiting")
        {
            item = item with { DoneAt = now };
            if (item.File is { } name) TryDelete(Path.Combine(_paths.Outgoing, name));
        }

        // Rows without a DoneAt are kept, as are waiting rows and rows finished under seven days
        // ago; older ones are dropped here.
        var items = file.Items.Select(i => i.Id == item.Id ? item : i)
            .Where(i => i.State == "waiting" || i.DoneAt is not { } done || now - done < KeepFinished).ToList();
        return AddResult(file with { Items = items }, new() { Kind = "state", Id = item.Id, State = item.State, Detail = item.Detail, WaId = item.WaId, Tries = item.Tries, At = now });
    }

    /// <summary>Append a result, numbering it, and keep the log to the last <see cref="KeepResults"/>.</summary>
    internal static WhatsAppQueueFile AddResult(WhatsAppQueueFile file, WhatsAppResult result)
    {
        // Seq keeps rising even as old results are trimmed, so a cursor from Results stays valid
        // after trimming.
        var seq = file.LastSeq + 1;
        var results = file.Results.Append(result with { Seq = seq }).ToList();
        // With 5001 results, the oldest one is skipped, leaving 5000.
        if (results.Count > KeepResults) results = results.Skip(results.Count - KeepResults).ToList();
        return file with { Results = results, LastSeq = seq };
    }

    private WhatsAppQueueFile Load()
    {
        if (_file is not null) return _file;
        try
        {
            _file = File is { } path && System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize(System.IO.File.ReadAllText(path), UpdateJson.Default.WhatsAppQueueFile) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException)
        {
            // A file that does not parse is replaced by an empty queue, and the next Save writes that over
            // it.
            _file = new(); // a queue that will not read is one queue, not a crashed app
        }
        return _file;
    }

    private void Save(WhatsAppQueueFile file)
    {
        _file = file;
        Directory.CreateDirectory(_paths.Private);
        // Through a temporary file, beside it: a crash while writing then loses a change, never the queue.
        var tmp = File + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(file, UpdateJson.Default.WhatsAppQueueFile));
        // Replacing by move means a reader sees the old whole file or the new whole file, never a
        // partial one.
        System.IO.File.Move(tmp, File, overwrite: true);
    }

    /// <doc>A name the customer will recognise, with no path bits in it.</doc>
    private static string SafeName(string? name, string kind)
    {
        var ext = kind == "image" ? ".png" : ".pdf";
        // Path separators and other symbols are dropped, so the name cannot point outside a
        // folder; letters from any script are kept.
        var safe = new string((name ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_').ToArray()).Trim();
        // A name with nothing left after filtering becomes "Bill.png" or "Bill.pdf".
        if (safe.Length == 0) safe = "Bill" + ext;
        return safe.Length > 80 ? safe[..80] : safe;
    }

    private static void TryDelete(string file)
    {
        try { System.IO.File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

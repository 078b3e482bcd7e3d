using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// One thing this PC still owes — a cheque that did not go through to the Cheque Register, or a
/// payment date a bill asked for that has not been written into the books the branch keeps.
/// Until then the bill stays unpaid on the khata.
/// </summary>
/// <remarks>
/// <para>
/// It carries the request the first save made, so it can be tried again, and it is kept on this
/// PC so it survives an exit. Taking it off the list is always the cashier's call.
/// </para>
/// <para>
/// Failures are kept on purpose too: a kept line that says why tells the cashier whom to ring,
/// and a dropped one tells them nothing at all.
/// </para>
/// </remarks>
public sealed record PosFollowUp
{
    /// <summary>A cheque the drawer could not put in the Cheque Register.</summary>
    public const string ChequeKind = "cheque";

    /// <summary>A payment date a bill asked for that did not reach the books.</summary>
    public const string PromiseKind = "promise";

    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Invoice { get; init; }
    public required string PartyName { get; init; }
    public required decimal Amount { get; init; }
    public required DateTime CreatedAt { get; init; }

    /// <summary>The cheque, when <see cref="Kind"/> is <see cref="ChequeKind"/>.</summary>
    public ChequeToFile? Cheque { get; init; }

    /// <summary>The promise, when <see cref="Kind"/> is <see cref="PromiseKind"/>.</summary>
    public PromiseRequest? Promise { get; init; }

    /// <summary>Why this is sitting here, in the cashier's words.</summary>
    public string? Problem { get; init; }

    /// <summary>
    /// Derived display values are left out of the file; only the stored fields are written and read
    /// back.
    /// </summary>
    [JsonIgnore]
    public bool IsCheque => Kind == ChequeKind;

    /// <summary>The lead on the row — the cheque or the clock a cashier takes in at a glance.</summary>
    [JsonIgnore]
    public string Icon => IsCheque ? "scroll-text" : "calendar-clock";

    [JsonIgnore]
    public string Title => IsCheque
        ? $"Cheque {Cheque?.ChequeNumber} · {Fmt.Money(Amount)}"
        : $"Payment date {Fmt.Date(Promise?.DueDate ?? default)} · {Fmt.Money(Amount)}";

    /// <summary>Who it belongs to and which bill it came from.</summary>
    [JsonIgnore]
    public string Detail => IsCheque
        ? $"{PartyName} · {Cheque?.BankName} · dated {Fmt.Date(Cheque?.ChequeDate ?? default)} · invoice {Invoice}"
        : $"{PartyName} · invoice {Invoice}";
}

/// <summary>
/// The till's queue of things that still need writing, kept as one small file beside the till's
/// other local records.
/// </summary>
public sealed class PosFollowUps
{
    public const string FileName = "pos-follow-ups.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string? _path;

    /// <summary>Reads the queue kept from before an exit, if there is one.</summary>
    public PosFollowUps(string? path)
    {
        Items = new ObservableCollection<PosFollowUp>();
        _path = path;
        foreach (var found in Read(path))
        {
            // The state an older version left in files on branch PCs: the Cheque Register did not
            // exist, so the line said so, and it has stayed in the queue through every exit since.
            // The register ships now, so it files the cheque; the line says how things look today.
            if (found.IsCheque && found.Problem?.StartsWith(BeforeTheRegister, StringComparison.Ordinal) is true)
            {
                // Only the line is rewritten; the id, the cheque and the time it was made stay as
                // they were, so "Try again" still sends the same request.
                var migrated = found with { Problem = NotFiledYet };
                Items.Add(migrated);
                continue;
            }

            // Reading alone never saves, so the rewritten line reaches the file only at the next
            // Add or Remove.
            Items.Add(found);
        }
    }

    /// <summary>The old answer to a cheque, in the file and the line that used to say it.</summary>
    private const string BeforeTheRegister = "The Cheque Register is not part of this version yet.";

    public ObservableCollection<PosFollowUp> Items { get; }

    public int ChequeCount => Items.Count(i => i.IsCheque);

    public const string NotFiledYet =
        "Not in the Cheque Register yet: press “Try again” to file it. "
        + "Until it clears, the bill stays unpaid on the khata.";

    public void Add(PosFollowUp item)
    {
        Items.Add(item);
        Save();
    }

    public void Remove(PosFollowUp item)
    {
        // Only an item actually found is removed, and only then is the file written again.
        if (Items.Remove(item)) Save();
    }

    /// <summary>A cheque the drawer could not put in the Cheque Register, queued to be filed.</summary>
    public static PosFollowUp ForCheque(Sale sale, ChequeToFile cheque, string problem, DateTime now) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Kind = PosFollowUp.ChequeKind,
        Invoice = sale.InvoiceNumber,
        PartyName = cheque.PartyName,
        Amount = cheque.Amount,
        CreatedAt = now,
        Cheque = cheque,
        Problem = "It could not be put in the Cheque Register (" + problem.TrimEnd('.') + "). "
            + "Until it clears, the bill stays unpaid on the khata.",
    };

    /// <summary>A payment date a bill asked for, queued until it is written into the books.</summary>
    public static PosFollowUp ForPromise(Sale sale, PromiseRequest promise, string partyName,
        string problem, DateTime now) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Kind = PosFollowUp.PromiseKind,
        Invoice = sale.InvoiceNumber,
        PartyName = partyName,
        Amount = promise.Amount,
        CreatedAt = now,
        Promise = promise,
        Problem = problem,
    };

    private static IReadOnlyList<PosFollowUp> Read(string? path)
    {
        // A missing file just means nothing was queued yet, so the till starts with an empty list.
        if (path is null || !File.Exists(path)) return [];
        try
        {
            // A file holding only "null" gives an empty list instead of a null one.
            return JsonSerializer.Deserialize<List<PosFollowUp>>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException)
        {
            // An unreadable file is logged and the queue starts empty; the file is left on disk,
            // though the next save writes over it.
            AppLog.Error("Reading the till's follow-ups", ex);
            return [];
        }
    }

    private void Save()
    {
        // With no path the queue lives only in memory and is lost at exit.
        if (_path is null) return;
        try
        {
            // The directory is created first so the first save on a fresh PC does not fail; the
            // null-forgiving mark rests on the path having a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The whole queue is written each time, so the file always matches the list after a
            // successful save.
            File.WriteAllText(_path, JsonSerializer.Serialize(Items.ToList(), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A failed save is logged but the item stays in the list, so the cashier still sees it
            // until the till closes.
            AppLog.Error("Saving the till's follow-ups", ex);
        }
    }
}

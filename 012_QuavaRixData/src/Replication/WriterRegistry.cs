using System.Globalization;
using System.Text.RegularExpressions;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>One writer's line: its kind, the branch it sells in and the names a human sees.</summary>
/// <remarks>The columns of v2_writers. <see cref="Kind"/> is a surface, not a per-branch capability: one writer is
/// either tethered (pc) or branch-roaming (web).</remarks>
public sealed record WriterInfo(
    long Writer,
    string Kind,
    long Branch,
    string? DeviceId,
    string? Label,
    string? InvoicePrefix,
    string? DrawerName,
    string? RetiredAt)
{
    public const string Pc = "pc";

    public const string Web = "web";

    /// <summary>Whether the writer is retired (no new invoice on its series).</summary>
    public bool Retired => RetiredAt != null;

    /// <summary>How a writer names itself on screen: its label, or a default.</summary>
    public string Display => Kind == Web
        ? "Web — Branch " + Branch.ToString(CultureInfo.InvariantCulture)
        : Label ?? ("PC " + Writer.ToString(CultureInfo.InvariantCulture));
}

/// <summary>A refusal the registry names; the UI translates the CODE and shows the English message under it.
/// Thrown from <see cref="WriterRegistry.Register"/>.</summary>
public sealed class WriterRegistryException : InvalidOperationException
{
    /// <summary>The invoice series is already some writer's (two writers in one series give the same numbers offline).</summary>
    public const string SeriesTaken = "sync.series_taken";

    /// <summary>The writer number is already taken by another kind or another branch.</summary>
    public const string WriterTaken = "sync.writer_taken";

    public WriterRegistryException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>The v2_writers registry as a whole: what the admin writer list and the mixed pc/web installs both read.</summary>
public sealed partial class WriterRegistry
{
    private readonly Dictionary<long, WriterInfo> _writers;

    private WriterRegistry(Dictionary<long, WriterInfo> writers)
    {
        _writers = writers;
    }

    /// <summary>Reads the registry; a row without a branch belongs to branch 1.</summary>
    public static WriterRegistry Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var model = new Dictionary<long, WriterInfo>();
        if (session.TableExists("v2_writers"))
        {
            foreach (var row in session.Query("SELECT * FROM v2_writers ORDER BY writer"))
            {
                var info = new WriterInfo(
                    row.Long("writer"),
                    row.TextOrEmpty("kind"),
                    row.NullableLong("branch_id") ?? 1L,
                    row.Text("device_id"),
                    row.Text("label"),
                    row.Text("invoice_prefix"),
                    row.Text("drawer_name"),
                    row.Text("retired_at"));
                // Writer is the primary key, so each number appears once; the indexer just fills
                // the map.
                model[info.Writer] = info;
            }
        }

        return new WriterRegistry(model);
    }

    public IReadOnlyCollection<WriterInfo> All => _writers.Values;

    public WriterInfo? Find(long writer) => _writers.GetValueOrDefault(writer);

    /// <summary>The branch a row belongs to by its block; null when its writer is not registered.</summary>
    public long? BranchOfRow(long id) => Find(WriterBlocks.BlockOf(id))?.Branch;

    /// <summary>All writers of one branch (its tethered PCs and the roaming web writer of that branch).</summary>
    public IReadOnlyList<long> OfBranch(long branch) =>
        _writers.Values.Where(w => w.Branch == branch).Select(w => w.Writer).Order().ToList();

    /// <summary>A branch's web writer (its lowest-numbered one that is not retired). Null when none is configured.</summary>
    public WriterInfo? WebWriterOf(long branch) => _writers.Values
        .Where(w => w.Kind == WriterInfo.Web && w.Branch == branch && !w.Retired)
        .OrderBy(w => w.Writer)
        .FirstOrDefault();

    /// <summary>The writer's invoice head: its registered prefix, trimmed, or the fallback head when it has none.</summary>
    public string HeadOf(long writer) => Find(writer)?.InvoicePrefix?.Trim() is { Length: > 0 } head ? head : FallbackHead(writer);

    /// <summary>The default head of a writer with no prefix (W&lt;n&gt;).</summary>
    public static string FallbackHead(long writer) => "W" + writer.ToString(CultureInfo.InvariantCulture);

    /// <summary>Ensures a branch's web writer exists: returns it, creating one on first use. The SAME writer for every
    /// web client of a branch: devices do not each get one.</summary>
    public static WriterInfo EnsureWebWriter(DbSession session, long branch, string? code)
    {
        ArgumentNullException.ThrowIfNull(session);
        var registry = Read(session);
        if (registry.WebWriterOf(branch) is { } existing)
        {
            return existing;
        }

        // The new number is one above the highest registered, retired writers included, so a
        // retired number is never reused.
        var next = registry.All.Count == 0 ? 1L : registry.All.Max(w => w.Writer) + 1;
        // An empty or missing branch code falls back to B<branch>; a code of only spaces trims to
        // an empty tag.
        var tag = code is { Length: > 0 } ? code.Trim() : "B" + branch.ToString(CultureInfo.InvariantCulture);
        var head = tag + "-W";
        // If the head is already someone's series, the writer number is appended, e.g. "B3-W"
        // becomes "B3-W7" for writer 7.
        if (registry.All.Any(w => string.Equals(w.InvoicePrefix?.Trim(), head, StringComparison.OrdinalIgnoreCase)))
        {
            head += next.ToString(CultureInfo.InvariantCulture);
        }

        // Web writers carry no device id: every web client of the branch shares this one writer.
        var writer = new WriterInfo(next, WriterInfo.Web, branch, null, "Web — " + tag, head, "Web", null);
        Register(session, writer);
        return writer;
    }

    /// <summary>Adds a writer; validates the block rule and the series uniqueness.</summary>
    /// <exception cref="WriterRegistryException">The writer number or the series is already taken by someone else.</exception>
    public static void Register(DbSession session, WriterInfo writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The number must pass the block rule before anything is read or written.
        WriterBlocks.Check(writer.Writer);
        var registry = Read(session);
        if (registry.Find(writer.Writer) is { } taken)
        {
            // Re-registering the same number with the same kind and branch is allowed and updates
            // the row; only a change of kind or branch is refused.
            if (taken.Kind != writer.Kind || taken.Branch != writer.Branch)
            {
                throw new WriterRegistryException(
                    WriterRegistryException.WriterTaken,
                    "Writer " + writer.Writer.ToString(CultureInfo.InvariantCulture)
                    + " is already the " + taken.Kind + " of branch "
                    + taken.Branch.ToString(CultureInfo.InvariantCulture)
                    + "; a writer's kind and branch never change (a PC moved to another branch gets a new number).");
            }
        }

        var prefix = writer.InvoicePrefix?.Trim();
        // Series are compared trimmed and case-insensitively, so "ab-1" and "AB-1 " clash; the
        // writer's own row is skipped so it can be re-registered with its series.
        if (prefix is { Length: > 0 } text
            && registry.All.FirstOrDefault(w =>
                w.Writer != writer.Writer && string.Equals(w.InvoicePrefix?.Trim(), text, StringComparison.OrdinalIgnoreCase)) is { } holder)
        {
            throw new WriterRegistryException(
                WriterRegistryException.SeriesTaken,
                "The series " + text + " is already " + holder.Display
                + "'s: two writers in one series would give the same numbers offline.");
        }

        // A series of the fallback shape W<n> is kept for writer n: another writer's W<n> rows would
        // extend that writer's sequence.
        var fallback = FallbackPattern().Match(prefix ?? string.Empty);
        if (fallback.Success
            && !string.Equals(prefix, FallbackHead(writer.Writer), StringComparison.OrdinalIgnoreCase))
        {
            throw new WriterRegistryException(
                WriterRegistryException.SeriesTaken,
                "The series " + prefix + " is kept for writer " + fallback.Groups[1].Value + "; choose another.");
        }

        // created_at is only written on insert; the update branch leaves it alone.
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        session.Execute(
            "INSERT INTO v2_writers (writer, kind, branch_id, device_id, label, invoice_prefix, drawer_name, created_at, retired_at)\r\n" +
            "VALUES (@Writer, @Kind, @Branch, @DeviceId, @Label, @InvoicePrefix, @DrawerName, @now, @RetiredAt)\r\n" +
            "ON CONFLICT (writer) DO UPDATE SET kind = excluded.kind, branch_id = excluded.branch_id, device_id = excluded.device_id,\r\n" +
            "  label = excluded.label, invoice_prefix = excluded.invoice_prefix, drawer_name = excluded.drawer_name,\r\n" +
            "  retired_at = COALESCE(v2_writers.retired_at, excluded.retired_at)",
            new
            {
                writer.Writer,
                writer.Kind,
                writer.Branch,
                writer.DeviceId,
                writer.Label,
                writer.InvoicePrefix,
                writer.DrawerName,
                now,
                writer.RetiredAt
            });
    }

    /// <summary>A tethered PC's install puts its machine identity and install number onto the writer's registry row.</summary>
    public static void SetDevice(DbSession session, long writer, string machineId, string installId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A writer number with no row updates nothing and raises no error.
        session.Execute(
            "UPDATE v2_writers SET machine_id = @machineId, install_id = @installId WHERE writer = @writer",
            new { writer, machineId, installId });
    }

    /// <summary>The machine that answers for a writer number. Null when unadopted.</summary>
    public static string? MachineOf(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Null both when the writer has no row and when its machine_id is still empty.
        return session.QuerySingleOrDefault(
            "SELECT machine_id FROM v2_writers WHERE writer = @writer", new { writer })?.Text("machine_id");
    }

    [GeneratedRegex("^[Ww](\\d+)$")]
    private static partial Regex FallbackPattern();
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>
/// One thing on the sync screen. <see cref="State"/> open → resolved or seen. <see
/// cref="Details"/> is a JSON object stored as text.
/// </summary>
public sealed record SyncIssue(
    string Id,
    string Kind,
    string State,
    long? Branch,
    long? Writer,
    string? OriginTxn,
    string? SubjectTable,
    string? SubjectId,
    string Title,
    string? DetailsJson,
    string CreatedAt,
    string UpdatedAt,
    string? ResolvedAt,
    long? ResolvedBy,
    string? Resolution)
{
    /// <summary>Still open.</summary>
    public bool IsOpen => State == "open";

    /// <summary>Detail, or null.</summary>
    public JsonNode? Details => DetailsJson is null ? null : JsonNode.Parse(DetailsJson);
}

/// <summary>
/// Sync issues at rest: what applying a stream, a link or an advance notices, in words a
/// person can act on — a stock that went below zero, a link apply refused. Kinds are
/// registered in <see cref="IssueKinds"/>.
///
/// Dedup, by subject: while this issue is open nobody is paged again for the same
/// (kind, table, id, branch...) — the occurrence is a row of <c>details.occurrences</c>
/// on the open issue, so how often trouble happens is readable. Resolved or seen closes
/// it; if it happens again, a new one opens.
/// </summary>
public static class SyncIssues
{
    /// <summary>The table.</summary>
    public const string Table = "v2_sync_issues";

    /// <summary>
    /// Raise an issue for (<paramref name="kind"/>, <paramref name="subjectTable"/>,
    /// <paramref name="subjectId"/>, <paramref name="branch"/>) — and if one is already
    /// open that is the one. Returns its id.
    /// </summary>
    public static string Raise(
        DbSession session,
        string kind,
        long? branch,
        long? writer,
        string? originTxn,
        string? subjectTable,
        string? subjectId,
        string title,
        JsonObject details)
    {
        ArgumentNullException.ThrowIfNull(session);
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);

        // IS NOT DISTINCT FROM makes a null subject or branch match another null, so issues
        // without a subject still deduplicate. The casts give each parameter a type the database
        // can compare even when the value is null.
        var open = session.QuerySingleOrDefault(
            "SELECT id, details FROM " + Table + " WHERE kind = @kind AND state = 'open' "
                + "AND subject_table IS NOT DISTINCT FROM CAST(@subjectTable AS text) "
                + "AND subject_id IS NOT DISTINCT FROM CAST(@subjectId AS text) "
                + "AND branch_id IS NOT DISTINCT FROM CAST(@branch AS bigint)",
            new { kind, subjectTable, subjectId, branch });

        // `refused_step` is not deduplicated: each refusal gets its own issue.
        if (open is not null && kind != IssueKinds.RefusedStep)
        {
            var id = open.TextOrEmpty("id");
            // A missing or non-object details column is treated as an empty object, so the merge
            // still starts an occurrences list.
            var merged = JsonNode.Parse(open.Text("details") ?? "{}") as JsonObject ?? new JsonObject();
            // The occurrences array is pulled out and re-attached before the other keys are
            // copied, and the copy loop skips "occurrences", so a caller's details can never
            // overwrite the accumulated history.
            var occurrences = merged["occurrences"] as JsonArray ?? [];
            // Cloned because a JsonNode can have only one parent; the caller's object is still
            // read by the loop below.
            occurrences.Add(details.DeepClone());
            merged["occurrences"] = occurrences;
            foreach (var (key, value) in details)
            {
                if (key != "occurrences")
                {
                    // Later values win: top-level keys other than occurrences reflect the latest
                    // occurrence, while each earlier one survives only inside the occurrences
                    // array.
                    merged[key] = value?.DeepClone();
                }
            }
            session.Execute(
                "UPDATE " + Table + " SET title = @title, details = @details, updated_at = @now WHERE id = @id",
                new { title, details = merged.ToJsonString(), now, id });
            return id;
        }

        // Ids are made from Clock.Now while the stored timestamps use Clock.LocalNow.
        var newId = Ids.New(session.Database.Clock.Now);
        // A new issue starts with itself as the first occurrence. The clone is taken before the
        // key is added, so that entry holds no nested occurrences. This mutates the caller's
        // details object.
        details["occurrences"] = new JsonArray(details.DeepClone());
        session.Execute(
            "INSERT INTO " + Table + " (id, kind, state, branch_id, writer, origin_txn, subject_table, subject_id, "
                + "title, details, created_at, updated_at) VALUES (@newId, @kind, 'open', @branch, @writer, @originTxn, @subjectTable, @subjectId, @title, @details, "
                + "@now, @now)",
            new { newId, kind, branch, writer, originTxn, subjectTable, subjectId, title, details = details.ToJsonString(), now });
        return newId;
    }

    /// <summary>
    /// A branch's issues, for its screen: its own, plus what is about the group as a
    /// whole. Open ones first.
    /// </summary>
    public static IReadOnlyList<SyncIssue> List(DbSession session, string? state = null, long? branch = null, int limit = 500)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Missing table means nothing has been raised yet, so an empty list is returned instead of
        // a query error.
        if (!session.TableExists(Table))
        {
            return [];
        }

        var where = new List<string>();
        if (state is not null)
        {
            where.Add("state = @state");
        }
        if (branch is not null)
        {
            where.Add("(branch_id IS NULL OR branch_id = @branch)");
        }

        return session.Query(
                "SELECT * FROM " + Table + " " + (where.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", where)) + "\n"
                + " ORDER BY CASE WHEN state = 'open' THEN 0 ELSE 1 END, updated_at DESC, id DESC\n"
                + " LIMIT @limit",
                new { state, branch, limit = (long)limit })
            .Select(FromRow)
            .ToList();
    }

    /// <summary>The number on the screen: issues still open.</summary>
    public static long OpenCount(DbSession session)
    {
        // Same rule as List: no table means zero open issues.
        if (!session.TableExists(Table))
        {
            return 0;
        }

        // COUNT is assumed to come back as a long; a null scalar is read as zero.
        return (long)(session.Scalar("SELECT COUNT(*) FROM " + Table + " WHERE state = 'open'") ?? 0L);
    }

    /// <summary>The issue, or null.</summary>
    public static SyncIssue? Find(DbSession session, string id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM " + Table + " WHERE id = @id", new { id });
        return row is null ? null : FromRow(row);
    }

    /// <summary>
    /// Resolved — somebody fixed the thing; or seen — it is known, worked around, will
    /// not change. Closing is what re-arms the dedup above.
    /// </summary>
    public static bool Close(DbSession session, string id, string state, long? userId, string? resolution)
    {
        // Only the two closing states are accepted; "open" cannot be set here, so reopening
        // happens only by raising again.
        if (state != "resolved" && state != "seen")
        {
            throw new ArgumentException("An issue is closed as resolved or seen.", nameof(state));
        }

        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        return session.Execute(
            "UPDATE " + Table + " SET state = @state, resolved_at = @now, resolved_by = @userId, resolution = @resolution, "
                + "updated_at = @now WHERE id = @id AND state = 'open'",
            new { id, state, now, userId, resolution }) > 0;
    }

    private static SyncIssue FromRow(DbRow r) => new(
        r.TextOrEmpty("id"),
        r.TextOrEmpty("kind"),
        r.TextOrEmpty("state"),
        r.NullableLong("branch_id"),
        r.NullableLong("writer"),
        r.Text("origin_txn"),
        r.Text("subject_table"),
        r.Text("subject_id"),
        r.TextOrEmpty("title"),
        r.Text("details"),
        r.TextOrEmpty("created_at"),
        r.TextOrEmpty("updated_at"),
        r.Text("resolved_at"),
        r.NullableLong("resolved_by"),
        r.Text("resolution"));

    /// <summary>A detail object, values typed as they go in.</summary>
    public static JsonObject Details(params (string Key, object? Value)[] items)
    {
        var result = new JsonObject();
        foreach (var (key, value) in items)
        {
            result[key] = value switch
            {
                null => null,
                JsonNode node => node,
                long number => JsonValue.Create(number),
                int number => JsonValue.Create(number),
                double number => JsonValue.Create(number),
                decimal number => JsonValue.Create(Dec.ToInvariant(number)),
                string text => JsonValue.Create(text),
                bool flag => JsonValue.Create(flag),
                _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
            };
        }
        return result;
    }

    /// <summary>One value as an issue detail.</summary>
    public static JsonNode? Node(object? value) => value switch
    {
        null => null,
        long number => JsonValue.Create(number),
        double number when double.IsFinite(number) => JsonValue.Create(number),
        string text => JsonValue.Create(text),
        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes)),
        _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Relaxed escaping leaves characters such as non-Latin letters and quotes unescaped in the
    /// stored text, so it stays readable.
    /// </summary>
    internal static string Json(JsonNode node) => node.ToJsonString(new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });
}

/// <summary>
/// Registered issue kinds.
/// </summary>
public static class IssueKinds
{
    /// <summary>Applying something drove a stock below zero.</summary>
    public const string StockBelowZero = "stock_below_zero";
    /// <summary>Applying something drove a batch's remaining quantity below zero.</summary>
    public const string BatchBelowZero = "batch_below_zero";
    /// <summary>A client went over their credit limit.</summary>
    public const string CreditLimitCrossed = "credit_limit_crossed";
    /// <summary>A change was lost.</summary>
    public const string ChangeLost = "change_lost";
    /// <summary>
    /// A change with several steps was refused at one and the steps before it stayed.
    /// </summary>
    public const string RefusedStep = "refused_step";
    /// <summary>
    /// A unique value already held was set again — sync refused the change.
    /// </summary>
    public const string Duplicate = "duplicate_value";

    /// <summary>Every registered kind.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        StockBelowZero,
        BatchBelowZero,
        CreditLimitCrossed,
        ChangeLost,
        RefusedStep,
        Duplicate,
    ];
}

/// <summary>
/// A change refused whole while applying it, named by code, table and record.
/// </summary>
public sealed class SyncRefusal : Exception
{
    /// <summary>
    /// Creates a refusal.
    /// </summary>
    public SyncRefusal(string code, string message, string? table = null, string? ident = null) : base(message)
    {
        Code = code;
        Table = table;
        Ident = ident;
    }

    /// <summary>The kind of refusal.</summary>
    public string Code { get; }

    /// <summary>The replicated table the refusal is about, when one is.</summary>
    public string? Table { get; }

    /// <summary>The record in that table, when there is one.</summary>
    public string? Ident { get; }
}

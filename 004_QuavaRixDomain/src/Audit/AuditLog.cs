using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Audit;

/// <summary>
/// The change history. Every edit to a product's rates, a customer's
/// credit limit, a user account, a setting or a role is recorded here, and
/// nothing else reads it for decisions — it is a record, not a feature.
/// </summary>
/// <remarks>
/// <para>
/// v1 stores one row per changed field, and every caller passes the whole
/// record as the "before" snapshot. Recording therefore reduces to comparing
/// the two snapshots and writing only what differs. A save that changes
/// nothing writes nothing at all — an unchanged row would read as a change in
/// the log and make the log useless.
/// </para>
/// <para>
/// Auditing is strictly secondary: a failure to write the log must never fail
/// the edit it describes. <see cref="Record"/> therefore swallows any
/// exception.
/// </para>
/// </remarks>
public static class AuditLog
{
    /// <summary>
    /// Records the differences between <paramref name="before"/> and
    /// <paramref name="after"/>, one row per changed field.
    /// </summary>
    /// <remarks>
    /// Values are normalised to text before comparing: booleans become
    /// <c>1</c>/<c>0</c>, numbers invariant-decimal text, and everything else
    /// trimmed text or <see langword="null"/>. Without this <c>false</c> versus
    /// <c>0</c> or <c>1.0</c> versus <c>1</c> would each register as a change.
    /// <para>
    /// <paramref name="only"/> optionally restricts the comparison to named
    /// fields, for callers such as role permissions where the snapshot
    /// contains many fields that did not change. Fields absent from the
    /// dictionaries are treated as <see langword="null"/> on that side.
    /// </para>
    /// </remarks>
    public static void Record(
        DbSession session,
        string entityType,
        long? entityId,
        string? entityName,
        IReadOnlyDictionary<string, object?> before,
        IReadOnlyDictionary<string, object?> after,
        long userId,
        IReadOnlySet<string>? only = null)
    {
        // The whole loop is guarded so that a failed clock read, conversion or insert ends
        // recording quietly; rows already written by earlier fields stay written.
        try
        {
            // One timestamp for every row of this call, so the fields changed by a single save
            // share the same changed_at and sort together in the history.
            var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);

            // Only keys present in after are compared, so a field that exists in before but not in
            // after is never recorded as cleared.
            foreach (var (field, value) in after)
            {
                // An empty only set skips every field and writes nothing, which is different from
                // passing null, which compares everything.
                if (only != null && !only.Contains(field)) continue;

                // A missing key leaves previous null, so a field new to the snapshot is recorded
                // as changed from nothing.
                before.TryGetValue(field, out var previous);

                var oldText = Text(previous);
                var newText = Text(value);
                // Both sides are compared as normalised text, the same text that gets stored, so
                // what counts as a change is exactly what the log would show as one.
                if (oldText == newText) continue;

                // Savepointed, not a loose execute: Postgres aborts the whole
                // transaction on any statement error.
                session.Savepoint("v2_audit_row", () => session.Execute(
                    """
                    INSERT INTO audit_log (entity_type, entity_id, entity_name, field, old_value, new_value, changed_by, changed_at)
                    VALUES (@entityType, @entityId, @entityName, @key, @oldText, @newText, @userId, @now)
                    """,
                    new
                    {
                        entityType,
                        entityId,
                        entityName,
                        key = field,
                        oldText,
                        newText,
                        userId,
                        now
                    }));
            }
        }
        catch (Exception)
        {
            // Deliberately empty: a failed audit write must never fail the
            // edit it describes.
        }
    }

    /// <summary>
    /// Records a single field change — a convenience for credit limits,
    /// foreign balances and the like, where only one thing happened.
    /// </summary>
    public static void RecordOne(
        DbSession session,
        string entityType,
        long? entityId,
        string? entityName,
        string field,
        object? oldValue,
        object? newValue,
        long userId) =>
        Record(session, entityType, entityId, entityName,
            new Dictionary<string, object?> { [field] = oldValue },
            new Dictionary<string, object?> { [field] = newValue },
            userId);

    /// <summary>
    /// Normalises a field value to the text v1 stores.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Booleans become <c>1</c>/<c>0</c>. Numbers become invariant-decimal
    /// text, whole numbers without a fraction part. Anything else is trimmed,
    /// and empty text or <see langword="null"/> both become
    /// <see langword="null"/>, so clearing a field and leaving it blank are
    /// the same thing.
    /// </para>
    /// </remarks>
    internal static string? Text(object? value)
    {
        // Type order matters: bool is tested before the numeric cases, and float is widened to
        // double so both share one rounding rule.
        switch (value)
        {
            case null:
                return null;

            case bool flag:
                return flag ? "1" : "0";

            // For example 12.50m stays fractional and goes through ToInvariant, while 12.00m
            // becomes "12".
            case decimal money:
                // A whole-valued money column reaches here as an integral
                // decimal and needs the same truncation the integer/float
                // branches give — otherwise `1.00` diffs as different from
                // `1`. Only genuinely fractional values stay decimals.
                return money == decimal.Truncate(money)
                    ? decimal.Truncate(money).ToString(CultureInfo.InvariantCulture)
                    : money.ToInvariant();

            // For example 3.0 gives "3" via F0 and 2.5 gives "2.5" via round-trip format; NaN is
            // not equal to itself, so it takes the R branch.
            case double number:
                // A whole-valued double must normalise to the same text as the
                // integer it stands for; this keeps no-op saves from being
                // logged. Only genuinely fractional values keep their decimal
                // part.
                return number == Math.Round(number)
                    ? number.ToString("F0", CultureInfo.InvariantCulture)
                    : number.ToString("R", CultureInfo.InvariantCulture);

            case float single:
                return Text((double)single);

            // Widened to long so that int, long and short values with the same number produce
            // identical text.
            case int or long or short:
                return Convert.ToInt64(value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture);

            default:
                // A ToString that returns only spaces is treated like null.
                var text = value.ToString()?.Trim();
                return string.IsNullOrEmpty(text) ? null : text;
        }
    }

    /// <summary>
    /// Lists changes, newest first, optionally narrowed to one entity type,
    /// one record, or a search matched against the entity, the field and both
    /// values.
    /// </summary>
    /// <remarks>
    /// Capped at <paramref name="limit"/> rows, never fewer than one.
    /// The joined name and login are stored back
    /// under the neutral <c>user_name</c>/<c>user_login</c> keys: the users
    /// table's own <c>name</c> column would otherwise be shadowed by the alias.
    /// </remarks>
    public static IReadOnlyList<AuditEntry> List(
        DbSession session,
        string? entityType = null,
        long? entityId = null,
        string? search = null,
        int limit = 300)
    {
        var where = new List<string>();

        // The prefix comparison uses the full length of the filter including its dot, so "role."
        // matches "role.create" but not a type named "roles".
        if (entityType != null)
        {
            // A trailing dot asks for the whole group: `role.` picks up the
            // add/edit/delete rows the role form writes without having to
            // enumerate them.
            where.Add(entityType.EndsWith('.')
                ? "SUBSTR(a.entity_type, 1, " + entityType.Length.ToString(CultureInfo.InvariantCulture) + ") = @entityType"
                : "a.entity_type = @entityType");
        }

        if (entityId != null) where.Add("a.entity_id = @entityId");

        // The search text is trimmed and wrapped in wildcards; a blank or whitespace-only search
        // adds no condition at all.
        string? pattern = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";

        if (pattern != null)
        {
            // The dialect builds each LIKE so the same query text works on both SQLite and
            // Postgres.
            var d = session.Dialect;
            where.Add(
                $"({d.Like("a.entity_name", "@q")} OR {d.Like("a.field", "@q")} OR {d.Like("a.old_value", "@q")} OR {d.Like("a.new_value", "@q")})");
        }

        // Only fixed column text and the clamped integer limit are spliced into the SQL; every
        // user-supplied value travels as a parameter.
        var sql = $"""
            SELECT a.*, u.name AS user_name, u.username AS user_login
            FROM audit_log a
            LEFT JOIN users u ON u.id = a.changed_by
            {(where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", where))}
            ORDER BY a.changed_at DESC, a.id DESC
            LIMIT {Math.Max(1, limit)}
            """;

        // Parameters that no condition uses are passed as well and simply go unreferenced.
        return session.Query(sql, new { entityType, entityId, q = pattern })
            .Select(r => new AuditEntry(
                r.Long("id"),
                r.TextOrEmpty("entity_type"),
                r.NullableLong("entity_id"),
                r.Text("entity_name"),
                r.TextOrEmpty("field"),
                r.Text("old_value"),
                r.Text("new_value"),
                r.NullableLong("changed_by"),
                r.Text("user_name"),
                r.Text("user_login"),
                r.TextOrEmpty("changed_at")))
            .ToList();
    }

    /// <summary>
    /// The entity types that have ever been recorded. This is what the Type
    /// filter is built from, so the filter can never offer a type with no
    /// history behind it.
    /// </summary>
    public static IReadOnlyList<string> Types(DbSession session) =>
        session.Query("SELECT DISTINCT entity_type FROM audit_log ORDER BY entity_type", null)
            .Select(r => r.TextOrEmpty("entity_type"))
            .ToList();
}

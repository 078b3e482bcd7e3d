using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The per-table digest of a PC's copy of its shop — the same fingerprint the
/// cloud's own copy is checked by. Equality with the master means the PC holds
/// exactly the master's content for those tables.
/// </summary>
public static class ReplicaDigest
{
    /// <summary>Every checked table's digest, keyed by table name.</summary>
    public static IReadOnlyDictionary<string, TableDigest.Result> Compute(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        return database.Read(Compute);
    }

    /// <summary>Every checked table's digest, keyed by table name.</summary>
    public static IReadOnlyDictionary<string, TableDigest.Result> Compute(DbSession session)
    {
        // Only PostgreSQL is supported, because the digest streams through the PgBackend schema
        // and quoting.
        if (session.Backend is not PgBackend b)
            throw new NotSupportedException("Two-way sync needs the shop's database on PostgreSQL.");
        var result = new SortedDictionary<string, TableDigest.Result>(StringComparer.Ordinal);
        // Tables and columns are sorted ordinally so both ends hash in the same order regardless
        // of catalog order.
        foreach (TableShape shape in SyncSchema.Of(b).Tables.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            // The password columns are the one content a sync round never
            // carries: a digest that included them could only ever disagree.
            var columns = shape.Columns
                .Where(c => !SyncTables.IsPasswordColumn(shape.Name, c))
                .OrderBy(c => c, StringComparer.Ordinal).ToList();
            // Rows are ordered by primary key so equal content always streams as the same
            // sequence.
            string orderBy = string.Join(", ", shape.Keys.Select(PgCapture.Quote));
            // A PC's own device settings and number counters are not part of
            // the shop's content.
            string filter = shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase)
                ? " WHERE key NOT IN ('" + string.Join("', '", SyncTables.DeviceSettingKeys) + "') "
                  + "AND key NOT LIKE 'invoice\\_next\\_seq\\_%' AND key NOT LIKE 'return\\_next\\_seq\\_%'" : string.Empty;
            IEnumerable<object?[]> rows = session.Backend.Stream(
                $"SELECT {string.Join(", ", columns.Select(PgCapture.Quote))} FROM {PgCapture.Quote(shape.Name)}{filter} ORDER BY {orderBy}");
            result[shape.Name] = TableDigest.ComputeRows(shape.Name, columns, rows);
        }
        return result;
    }

    /// <summary>The names of the tables that differ between two digests, for
    /// the drill's failure message — order is stable for the test output.</summary>
    public static IReadOnlyList<string> Differences(
        IReadOnlyDictionary<string, TableDigest.Result> a, IReadOnlyDictionary<string, TableDigest.Result> b) =>
        a.Keys.Union(b.Keys).Where(t => !a.TryGetValue(t, out TableDigest.Result? x) || !b.TryGetValue(t, out TableDigest.Result? y)
            || x.Sha256 != y.Sha256 || x.Rows != y.Rows)
         .Order(StringComparer.Ordinal)
         .Select(t => $"{t}: {(a.TryGetValue(t, out TableDigest.Result? x) ? x.Rows : -1)} vs {(b.TryGetValue(t, out TableDigest.Result? y) ? y.Rows : -1)} rows")
         .ToList();
}

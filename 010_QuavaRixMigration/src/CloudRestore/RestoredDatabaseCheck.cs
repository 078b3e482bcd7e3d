using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Mirror;
using QuavaRix.Migration.Reconciliation;
using QuavaRix.Sync;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace QuavaRix.Migration.CloudRestore;

/// <summary>
/// What one restored database must show before it is allowed onto this
/// shop (DESIGN-CLOUD-RESTORE.md §6).
///
/// NOTHING HERE IS NEW CODE. The integrity rule is
/// <see cref="DatabaseVerifier.Verify"/>, the version numbers are
/// <see cref="LegacyLineages"/>, the content check is
/// <see cref="MirrorDigest"/> — and the totals come from
/// <see cref="FinancialSnapshot"/>, which is the reconciliation's own
/// measurement. So a restore and a dispatch that cloned one CANNOT
/// disagree about what the same bytes mean.
///
/// It opens the file <b>read-only and no pool</b>, every time:
/// the restored files sit in a directory the file watcher is watching
/// (§3.5), and a pool that rotated a connection could be writing to one
/// while this measures it.
/// </summary>
public static class RestoredDatabaseCheck
{
    /// <summary>
    /// Never throws for a bad or a foreign file — it is the thing that
    /// says no to those; a <b>missing</b> argument is the caller's bug.
    /// </summary>
    public static RestoreCheck Verify(
        string path, RestoreManifest manifest, LegacyLineage lineage)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        List<string> problems = [];

        // The integrity result is only looked at once the file is known to be SQLite; anything
        // other than "ok" ends the check here, with no rows, no tables and no figures counted.
        DatabaseVerifier.Report report = DatabaseVerifier.Verify(
            path, fullIntegrityCheck: true, skipDigestPrefixes: ["v2_", "sqlite_"]);
        // The verifier reports the data version but does not compare it:
        // the lineage's one expected number is checked here.
        if (!report.IsSqlite || report.IntegrityResult != "ok")
            return new RestoreCheck([$"the file is not a sound database ({report.IntegrityResult})"], 0, 0, []);

        if (report.MissingCoreTables.Count > 0)
            problems.Add("core tables missing: " + string.Join(", ", report.MissingCoreTables));

        var expectedVersion = LegacyLineages.BaselineVersion(lineage);
        // Both the file and the manifest must carry the lineage's baseline version. Otherwise a
        // manifest written for another edition could vouch for this file.
        if (report.UserVersion != expectedVersion
            || manifest.UserVersion != expectedVersion)
        {
            problems.Add(lineage == LegacyLineage.MultiCounter
                ? $"this is not QuavaRix Multi-Counter data (data version {report.UserVersion}, expected {expectedVersion})"
                : $"this is not QuavaRix data of this edition (data version {report.UserVersion}, expected {expectedVersion})");
        }

        IReadOnlyDictionary<string, MirrorDigest.Table> db;
        // The connection is disposed once the digest has been computed, before the totals open
        // their own source. The two reads never share a handle.
        using (SqliteConnection connection = OpenReadOnly(path))
            try
            {
                db = MirrorDigest.Compute(connection);
            }
            catch (InvalidOperationException refusal)
            {
                // A schema the dispatch side's measurement will not read
                // is not something to restore onto the shop either.
                db = new Dictionary<string, MirrorDigest.Table>();
                problems.Add(refusal.Message);
            }

        // Taking the union of both name sets means a table that is present on only one side is
        // still reported. Ordinal ordering keeps the problem list in the same order from run to
        // run.
        foreach (var name in manifest.Tables.Keys.Union(db.Keys).Order(StringComparer.Ordinal))
        {
            var cloud = manifest.Tables.TryGetValue(name, out var t);
            var here = db.TryGetValue(name, out var digest);

            // The checks run from the cheapest to the finest: presence first, then row count, then
            // digest. Each table contributes at most one problem.
            if (!cloud || !here)
                problems.Add($"{name}: only {(cloud ? "in the cloud's list" : "in the file")}");
            else if (t!.Rows != digest!.Rows)
                problems.Add($"{name}: {t.Rows} rows in the cloud, {digest.Rows} in the file");
            else if (!string.Equals(t.Digest, digest.Digest, StringComparison.Ordinal))
                problems.Add($"{name}: contents differ from the cloud's");
        }

        List<RestoreFigureLine> figures = [];
        FinancialSnapshot snapshot;
        try
        {
            using ReadOnlyDb source = ReadOnlyDb.Open(path);
            snapshot = FinancialSnapshot.Build(source);
        }
        catch (Exception refusal) when (refusal is FormatException or ArgumentOutOfRangeException or SqliteException)
        {
            problems.Add("the business totals cannot be read: " + refusal.Message);
            // Returning early still reports the row and table counts that were measured above. The
            // figures list stays empty because there is no snapshot to compare against.
            return new RestoreCheck(problems, db.Values.Sum(d => d.Rows), db.Count, figures);
        }

        foreach (var name in manifest.Figures.Keys.Union(snapshot.Figures.Keys).Order(StringComparer.Ordinal))
        {
            var cloud = manifest.Figures.TryGetValue(name, out var fromManifest);
            var here = snapshot.Figures.TryGetValue(name, out var measured);
            // Figures are compared as parsed decimals, not as text. "10.0" in the manifest
            // therefore matches a measured 10.
            var measuredText = here ? Dec.ToInvariant(measured) : "(none)";
            // A figure the manifest carries but THIS build no longer
            // computes (or the other way round) is a mismatch, not
            // something to skip — the two were written by one build and
            // read by this one, and a rename must not pass silently.
            var match = cloud && here
                        && decimal.TryParse(
                            fromManifest, NumberStyles.Number, CultureInfo.InvariantCulture, out var expected)
                        && expected == measured;
            // When the manifest text does not parse as a number, the Cloud column shows it exactly
            // as written, and Match stays false.
            figures.Add(new RestoreFigureLine(
                Key: name,
                Cloud: !cloud ? "(none)" : decimal.TryParse(fromManifest, NumberStyles.Number, CultureInfo.InvariantCulture, out var e)
                    ? Dec.ToInvariant(e) : fromManifest,
                Restored: measuredText,
                Matches: match));

            if (!match)
                problems.Add($"{name}: {(cloud ? fromManifest : "(none)")} in the cloud, {measuredText} in the file");
        }

        return new RestoreCheck(problems, db.Values.Sum(d => d.Rows), db.Count, figures);
    }

    /// <summary>A private, pool-less, read-only connection.</summary>
    internal static SqliteConnection OpenReadOnly(string path)
    {
        // A connection string with Pooling = false makes Dispose really close the file, rather
        // than returning the handle to a shared pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }
}

/// <summary>
/// What one file's verification produced.
/// </summary>
public sealed record RestoreCheck(
    IReadOnlyList<string> Problems,
    long Rows,
    int Tables,
    IReadOnlyList<RestoreFigureLine> Figures)
{
    /// <summary>True when the database may be installed.</summary>
    public bool Passed => Problems.Count == 0;
}

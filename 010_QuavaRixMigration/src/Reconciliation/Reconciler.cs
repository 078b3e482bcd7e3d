using QuavaRix.Backup;
using QuavaRix.Data;

namespace QuavaRix.Migration.Reconciliation;

/// <summary>
/// Captures the state of a database and compares a before with an after (<c>§12.1.27</c>). It is read-only on both sides: it opens its own command line, reads, and closes.
/// </summary>
public static class Reconciler
{
    /// <summary>The prefix the new world gives every one of its tables (<c>§10.9.3</c>). Every digest whose table begins with it is left out of a comparison.</summary>
    public const string V2Prefix = "v2_";

    /// <summary>Reads everything a comparison needs from one file.</summary>
    /// <param name="path">The database file of an existing SQLite system — <c>QuavaRixv2.db</c> in the field. The file is opened read-only.</param>
    /// <param name="fullIntegrityCheck">
    /// True to run a full <c>PRAGMA integrity_check</c>. False — the default — runs a quick one, the same default
    /// Backup Center uses: a quick check is the sound one when only the file's own structure is in question.
    /// </param>
    public static DatabaseState Capture(string path, bool fullIntegrityCheck = false)
    {
        // The verifier receives the v2_ prefix as its exclusion list for the integrity and digest
        // pass.
        DatabaseVerifier.Report report = DatabaseVerifier.Verify(path, fullIntegrityCheck, [V2Prefix]);
        using ReadOnlyDb db = ReadOnlyDb.Open(path);
        // This filter ignores case, so a table named V2_Device is dropped as well. Tables the
        // upgrade adds never count as differences.
        List<TableDigest.Result> digests = report.Digests.Where(d =>
            !d.Table.StartsWith(V2Prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        // The financial snapshot and data health are both read over the one read-only connection
        // opened above.
        return new DatabaseState(path, report.UserVersion, report.IntegrityResult, digests,
            FinancialSnapshot.Build(db), DataHealth.Check(db));
    }

    /// <summary>Table digests and financial figures, compared side by side.</summary>
    public static ReconciliationResult Compare(DatabaseState before, DatabaseState after) =>
        new(DatabaseVerifier.CompareDigests(before.Digests, after.Digests),
            before.Snapshot.DifferencesFrom(after.Snapshot));
}

/*
 * Immutable records describe a SQLite source's tables, indexes and schema rows, and a fingerprint
 * identifies the source file by content hash, byte length and user_version, joined into one key.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace QuavaRix.Migration.Move;

/// <summary>
/// RowidAlias is null for WITHOUT ROWID tables, for zero or composite keys, and when the key
/// column's declared type is anything but INTEGER, such as INT.
/// </summary>
public sealed record SourceTable(
    string Name, string Sql, IReadOnlyList<SourceColumn> Columns,
    bool Autoincrement, bool WithoutRowid, IReadOnlyList<SourceForeignKey> ForeignKeys,
    IReadOnlyList<SourceIndex> Indexes, long Rows)
{
    /// <summary>La columna que actúa de "rowid alias" (única PK declarada INTEGER).</summary>
    public SourceColumn? RowidAlias => WithoutRowid ? null
        : Columns.Count(c => c.PkIndex > 0) == 1
          && Columns.Single(c => c.PkIndex > 0) is { } t
          && string.Equals(t.Declared, "INTEGER", StringComparison.OrdinalIgnoreCase) ? t : null;
    /// <summary>
    /// Ordering by PkIndex makes composite keys follow key position, not column order.
    /// </summary>
    public IReadOnlyList<SourceColumn> PrimaryKey => Columns.Where(c => c.PkIndex > 0).OrderBy(c => c.PkIndex).ToList();
    /// <summary>
    /// Ordinal sorting keeps this list independent of culture.
    /// </summary>
    public IReadOnlyList<string> SortedNames => Columns.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
}

public sealed record SourceIndex(string Name, bool Unique, string Origin, IReadOnlyList<string> Columns, bool Partial, string Sql);
public sealed record MasterRow(string Type, string Name, string TblName, string Sql);

/// <summary>Huella canónica de la BD fuente (SHA-256 + tamaño + user_version).</summary>
public sealed record SourceFingerprint(string Sha256, long Bytes, long UserVersion)
{
    /// <summary>Huella del archivo en <paramref name="path"/>.</summary>
    public static SourceFingerprint Of(string path, long userVersion)
        => new(Sha256Of(path), new FileInfo(path).Length, userVersion);

    /// <summary>SHA-256 en streaming (búfer de 1 MB).</summary>
    public static string Sha256Of(string path)
    {
        // ReadWrite sharing lets hashing open a file that another process holds open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 1 << 20);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Invariant formatting makes keys like "hash:4096:3" come out the same in every culture.
    /// </summary>
    public string Key => $"{Sha256}:{Bytes.ToString(CultureInfo.InvariantCulture)}:{UserVersion.ToString(CultureInfo.InvariantCulture)}";
}

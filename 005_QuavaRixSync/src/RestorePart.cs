/*
 * Positional records holding per-table and per-part restore values, compared by value.
 */
namespace QuavaRix.Sync;

public sealed record RestoreTable(long Rows, string Digest);

public sealed record RestorePart(int N, long Bytes, string Sha256);

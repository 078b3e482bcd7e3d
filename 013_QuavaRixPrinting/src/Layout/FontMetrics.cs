using System.Buffers.Binary;
using System.Text;

namespace QuavaRix.Printing.Layout;

/// <summary>The character widths and line height of one TrueType font.</summary>
/// <remarks>
/// This reader reads only what measuring needs. It takes the em size from <c>head</c>, the ascent, descent and
/// long-metrics count from <c>hhea</c>, the glyph count from <c>maxp</c>, the advances from <c>hmtx</c> and the
/// encoding from the font's own Unicode <c>cmap</c>. It ignores every table it does not read.
/// </remarks>
public sealed class FontMetrics
{
    // code point to glyph index, nothing outside the Basic Multilingual Plane
    private readonly Dictionary<int, ushort> _glyphs;
    // advance width per glyph index, as the format gave it; not every glyph occupies a row of its own
    private readonly ushort[] _advances;

    /// <summary>The glyph index of <c>.notdef</c>.</summary>
    private const ushort NullGlyphIndex = 0;

    private FontMetrics(int unitsPerEm, int ascender, int descender,
        Dictionary<int, ushort> glyphs, ushort[] advances)
    {
        (UnitsPerEm, Ascender, Descender) = (unitsPerEm, ascender, descender);
        (_glyphs, _advances) = (glyphs, advances);
    }

    /// <summary>Font units per em.</summary>
    public int UnitsPerEm { get; }

    /// <summary>The typographic ascent, above the baseline, in font units.</summary>
    public int Ascender { get; }

    /// <summary>The typographic descent, below the baseline, in font units (negative).</summary>
    public int Descender { get; }

    /// <summary>The ascent as a fraction of an em.</summary>
    public double AscentEm => (double)Ascender / UnitsPerEm;

    /// <summary>One line's advance as a fraction of an em.</summary>
    public double LineHeightEm => (double)(Ascender - Descender) / UnitsPerEm;

    /// <summary>Whether the font maps this character to a glyph of its own.</summary>
    public bool HasGlyph(char c) => _glyphs.ContainsKey(c);

    /// <summary>The glyph for this character; unmapped characters take glyph 0, the <c>.notdef</c> box.</summary>
    public ushort GlyphIndex(char c) => _glyphs.GetValueOrDefault(c, NullGlyphIndex);

    /// <summary>
    /// How far the pen advances for this character, as a fraction of an em; glyphs in the tail of
    /// <c>hmtx</c> that had no row of their own keep the last advance the font declared.
    /// </summary>
    public double AdvanceEm(char c)
    {
        ushort glyph = GlyphIndex(c);
        // A glyph index at or past the array's end takes the last advance; an empty hmtx run would
        // leave the array empty and this would throw.
        ushort advance = glyph < _advances.Length ? _advances[glyph] : _advances[^1];
        return (double)advance / UnitsPerEm;
    }

    /// <summary>The measure of a line of text, in points.</summary>
    public double Measure(string text, double size, double letterSpacing = 0)
    {
        // The sum is in points despite the name: each advance is scaled by size before it is
        // added.
        double emWidth = 0;
        foreach (char c in text)
        {
            // Letter spacing is added after every character, the last included, so "ab" at 10 pt
            // with spacing 1 measures both advances plus 2 points.
            emWidth += AdvanceEm(c) * size + letterSpacing;
        }
        return emWidth;
    }

    /// <summary>Reads character widths and their encoding out of a TrueType file.</summary>
    public static FontMetrics Parse(byte[] ttf)
    {
        ArgumentNullException.ThrowIfNull(ttf);
        var tables = ReadTables(ttf);
        int head = Table(tables, "head");
        int hhea = Table(tables, "hhea");
        int hmtx = Table(tables, "hmtx");
        int maxp = Table(tables, "maxp");
        int cmap = Table(tables, "cmap");
        var span = ttf.AsSpan();
        // unitsPerEm is the divisor for every em fraction; a zero here would make every width and
        // line height infinite or NaN.
        int unitsPerEm = BinaryPrimitives.ReadUInt16BigEndian(span[(head + 18)..]);
        int ascender = BinaryPrimitives.ReadInt16BigEndian(span[(hhea + 4)..]);
        int descender = BinaryPrimitives.ReadInt16BigEndian(span[(hhea + 6)..]);
        int hmetrics = BinaryPrimitives.ReadUInt16BigEndian(span[(hhea + 34)..]);
        int glyphCount = BinaryPrimitives.ReadUInt16BigEndian(span[(maxp + 4)..]);
        // glyphs past the long run in this file share its final advance, as the format defines
        var advances = new ushort[Math.Max(glyphCount, hmetrics)];
        for (int i = 0; i < advances.Length; i++)
        {
            // Rows in hmtx are four bytes, an advance followed by a left side bearing, so row i's
            // advance sits at i * 4.
            advances[i] = i < hmetrics
                ? BinaryPrimitives.ReadUInt16BigEndian(span[(hmtx + (i * 4))..])
                : advances[hmetrics - 1];
        }
        return new FontMetrics(unitsPerEm, ascender, descender, ReadCmap(ttf, cmap), advances);
    }

    private static Dictionary<string, int> ReadTables(byte[] ttf)
    {
        var span = ttf.AsSpan();
        int count = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
        var tables = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            // The table directory starts after a 12-byte header, and each 16-byte record holds the
            // tag at 0 and the offset at 8.
            int record = 12 + (i * 16); // past the sfnt version and counts: tag, checksum, offset, length
            // A repeated tag keeps the offset of its last record.
            tables[Encoding.ASCII.GetString(ttf, record, 4)] = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(record + 8)..]);
        }
        return tables;
    }

    private static int Table(Dictionary<string, int> tables, string tag) =>
        tables.TryGetValue(tag, out int offset)
            ? offset
            : throw new InvalidDataException($"The font has no '{tag}' table.");

    // The Unicode subtable for the widest coverage: format 12 over format 4 (the BMP).
    private static Dictionary<int, ushort> ReadCmap(byte[] ttf, int cmap)
    {
        var span = ttf.AsSpan();
        int subtables = BinaryPrimitives.ReadUInt16BigEndian(span[(cmap + 2)..]);
        int best = -1, bestRank = int.MaxValue;
        for (int i = 0; i < subtables; i++)
        {
            int record = cmap + 4 + (i * 8); // skips the table version and count, then one record
            int platform = BinaryPrimitives.ReadUInt16BigEndian(span[record..]);
            int encoding = BinaryPrimitives.ReadUInt16BigEndian(span[(record + 2)..]);
            int offset = cmap + (int)BinaryPrimitives.ReadUInt32BigEndian(span[(record + 4)..]);
            int format = BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
            // Lower rank wins; a tie keeps the first subtable found, and unranked subtables are
            // never chosen.
            int rank = (platform, encoding, format) switch
            {
                (3, 10, 12) => 0,
                (3, 1, 4) => 1,
                (0, _, 4) => 2, // the Unicode platform, any encoding
                _ => int.MaxValue,
            };
            if (rank < bestRank)
            {
                (bestRank, best) = (rank, offset);
            }
        }
        if (best < 0)
        {
            throw new InvalidDataException("The font has no Unicode cmap.");
        }
        var map = new Dictionary<int, ushort>();
        if (BinaryPrimitives.ReadUInt16BigEndian(span[best..]) == 12)
        {
            uint groups = BinaryPrimitives.ReadUInt32BigEndian(span[(best + 12)..]);
            for (int i = 0; i < groups; i++)
            {
                int record = best + 16 + (i * 12); // skips format, length and language: 12 bytes per group
                uint first = BinaryPrimitives.ReadUInt32BigEndian(span[record..]);
                uint last = BinaryPrimitives.ReadUInt32BigEndian(span[(record + 4)..]);
                uint start = BinaryPrimitives.ReadUInt32BigEndian(span[(record + 8)..]);
                // Code points above the BMP are dropped because the map is keyed by single UTF-16
                // chars.
                for (uint c = first; c <= last && c <= 0xFFFF; c++)
                {
                    // Each group maps consecutively: with first 0x41 and start 36, 'C' gets glyph
                    // 38.
                    map[(int)c] = (ushort)(start + (c - first));
                }
            }
            return map;
        }
        // The header stores segCountX2, twice the segment count.
        int segments = BinaryPrimitives.ReadUInt16BigEndian(span[(best + 6)..]) / 2;
        int endCodes = best + 14;
        int startCodes = endCodes + (segments * 2) + 2; // a reserved pad separates the two arrays
        int deltas = startCodes + (segments * 2);
        int ranges = deltas + (segments * 2);
        for (int s = 0; s < segments; s++)
        {
            int end = BinaryPrimitives.ReadUInt16BigEndian(span[(endCodes + (s * 2))..]);
            int start = BinaryPrimitives.ReadUInt16BigEndian(span[(startCodes + (s * 2))..]);
            int delta = BinaryPrimitives.ReadInt16BigEndian(span[(deltas + (s * 2))..]);
            int offsetAt = ranges + (s * 2);
            int rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(span[offsetAt..]);
            // The 0xFFFF terminator segment is never mapped.
            for (int code = start; code <= end && code != 0xFFFF; code++)
            {
                int glyph;
                if (rangeOffset == 0)
                {
                    // Sums wrap modulo 65536, so a negative delta can map upward codes to low
                    // glyphs.
                    glyph = (code + delta) & 0xFFFF;
                }
                else
                {
                    // idRangeOffset counts bytes from its own slot, so the address is taken from
                    // offsetAt, not from the array start.
                    int at = offsetAt + rangeOffset + ((code - start) * 2);
                    glyph = BinaryPrimitives.ReadUInt16BigEndian(span[at..]);
                    if (glyph != 0)
                    {
                        glyph = (glyph + delta) & 0xFFFF;
                    }
                }
                // Glyph 0 is left out so HasGlyph reports only real glyphs.
                if (glyph != 0)
                {
                    map[code] = (ushort)glyph;
                }
            }
        }
        return map;
    }
}

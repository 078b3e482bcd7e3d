using System.Globalization;
using System.Security.Cryptography;

namespace QuavaRix.Core;

/// <summary>
/// A row's uuid derived from its table's generation seed and its local id, so it can be
/// recomputed anywhere without a lookup and read back into both parts. The seed (64 random
/// bits, 16 lowercase hex digits) fills the first half of the uuid, the id the second:
/// <c>ssssssss-ssss-ssss-iiii-iiiiiiiiiiii</c>.
/// </summary>
public static class DerivedUuid
{
    /// <summary>A fresh, unguessable generation seed.</summary>
    public static string NewSeed() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public static string Encode(string seed, long localId)
    {
        if (!IsSeed(seed))
            throw new FormatException($"'{seed}' is not an identity seed.");
        var s = seed.ToLowerInvariant();
        var id = unchecked((ulong)localId).ToString("x16", CultureInfo.InvariantCulture);
        return $"{s[..8]}-{s[8..12]}-{s[12..]}-{id[..4]}-{id[4..]}";
    }

    /// <summary>The seed and local id a uuid was encoded from; false for any other text.</summary>
    public static bool TryDecode(string? uuid, out string seed, out long localId)
    {
        seed = string.Empty;
        localId = 0;
        if (uuid is not { Length: 36 } || uuid[8] != '-' || uuid[13] != '-' || uuid[18] != '-' || uuid[23] != '-')
            return false;
        var hex = uuid.Replace("-", string.Empty, StringComparison.Ordinal);
        if (hex.Length != 32 || !IsSeed(hex[..16])
            || !ulong.TryParse(hex[16..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id))
            return false;
        seed = hex[..16].ToLowerInvariant();
        localId = unchecked((long)id);
        return true;
    }

    private static bool IsSeed(string? text) => text is { Length: 16 } && text.All(char.IsAsciiHexDigit);
}

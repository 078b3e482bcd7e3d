using System.Globalization;
using System.Security.Cryptography;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// A deterministic uuid for a v1 row: the uuid is taken from the row's table and id, so the same
/// row is the same uuid on every pc, a reinstall and a deployment, and no table of names is needed.
/// </summary>
public static class NamedUuid
{
    /// <summary>The name-based uuid for a v1 row. Stable across machines, replicas and runs.</summary>
    public static string Of(string table, long id)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(table);
        // The prefix and the invariant id make the name the same text on every machine, so the
        // same table and id always give the same uuid.
        var name = System.Text.Encoding.UTF8.GetBytes(
            "quavarix/" + table + "/" + id.ToString(CultureInfo.InvariantCulture));
        // The MD5 of the name, with the version 3 and variant bits set.
        var hash = MD5.HashData(name);
        // Top nibble of byte 6 set to 3 (name-based, MD5).
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        // Top two bits of byte 8 set to 10, the RFC 4122 variant.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // bigEndian keeps the bytes in hash order, so the text form matches the standard
        // name-based uuid layout rather than .NET's mixed-endian one.
        return new Guid(hash, bigEndian: true).ToString();
    }
}

namespace QuavaRix.Update.Signing;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
///     What an Ed25519 signature over a release vouches for: the file's product, version, name,
///     size and SHA-256 hash.
///
///     The statement is <b>what is signed</b> — six lines, in a fixed order, joined by a single
///     newline and encoded as UTF-8.
/// </summary>
public sealed partial record ReleaseStatement(string Product, string Version, string FileName, long Size, string Sha256)
{
    /// <summary>The first line of every statement.</summary>
    public const string Format = "quavarix-release/1";

    /// <summary>The product a release is for by default.</summary>
    public const string QuavaRixProduct = "quavarix";

    /// <summary>The product of the WhatsApp companion's releases, which are .zip files.</summary>
    public const string WhatsAppProduct = "quavarix-whatsapp";

    /// <summary>The bytes the signature covers.</summary>
    public byte[] ToSignedBytes()
    {
        ReadOnlySpan<string> lines =
        [
            Format,
            "product=" + Product,
            "version=" + Version,
            "file=" + FileName,
            "size=" + Size.ToString(CultureInfo.InvariantCulture),
            "sha256=" + Sha256,
        ];
        // The lines are joined with no trailing newline. Any change to the order, separators or
        // number format changes the signed bytes and invalidates existing signatures.
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }

    /// <summary>What is wrong with the statement, or nothing when it is as the format says.</summary>
    public string? Problem() => Problem(QuavaRixProduct);

    /// <summary>What is wrong with the statement, or nothing when it is as the format says.</summary>
    public string? Problem(string expectedProduct)
    {
        // The product must both match the caller's expectation and be one of the two known
        // products, so an unknown expected product is always rejected.
        if (Product != expectedProduct || expectedProduct is not (QuavaRixProduct or WhatsAppProduct))
            return $"the product is '{Product}', not '{expectedProduct}'";
        if (!IsVersion(Version)) return $"the version '{Version}' is not of the form 2.1.0";
        bool zip = Product == WhatsAppProduct;
        if (!(zip ? ZipNamePattern() : FileNamePattern()).IsMatch(FileName))
        {
            return $"the file name '{FileName}' is not a plain {(zip ? ".zip" : ".exe")} name";
        }

        if (Size <= 0) return "the size is not positive";
        return !Sha256Pattern().IsMatch(Sha256) ? "the SHA-256 is not 64 lowercase hex digits" : null;
    }

    /// <summary>Whether the text is a <b>Major.Minor.Build</b> version, with components of up to five digits.</summary>
    public static bool IsVersion(string? version) => version is not null && VersionPattern().IsMatch(version);

    [GeneratedRegex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// The name must start with a letter or digit and contain no path separators. That allows 1 to
    /// 100 characters before the extension, for example "QuavaRix-2.1.0.exe".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,99}\.exe$")]
    private static partial Regex FileNamePattern();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,99}\.zip$")]
    private static partial Regex ZipNamePattern();

    [GeneratedRegex(@"^[0-9a-f]{64}$")]
    private static partial Regex Sha256Pattern();

    /// <summary>Compares two <b>Major.Minor.Build</b> versions; negative when the first is the older.</summary>
    public static int CompareVersions(string a, string b)
    {
        string[] x = a.Split('.');
        string[] y = b.Split('.');
        for (int i = 0; i < 3; i++)
        {
            // Compares numerically, so "10" is newer than "9". Both versions must already pass
            // IsVersion, or the indexing or parsing throws.
            int r = long.Parse(x[i], CultureInfo.InvariantCulture).CompareTo(long.Parse(y[i], CultureInfo.InvariantCulture));
            if (r != 0) return r;
        }

        return 0;
    }

    /// <summary>Describes a file: its size and SHA-256, with the given version and name.</summary>
    public static ReleaseStatement ForFile(string path, string version, string? fileName = null, string product = QuavaRixProduct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string digest = Convert.ToHexStringLower(SHA256.HashData(stream));
        // The length is read after hashing, from the same open stream, so the size and digest
        // describe the same file.
        return new ReleaseStatement(product, version, fileName ?? Path.GetFileName(path), stream.Length, digest);
    }
}

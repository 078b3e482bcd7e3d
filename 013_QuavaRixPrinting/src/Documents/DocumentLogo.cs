using System.Reflection;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// Printing-side logo bytes for PDF reports, receipts, invoices and labels.
/// </summary>
public static class DocumentLogo
{
    /// <summary>
    /// The resource is read once, on first access, and then cached for the life of the process. A
    /// missing resource caches null, so every later call returns null as well.
    /// </summary>
    private static readonly Lazy<byte[]?> Bundled = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(
                "QuavaRix.Printing.Images.logo_mark.png");
        if (stream == null)
        {
            return null;
        }

        // The manifest stream is copied into memory so the bytes outlive the stream, which the
        // using statement disposes.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    });

    /// <summary>Bundled fallback — used when no shop logo is uploaded.</summary>
    public static byte[]? BundledMark => Bundled.Value;

    /// <summary>
    /// Whether a logo path points at an uploaded file on disk (otherwise the
    /// bundled fallback is used).
    /// </summary>
    public static bool UsesShopLogo(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path.Trim());

    /// <summary>
    /// The logo bytes for documents: shop upload when present and valid,
    /// otherwise the bundled mark.
    /// </summary>
    public static byte[]? Load(string? shopLogoPath)
    {
        // The path is trimmed here in the same way as in UsesShopLogo, so the check and the read
        // look at the same file.
        if (UsesShopLogo(shopLogoPath))
        {
            try
            {
                var bytes = File.ReadAllBytes(shopLogoPath!.Trim());
                // A file that reads but is not a supported image falls through to the bundled mark
                // rather than reaching the PDF renderer.
                if (ImageInfo.IsSupported(bytes))
                {
                    return bytes;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // This is reached when there is no path, the file is missing, it cannot be read, or the
        // format is unsupported. The result can still be null if the bundled resource is absent,
        // and LogoMark then draws the initial.
        return BundledMark;
    }
}

using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;

namespace QuavaRix.Printing.Layout;

/// <summary>
/// Where the printing layer gets its fonts: four Poppins weights, compiled into this dll and
/// unpacked, once, to a folder named for their own content.
/// </summary>
/// <remarks>
/// Measuring reads the embedded bytes directly; the unpacked files serve renderers that load a face from a path.
/// </remarks>
public static class PrintFonts
{
    private static readonly ConcurrentDictionary<FontFace, byte[]> Bytes = new();
    private static readonly ConcurrentDictionary<FontFace, FontMetrics> Metrics = new();
    private static readonly Lock FileGate = new();
    private static string? _folder, _root;
    private static IComplexText? _complex;

    /// <summary>The faces a document can draw, and the order of the resources inside the dll.</summary>
    public static IReadOnlyList<FontFace> Faces { get; } = [FontFace.Regular, FontFace.Medium, FontFace.SemiBold, FontFace.Bold];

    /// <summary>This face's file, named as it is inside the dll.</summary>
    public static string FileName(FontFace face) => face switch
    {
        FontFace.Medium => "Poppins-Medium.ttf",
        FontFace.SemiBold => "Poppins-SemiBold.ttf",
        FontFace.Bold => "Poppins-Bold.ttf",
        _ => "Poppins-Regular.ttf",
    };

    /// <summary>The bytes compiled into the dll.</summary>
    public static byte[] Data(FontFace face) => Bytes.GetOrAdd(face, f =>
    {
        string name = "QuavaRix.Printing.Fonts." + FileName(f);
        using Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"The embedded font {name} is missing.");
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return copy.ToArray();
    });

    /// <summary>The widths of this face, parsed once per process.</summary>
    public static FontMetrics For(FontFace face) => Metrics.GetOrAdd(face, static f => FontMetrics.Parse(Data(f)));

    /// <summary>The complex shaper in use; <see langword="null"/> when none is installed.</summary>
    /// <remarks>
    /// A shaper scoped to the current async flow with <see cref="Shaping{T}"/> takes precedence over the one
    /// installed process wide.
    /// </remarks>
    public static IComplexText? Complex
    {
        // A scoped shaper from Shaping wins over the process-wide one.
        get => ScopedComplex.Value ?? _complex;
        set => _complex = value;
    }

    /// <summary>The one text measure every consumer goes through: the shaper for text that needs shaping,
    /// <c>cmap</c> advances for everything else.</summary>
    public static double Measure(string text, TextStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        IComplexText? shaper = Complex;
        // Text with no Arabic-block characters stays on the cmap advances even when a shaper is
        // installed.
        return shaper is null || !NeedsShaping(text) ? For(style.Face).Measure(text, style.Size, style.LetterSpacing) : shaper.Measure(text, style);
    }

    /// <summary>
    /// Whether a string needs the complex shaper: any code point from the Arabic, Arabic Supplement or Arabic
    /// Presentation Forms blocks.
    /// </summary>
    public static bool NeedsShaping(string? text)
    {
        string value = text ?? string.Empty;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Checks single UTF-16 units, so characters outside the BMP never count as needing
            // shaping.
            if (c is (>= '\u0600' and <= '\u06FF') or (>= '\u0750' and <= '\u077F')
                or (>= '\uFB50' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Runs <paramref name="work"/> with <paramref name="shaper"/> as the complex shaper for this async
    /// flow only, restoring the previous one whatever <paramref name="work"/> throws.</summary>
    /// <remarks>
    /// <see cref="AsyncLocal{T}"/> keeps the scoped shaper from leaking into other flows.
    /// </remarks>
    public static T Shaping<T>(IComplexText shaper, Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(shaper);
        ArgumentNullException.ThrowIfNull(work);
        // The previous value is saved so nested Shaping calls restore the outer shaper rather than
        // clearing it.
        IComplexText? previous = ScopedComplex.Value;
        ScopedComplex.Value = shaper;
        try
        {
            return work();
        }
        finally
        {
            ScopedComplex.Value = previous;
        }
    }

    private static readonly AsyncLocal<IComplexText?> ScopedComplex = new();

    /// <summary>This face on this machine, as a file path.</summary>
    /// <remarks>
    /// One folder per content hash under the user's temp area. The files are written to a sibling and moved into
    /// place by rename, so no reader ever sees a partial face.
    /// </remarks>
    public static string FilePath(FontFace face)
    {
        using (FileGate.EnterScope())
        {
            // The folder is computed once per root; UseRoot resets it, so the next call hashes and
            // writes again.
            if (_folder is null)
            {
                using SHA256 sha = SHA256.Create();
                foreach (FontFace one in Faces)
                {
                    byte[] bytes = Data(one);
                    // Hashing all faces in Faces order means any change to any face moves every
                    // face to a new folder.
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                sha.TransformFinalBlock([], 0, 0);
                // Sixteen hex characters, the first 64 bits of the hash, name the folder.
                string content = Convert.ToHexString(sha.Hash!)[..16];
                string folder = Path.Combine(_root ?? Path.Combine(Path.GetTempPath(), "QuavaRix", "print-fonts"), content);
                Directory.CreateDirectory(folder);
                foreach (FontFace one in Faces)
                {
                    WriteOnce(Path.Combine(folder, FileName(one)), Data(one));
                }
                _folder = folder;
            }
            return Path.Combine(_folder, FileName(face));
        }
    }

    internal static void UseRoot(string root)
    {
        using (FileGate.EnterScope())
        {
            _root = root;
            _folder = null;
        }
    }

    // An existing file of the right size is someone else's finished write and ours is discarded; a write that fails
    // where another process's has already landed still finds the whole face at the path.
    private static void WriteOnce(string path, byte[] data)
    {
        // Only the length is compared, so a same-size file with other content is kept as it is.
        if (File.Exists(path) && new FileInfo(path).Length == data.Length)
        {
            return;
        }
        // A unique staging name lets concurrent processes write side by side without touching each
        // other's files.
        string staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(staging, data);
        try
        {
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failed staging file is removed; the error surfaces only when no face exists at
            // the path.
            File.Delete(staging);
            if (!File.Exists(path))
            {
                throw;
            }
        }
    }

    /// <summary>A fresh copy of this face in a folder of its own, outside the shared extract.</summary>
    public static string FreshCopy(FontFace face)
    {
        // Each call makes a new folder and never reuses or removes it.
        string folder = Path.Combine(Path.GetTempPath(), "QuavaRix", "print-fonts", "retry-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, FileName(face));
        File.WriteAllBytes(path, Data(face));
        return path;
    }
}

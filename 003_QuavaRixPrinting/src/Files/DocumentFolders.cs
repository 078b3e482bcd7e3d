using System.IO;
using QuavaRix.Domain.Banking;
using QuavaRix.Legacy;

namespace QuavaRix.Printing.Files;

/// <summary>
/// Where the shop's documents live (<c>PathService</c> in
/// <c>screen_saved_bills.dart</c>).
/// </summary>
public sealed partial class DocumentFolders
{
    private readonly LegacyPaths _paths;

    public DocumentFolders(LegacyPaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    /// <summary>The legacy product's folders, under the signed-in user's profile.</summary>
    public static DocumentFolders ForCurrentUser() =>
        new(LegacyPaths.ForCurrentUser(LegacyProduct.Main));

    /// <summary>Saved bills — one PDF per invoice.</summary>
    public string InvoicesFolder => _paths.InvoicesFolder;

    /// <summary>Bank statements — one PDF per bank account per day.</summary>
    public string StatementsFolder => _paths.StatementsFolder;

    /// <summary>
    /// A file name safe on every file system and identical on every OS
    /// (<c>_safeFileName</c>).
    /// </summary>
    public static string Safe(string name) => Forbidden().Replace(name ?? string.Empty, "-");

    /// <summary>The path of the invoice's PDF.</summary>
    public string InvoicePath(string invoiceNumber) =>
        System.IO.Path.Combine(InvoicesFolder, Safe(invoiceNumber) + ".pdf");

    /// <summary>The path of a bank statement for one day.</summary>
    public string BankStatementPath(BankAccount account, DateTime savedOn)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Trim runs after substitution, so spaces around a blank bank name or title do not end up
        // in the file name.
        var name = Safe($"{account.BankName} {account.AccountTitle}").Trim();
        // Invariant culture keeps the date as, for example, "2024-03-05" under any regional
        // setting. A second save on the same day replaces that day's file.
        return System.IO.Path.Combine(StatementsFolder, $"{name} {savedOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}.pdf");
    }

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> — through a
    /// temporary file and a replace, so a printer holding the old PDF open never
    /// leaves a half-written one behind (BR-38, BR-70).
    /// </summary>
    public static string Save(string path, byte[] content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(content);

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // A random 8-hex suffix next to the target keeps two concurrent saves of the same path
        // from sharing one temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllBytes(temp, content);
        // The replace happens only after the write has finished, so the target never holds a
        // partly written PDF; a failed write leaves the temp file behind.
        File.Move(temp, path, overwrite: true);
        return path;
    }

    /// <summary>The message after a statement is built (<c>_saveStatement</c>).</summary>
    public static string StatementSaved(string path) => "Statement saved to " + path;

    /// <summary>The message when a statement could not be built.</summary>
    public static string StatementFailed(Exception e) => "Could not build the statement: " + e?.Message;

    /// <summary>The characters Windows does not accept in a file name.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[\\/:*?""<>|]")]
    private static partial System.Text.RegularExpressions.Regex Forbidden();
}

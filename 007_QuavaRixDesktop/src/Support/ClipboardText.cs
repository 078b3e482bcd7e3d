using System.Windows;

namespace QuavaRix.Desktop.Support;

/// <summary>
/// Puts text on the clipboard, retrying a few times while somebody else holds it.
/// </summary>
/// <remarks>
/// Windows has a single clipboard, and anything can open it at any moment - so a copy attempt
/// can find it busy.
/// </remarks>
public static class ClipboardText
{
    /// <summary>How many times to try.</summary>
    private const int Attempts = 5;

    /// <summary>Put <paramref name="text"/> on the clipboard. Returns false if it would not open.</summary>
    public static bool TryCopy(string? text)
    {
        // Null or empty text counts as a failed copy, and the clipboard is left untouched.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                // copy: true keeps the text on the clipboard after this program exits.
                System.Windows.Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Another process has the clipboard open. Give it a moment rather than failing
                // the copy outright.
                Thread.Sleep(30);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // COMException derives from ExternalException, so this catches the other external
                // failures; both wait 30 ms, so five attempts fail within about 150 ms.
                Thread.Sleep(30);
            }
        }

        return false;
    }
}

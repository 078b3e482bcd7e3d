namespace QuavaRix.Desktop.ViewModels.Admin;

/// <summary>
/// Opens and saves file dialogs. The production implementation wraps the Windows dialog; the
/// interface leaves room for a fake in UI tests.
/// </summary>
public interface IFileDialogs
{
    /// <summary>Ask for a file to open, or null if the user cancelled.</summary>
    string? OpenFile(string title, string filter);

    /// <summary>Ask for a destination and return the chosen name, or null if the user cancelled.</summary>
    string? SaveFile(string title, string suggestedName, string filter);
}

/// <summary>
/// The production dialogs, built on the classic Windows file dialog.
/// </summary>
public sealed class WindowsFileDialogs : IFileDialogs
{
    /// <inheritdoc />
    public string? OpenFile(string title, string filter)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // Cancel, or a closed dialog, gives null; ShowDialog returns a bool? that is true only
        // when the user picks a file.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public string? SaveFile(string title, string suggestedName, string filter)
    {
        // OverwritePrompt lets Windows ask before an existing file is replaced, so callers may
        // overwrite without asking again.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            FileName = suggestedName,
            Filter = filter,
            AddExtension = true,
            OverwritePrompt = true,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}

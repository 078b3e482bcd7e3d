using System.Text.Json;

namespace QuavaRix.Update.PrintHelper;

/// <summary>Where the paired browsers are remembered, as a JSON file on the PC.</summary>
public sealed class FilePrintHelperStore : IPrintHelperStore
{
    private readonly string _path;

    public FilePrintHelperStore(string path) => _path = path;

    public PrintHelperState Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new PrintHelperState();
            }
            // A file holding the JSON literal null loads as an empty state instead of null.
            return JsonSerializer.Deserialize(File.ReadAllText(_path), PrintHelperJson.Default.PrintHelperState)
                   ?? new PrintHelperState();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged file is not a fault of the helper. The browsers would pair again.
            return new PrintHelperState();
        }
    }

    public void Save(PrintHelperState state)
    {
        // The parent directory is created first because the temporary file is written next to the
        // target.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a temporary file and moving it over the target means a crash mid-write leaves
        // the old file whole rather than a half-written one.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, PrintHelperJson.Default.PrintHelperState));
        // With overwrite the move replaces an existing file; without it the second save would
        // throw.
        File.Move(temp, _path, overwrite: true);
    }
}

/// <summary>An in-memory store for the tests.</summary>
public sealed class MemoryPrintHelperStore : IPrintHelperStore
{
    public PrintHelperState State { get; private set; } = new();

    public int Saves { get; private set; }

    public PrintHelperState Load() => State;

    public void Save(PrintHelperState state)
    {
        State = state;
        Saves++;
    }
}

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The launch switches, read once at start-up (<see cref="Parse"/>). Unknown switches are ignored,
/// so a launcher passing one this version does not know still starts the app.
/// </summary>
public sealed record LaunchOptions
{
    /// <summary>No switches: the shop on this PC, as the user would start it.</summary>
    public static LaunchOptions Default { get; } = new();

    /// <summary><c>--multi-counter</c>: run the Multi-Counter edition whatever is on the PC.</summary>
    public bool MultiCounter { get; init; }

    /// <summary><c>--data-root &lt;folder&gt;</c>: read and write every file under this folder instead of the
    /// signed-in user's profile (a test or a second shop on a developer's PC).</summary>
    public string? DataRoot { get; init; }

    /// <summary><c>--setup</c>: ask which shop and which role this PC has, even when both are known.</summary>
    public bool Setup { get; init; }

    /// <summary><c>--design</c>: design runs, with nothing read from or written to a database.</summary>
    public bool Design { get; init; }

    /// <summary><c>--snapshot</c>: a read-only copy of the shop, opened to look at; no sync, no update status.</summary>
    public bool IsSnapshot { get; init; }

    public static LaunchOptions Parse(IReadOnlyList<string> args)
    {
        var options = Default;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i].Trim();
            // "--data-root=C:\x" and "--data-root C:\x" are both taken.
            var at = arg.IndexOf('=');
            var name = (at > 0 ? arg[..at] : arg).ToLowerInvariant();
            string? Value() => at > 0 ? arg[(at + 1)..] : i + 1 < args.Count ? args[++i] : null;
            switch (name)
            {
                case "--multi-counter": options = options with { MultiCounter = true }; break;
                case "--setup": options = options with { Setup = true }; break;
                case "--design": options = options with { Design = true }; break;
                case "--snapshot": options = options with { IsSnapshot = true }; break;
                case "--data-root":
                    var root = Value();
                    if (!string.IsNullOrWhiteSpace(root)) options = options with { DataRoot = Path.GetFullPath(root.Trim('"')) };
                    break;
            }
        }
        return options;
    }
}

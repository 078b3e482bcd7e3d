using System.Text.Json;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// Where the agent keeps what it knows and says.
/// </summary>
public sealed record WhatsAppPaths(string Root)
{
    /// <summary>
    /// CommonApplicationData gives one root per machine rather than per user, so every account on
    /// the till shares the same consent, session and queue.
    /// </summary>
    public static WhatsAppPaths ForMachine() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuavaRix", "whatsapp"));

    /// <summary>
    /// Inside Root, so the agent's one ACL covers every secret in it.
    /// </summary>
    public string Private => Path.Combine(Root, "private");
    /// <summary>
    /// Settings sit under Private, so the consent record falls under the same ACL as the other
    /// secrets.
    /// </summary>
    public string SettingsFile => Path.Combine(Private, "settings.json");
    public string Downloads => Path.Combine(Private, "downloads");

    /// <summary>
    /// One directory per component version, so a new framework drop is a new
    /// directory and an older agent keeps seeing the set it was built against.
    /// </summary>
    public string Components => Path.Combine(Root, "component");
    /// <summary>
    /// The version string becomes a directory name as given; Components is the only place it is
    /// joined.
    /// </summary>
    public string Component(string version) => Path.Combine(Components, version);

    /// <summary>Chromium's own session data — profile, cookies, service worker.</summary>
    public string Session => Path.Combine(Root, "session");

    /// <summary>
    /// Kept apart from Outgoing because state must survive a clear-out of rendered files.
    /// </summary>
    public string State => Path.Combine(Root, "state");

    /// <summary>
    /// Rendered files on their way out. Disposable, unlike the state.
    /// </summary>
    public string Outgoing => Path.Combine(Root, "outgoing");

    /// <summary>
    /// Temp and Logs sit under Root, beside the other data rather than in the user's temp folder.
    /// </summary>
    public string Temp => Path.Combine(Root, "tmp");
    public string Logs => Path.Combine(Root, "logs");
    public string AgentLog => Path.Combine(Logs, "agent.log");
}

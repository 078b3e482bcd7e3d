namespace QuavaRix.Update.WhatsApp;

/// <summary>How to launch the agent: the Node runtime, its script, where it runs, its environment and its log.</summary>
public sealed record AgentStart(
    string NodePath,
    string ScriptPath,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> Environment,
    string LogFile);

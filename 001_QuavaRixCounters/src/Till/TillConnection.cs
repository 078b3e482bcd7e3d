using System.Text.Json.Nodes;

namespace QuavaRix.Counters.Till;

/// <summary>The secrets a till needs to reach and be believed by the main counter.</summary>
public sealed record TillConnection(
    string Host,
    int Port,
    string Fingerprint,
    string Token,
    string MachineId,
    string AppVersion,
    int CompatLevel);

namespace QuavaRix.Counters.Host;

/// <summary>The bundle the counters admin serves for one OS. No mode,
/// no version, no structural signature — anything a crafted MainCounterRelease.json says is ignored
/// wherever this travels: the counter re-reads both from the SIGNED file inside the zip.</summary>
public sealed record MainCounterRelease(string Version, string SignedReleaseJson, string Notes, long Size);

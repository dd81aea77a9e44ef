namespace ZentaLio;

/// <summary>
/// Root, entry point, version and manifest id of one installation.
/// </summary>
public sealed record Installed(string Root, string EntryPoint, string Version, string ManifestId);

/// <summary>Current and previous installations with the highest manifest sequence seen.</summary>
public sealed record InstallState(Installed? Current, Installed? Previous, long HighestSequence, string HighestId);

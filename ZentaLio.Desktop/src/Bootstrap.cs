namespace ZentaLio.Desktop;

/// <summary>
/// Launcher metadata: feed address and trust material.
/// </summary>
public sealed record Bootstrap(string Feed, Trust Trust);

/*
 * Plain data records describing a release, its signed envelope, a verified result and a trusted
 * public key; they hold values only and contain no logic.
 */
namespace ZentaLio;

/// <summary>
/// Record equality compares Notes and Files by reference, not by contents, and Files stays a
/// mutable list even though the properties are init-only.
/// </summary>
public sealed record Release(int Format, string Product,
                             string Platform, string Version, long Sequence,
                             string MinimumLauncher,
                             DateTimeOffset Published,
                             DateTimeOffset Expires, string EntryPoint,
                             string[] Notes, List<GameFile> Files);

public sealed record SignedRelease(string KeyId, string Payload,
                                   string Signature);

public sealed record VerifiedRelease(Release Release, byte[] Envelope, string Id);

public sealed record Trust(string KeyId, string PublicKeyPem);

using System.Security.Cryptography;
using System.Text.Json;

namespace ZentaLio;

/// <summary>The JSON form of every file, hashes, and the check of a signed release.</summary>
public static class Wire
{
    /// <summary>
    /// One options object serves both directions. Indentation cannot break verification, because
    /// the signature covers the payload bytes exactly as they were signed.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    static readonly Version Launcher = new(1, 0, 0);

    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T Decode<T>(byte[] bytes)
    {
        // A document that is just the JSON null deserializes to null and is reported as an empty
        // file, so callers never get a null back.
        try { return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("The file is empty."); }
        catch (JsonException e) { throw new InvalidDataException("The file is damaged: " + e.Message, e); }
    }

    public static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static async Task<string> HashFile(string path, CancellationToken token)
    {
        // The 64 KiB buffer and async flag let large game files hash without blocking the caller's
        // thread.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token));
    }

    public static VerifiedRelease Verify(byte[] envelope, Trust trust, string platform, long minimumSequence, bool installed)
    {
        var signed = Decode<SignedRelease>(envelope);
        // An unknown key id is refused before any base64 or PEM parsing is attempted.
        if (signed.KeyId != trust.KeyId) throw new InvalidDataException("The update was signed with an unknown key.");
        byte[] payload;
        bool valid;
        try
        {
            payload = Convert.FromBase64String(signed.Payload);
            using var key = ECDsa.Create();
            key.ImportFromPem(trust.PublicKeyPem);
            valid = key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("The update signature could not be read.", e);
        }
        if (!valid) throw new InvalidDataException("The update signature is not valid.");
        // The payload is parsed only after its signature holds, so unsigned JSON never reaches the
        // Release checks.
        var release = Decode<Release>(payload);
        if (release.Format != 1 || release.Product != "Velvotra") throw new InvalidDataException("The update is not a Velvotra release this launcher understands.");
        if (release.Platform != platform) throw new InvalidDataException($"The update is for {release.Platform}, not {platform}.");
        // An equal sequence is accepted and a lower one is refused. For example, a floor of 2
        // refuses sequence 1.
        if (release.Sequence < minimumSequence) throw new InvalidDataException("The update is older than a release already seen. Your game was kept.");
        // A MinimumLauncher that does not parse counts as needing a newer launcher.
        if (!Version.TryParse(release.MinimumLauncher, out var needed) || needed > Launcher) throw new InvalidDataException("This update needs a newer launcher.");
        // Expiry is enforced only when `installed` is false; with `installed` true, an expired
        // release still verifies.
        if (!installed && release.Expires <= DateTimeOffset.UtcNow) throw new InvalidDataException("The update description has expired. Try again later.");
        Paths.Validate(release.EntryPoint);
        foreach (var file in release.Files) Paths.Validate(file.Path);
        // The id is the hash of the signed payload, not of the envelope.
        return new(release, envelope, Hash(payload));
    }
}

// Stand-in for the launcher's update host (an HTTPS static file server), which can't be had here.
// `publish` signs a game folder as a chunked release in a feed folder; `serve` serves that feed on
// 127.0.0.1 over plain HTTP, which the launcher accepts only with --test-config.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using ZentaLio;

public static class FeedHost
{
    const int ChunkSize = 4 * 1024 * 1024;

    public static async Task<int> Main(string[] args)
    {
        if (args is ["publish", var game, var feed, var version, var sequence, var port, ..])
        {
            string[] notes = args.Length < 7 ? [$"Velvotra {version}"] : File.Exists(args[6]) ? File.ReadAllText(args[6]).Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [args[6]];
            await Publish(game, feed, version, long.Parse(sequence), int.Parse(port), notes);
            Console.WriteLine($"Published {version} (sequence {sequence}). Start the launcher with --test-config {Path.GetFullPath(Path.Combine(feed, "test-config.json"))}");
            return 0;
        }
        if (args is ["serve", var folder, var listen])
        {
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            Console.WriteLine($"Serving {folder} on http://127.0.0.1:{listen}/ until Ctrl+C.");
            await Serve(folder, int.Parse(listen), stop.Token);
            return 0;
        }
        Console.Error.WriteLine("usage: FeedHost publish <game folder> <feed folder> <version> <sequence> <port> [notes text or file]\n       FeedHost serve <feed folder> <port>");
        return 2;
    }

    /// <summary>The feed's signing key, made on the first publish and kept in the feed folder.</summary>
    static ECDsa Key(string feed)
    {
        string path = Path.Combine(feed, "signing-key.pem");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
        else { Directory.CreateDirectory(feed); File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem()); }
        return key;
    }

    static Trust TrustOf(ECDsa key) => new(Wire.Hash(key.ExportSubjectPublicKeyInfo())[..16], key.ExportSubjectPublicKeyInfoPem());

    public static Trust Trust(string feed)
    {
        using var key = Key(feed);
        return TrustOf(key);
    }

    public static byte[] Sign(Release release, string feed)
    {
        using var key = Key(feed);
        byte[] payload = Wire.Encode(release);
        return Wire.Encode(new SignedRelease(TrustOf(key).KeyId, Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))));
    }

    public static async Task<Release> Publish(string game, string feed, string version, long sequence, int port, string[] notes)
    {
        Directory.CreateDirectory(Path.Combine(feed, "chunks"));
        var files = new List<GameFile>();
        foreach (string path in Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var chunks = new List<Chunk>();
            using (var input = File.OpenRead(path))
            {
                var buffer = new byte[ChunkSize];
                int read;
                while ((read = input.ReadAtLeast(buffer, buffer.Length, false)) > 0)
                {
                    using var packed = new MemoryStream();
                    using (var brotli = new BrotliStream(packed, CompressionLevel.Optimal, true)) brotli.Write(buffer, 0, read);
                    byte[] bytes = packed.ToArray();
                    string name = Wire.Hash(bytes);
                    File.WriteAllBytes(Path.Combine(feed, "chunks", name), bytes);
                    chunks.Add(new(Wire.Hash(buffer.AsSpan(0, read)), read, name, bytes.Length));
                }
            }
            bool executable = !OperatingSystem.IsWindows() && File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute);
            files.Add(new(Path.GetRelativePath(game, path).Replace('\\', '/'), new FileInfo(path).Length, await Wire.HashFile(path, CancellationToken.None), executable, chunks));
        }
        var now = DateTimeOffset.UtcNow;
        var release = new Release(1, "Velvotra", Paths.Platform, version, sequence, "1.0.0", now, now.AddDays(42), "Velvotra.sh", notes, files);
        string manifest = Path.Combine(feed, "channels", "beta", Paths.Platform + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        File.WriteAllBytes(manifest, Sign(release, feed));
        File.WriteAllBytes(Path.Combine(feed, "test-config.json"), Wire.Encode(new { Feed = $"http://127.0.0.1:{port}/", Trust = Trust(feed) }));
        return release;
    }

    /// <summary>Serves channels/ and chunks/ of the feed folder; a "Range: bytes=N-" request is answered 206.</summary>
    public static async Task Serve(string feed, int port, CancellationToken token)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var stop = token.Register(listener.Stop);
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (token.IsCancellationRequested) { break; }
            _ = Task.Run(() => Answer(feed, context));
        }
    }

    static async Task Answer(string feed, HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            string path = Paths.Under(feed, relative);
            if (!(relative.StartsWith("channels/") || relative.StartsWith("chunks/")) || !File.Exists(path)) { response.StatusCode = 404; return; }
            byte[] bytes = await File.ReadAllBytesAsync(path);
            long start = 0;
            string? range = context.Request.Headers["Range"];
            if (range is not null && (!range.StartsWith("bytes=") || !range.EndsWith('-') || !long.TryParse(range[6..^1], out start) || start >= bytes.Length))
            {
                response.StatusCode = 416;
                return;
            }
            if (range is not null)
            {
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{bytes.Length - 1}/{bytes.Length}");
            }
            response.ContentLength64 = bytes.Length - start;
            await response.OutputStream.WriteAsync(bytes.AsMemory((int)start));
        }
        catch (InvalidDataException) { response.StatusCode = 404; }
        catch (Exception) { }
        finally { try { response.Close(); } catch (Exception) { } }
    }
}

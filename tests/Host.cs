using System.Net;
using System.Net.Sockets;
using ZentaLio;

namespace ZentaLio.Tests;

/// <summary>A game folder, its feed served by the stand-in host on a free loopback port, and a launcher folder.</summary>
sealed class Host : IDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly int port;
    public string Dir { get; } = Directory.CreateTempSubdirectory("zentalio").FullName;
    public string Game => Path.Combine(Dir, "source");
    public string Feed => Path.Combine(Dir, "feed");
    public Uri Uri => new($"http://127.0.0.1:{port}/");
    /// <summary>
    /// `new Download()` refuses the loopback http address (RuleTests), so the `true` is what lets
    /// this host be reached.
    /// </summary>
    public Download Download { get; } = new(true);

    public Host()
    {
        Directory.CreateDirectory(Path.Combine(Game, "data"));
        File.WriteAllText(Path.Combine(Game, "Velvotra.sh"), "#!/bin/sh\necho started > started.txt\n");
        // Mode 0755 gives the owner execute, so Publish marks the entry point executable.
        File.SetUnixFileMode(Path.Combine(Game, "Velvotra.sh"), (UnixFileMode)0b111_101_101);
        // 5 MiB is more than one 4 MiB publish chunk, so big.pak always splits into two chunks (4
        // MiB + 1 MiB).
        var big = new byte[5 * 1024 * 1024];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(Game, "data", "big.pak"), big);
        File.WriteAllText(Path.Combine(Game, "data", "version.txt"), "1");
        // Port 0 lets the OS choose a free loopback port, which is read back and then released for
        // the feed host.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The host runs unawaited and stops when Dispose cancels the token.
        _ = FeedHost.Serve(Feed, port, stop.Token);
    }

    public Task<Release> Publish(string version, long sequence) => FeedHost.Publish(Game, Feed, version, sequence, port, ["Notes for " + version]);

    /// <summary>Changes one small file of the game and publishes it again.</summary>
    public Task<Release> Republish(string version, long sequence)
    {
        File.WriteAllText(Path.Combine(Game, "data", "version.txt"), version);
        return Publish(version, sequence);
    }

    public Installation Launcher(Func<bool>? running = null) => new(Path.Combine(Dir, "launcher"), FeedHost.Trust(Feed), Paths.Platform, running ?? (() => false));

    /// <summary>Check and Apply as the window runs them; returns the bytes downloaded.</summary>
    public async Task<long> Install(Installation installation, Action<UpdateProgress>? report = null, CancellationToken token = default)
    {
        var release = await installation.Check(Uri, Download, token);
        long received = 0;
        // Only the last report counts, so `received` ends as the final Downloaded total.
        await installation.Apply(release, Uri, Download, new InlineProgress<UpdateProgress>(p => { received = p.Downloaded; report?.Invoke(p); }), token);
        return received;
    }

    public void Dispose()
    {
        // Cancel the host before deleting the folder it serves.
        stop.Cancel();
        Download.Dispose();
        Directory.Delete(Dir, true);
    }
}

using System.Net;
using System.Text;
using ZentaLio;

namespace ZentaLio.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public sealed class RuleTests : IDisposable
{
    readonly Host host = new();

    public void Dispose() => host.Dispose();

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    [Fact]
    public async Task Verify_refuses_a_bad_signature_a_wrong_key_platform_or_sequence_an_expiry_and_unsafe_paths()
    {
        var release = await host.Publish("1.0", 1);
        var trust = FeedHost.Trust(host.Feed);
        void Refused(byte[] envelope, Trust with, long floor = 0) => Assert.Throws<InvalidDataException>(() => Wire.Verify(envelope, with, Paths.Platform, floor, true));
        byte[] good = FeedHost.Sign(release, host.Feed);
        var signed = Wire.Decode<SignedRelease>(good);
        // The payload is swapped while the old signature is kept, so the signature check must
        // fail.
        Refused(Wire.Encode(signed with { Payload = Convert.ToBase64String(Wire.Encode(release with { Version = "9.9" })) }), trust);
        Refused(good, trust with { KeyId = "other" });
        Refused(FeedHost.Sign(release with { Platform = "osx-arm64" }, host.Feed), trust);
        // A floor of 2 is above the published sequence 1.
        Refused(good, trust, 2);
        // Unsafe paths are re-signed with the feed key, so it is the path check that refuses them,
        // not the signature.
        Refused(FeedHost.Sign(release with { EntryPoint = "../Velvotra.sh" }, host.Feed), trust);
        Refused(FeedHost.Sign(release with { Files = [release.Files[0] with { Path = "/etc/passwd" }] }, host.Feed), trust);
        byte[] expired = FeedHost.Sign(release with { Expires = DateTimeOffset.UtcNow.AddDays(-1) }, host.Feed);
        // An expired release is refused for a new install but still verifies when `installed` is
        // true.
        Assert.Throws<InvalidDataException>(() => Wire.Verify(expired, trust, Paths.Platform, 0, false));
        Assert.Equal("1.0", Wire.Verify(expired, trust, Paths.Platform, 0, true).Release.Version);
    }

    [Fact]
    public async Task Check_refuses_a_release_number_reused_for_other_files()
    {
        await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        await host.Install(launcher);
        // Sequence 1 is reused with different files, and Check refuses it.
        await host.Republish("1.0b", 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => launcher.Check(host.Uri, host.Download, default));
    }

    [Fact]
    public async Task Download_needs_https_off_loopback_and_limits_redirects_and_manifest_size()
    {
        Assert.Throws<InvalidDataException>(() => host.Download.ValidateUri(new("http://example.com/")));
        Assert.Throws<InvalidDataException>(() => new Download().ValidateUri(host.Uri));
        int hops = 0;
        using var redirects = new Download(false, new Handler(r => { hops++; return new(HttpStatusCode.Found) { Headers = { Location = new("/next", UriKind.Relative) } }; }));
        await Assert.ThrowsAsync<IOException>(() => redirects.Manifest(new("https://feed.test/a.json"), default));
        // Exactly five redirects are followed before the manifest request fails.
        Assert.Equal(5, hops);
        // One byte over the 16 MiB manifest limit.
        using var large = new Download(false, new Handler(r => new(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[16 * 1024 * 1024 + 1]) }));
        await Assert.ThrowsAsync<InvalidDataException>(() => large.Manifest(new("https://feed.test/a.json"), default));
    }

    [Fact]
    public async Task A_tampered_chunk_fails_the_install_and_keeps_the_state()
    {
        var release = await host.Publish("1.0", 1);
        // Chunks are stored under their DownloadHash, so this overwrites the first chunk in place.
        File.WriteAllBytes(Path.Combine(host.Feed, "chunks", release.Files[0].Chunks[0].DownloadHash), Encoding.UTF8.GetBytes("tampered"));
        var launcher = host.Launcher();
        await Assert.ThrowsAsync<InvalidDataException>(() => host.Install(launcher));
        Assert.Null(launcher.State.Current);
    }

    [Fact]
    public async Task Changes_are_refused_while_another_launcher_holds_the_lock_or_the_game_runs()
    {
        await host.Publish("1.0", 1);
        Exception? second = null;
        // The second launcher tries during the first one's progress, while the lock is held. `??=`
        // records only the first attempt.
        await host.Install(host.Launcher(), p => second ??= Record.Exception(() => host.Launcher().Adopt(host.Game)));
        Assert.Contains("Another launcher", second?.Message);
        var running = host.Launcher(() => true);
        // While the game runs, each change is refused with the same message.
        foreach (var change in new Func<Task>[] { () => Task.Run(() => running.Adopt(host.Game)), () => host.Install(running), () => running.Rollback() })
            Assert.Contains("Close Velvotra", (await Assert.ThrowsAsync<IOException>(change)).Message);
    }
}

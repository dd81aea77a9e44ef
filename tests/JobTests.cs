using ZentaLio;

namespace ZentaLio.Tests;

/// <summary>One test a job: Installation and Download against the stand-in host.</summary>
public sealed class JobTests : IDisposable
{
    readonly Host host = new();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// Downloads are measured in compressed chunk bytes, not file bytes.
    /// </summary>
    static long DownloadSize(Release release) => release.Files.SelectMany(f => f.Chunks).Sum(c => (long)c.DownloadSize);

    [Fact]
    public async Task Check_reads_the_signed_beta_release()
    {
        await host.Publish("1.0", 1);
        var release = await host.Launcher().Check(host.Uri, host.Download, default);
        Assert.Equal("1.0", release.Release.Version);
        Assert.Equal(["Notes for 1.0"], release.Release.Notes);
    }

    [Fact]
    public async Task Install_assembles_every_file_with_its_mode_and_saves_the_state()
    {
        var release = await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        // A fresh install fetches every chunk exactly once, so the downloaded total equals the sum
        // of all chunk sizes.
        Assert.Equal(DownloadSize(release), await host.Install(launcher));
        var current = launcher.State.Current!;
        Assert.Equal("1.0", current.Version);
        Assert.Equal(File.ReadAllBytes(Path.Combine(host.Game, "data", "big.pak")), File.ReadAllBytes(Path.Combine(current.Root, "data", "big.pak")));
        Assert.True(File.GetUnixFileMode(Path.Combine(current.Root, "Velvotra.sh")).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.GetUnixFileMode(Path.Combine(current.Root, "data", "version.txt")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task Update_downloads_only_changed_chunks_carries_user_content_and_keeps_the_previous_version()
    {
        await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        await host.Install(launcher);
        var first = launcher.State.Current!;
        Directory.CreateDirectory(Path.Combine(first.Root, "Velvotra", "Replays"));
        File.WriteAllText(Path.Combine(first.Root, "Velvotra", "Replays", "best.rep"), "run");
        // Without the cache, unchanged chunks can only come from the installed files.
        Directory.Delete(Path.Combine(launcher.Root, "cache"), true);
        var release = await host.Republish("2.0", 2);
        // Only version.txt changed and it fits in one chunk, so that single chunk is the whole
        // download. The other files come from the installed copy.
        Assert.Equal(release.Files.Single(f => f.Path == "data/version.txt").Chunks.Single().DownloadSize, await host.Install(launcher));
        var state = launcher.State;
        Assert.Equal("2.0", state.Current!.Version);
        // The update keeps the earlier installation record unchanged as Previous.
        Assert.Equal(first, state.Previous);
        Assert.Equal("run", File.ReadAllText(Path.Combine(state.Current.Root, "Velvotra", "Replays", "best.rep")));
    }

    [Fact]
    public async Task Play_starts_the_entry_point_only_when_installed_and_the_game_is_closed()
    {
        bool running = false;
        var launcher = host.Launcher(() => running);
        // With nothing installed yet, Play refuses with an IOException.
        Assert.Throws<IOException>(launcher.Play);
        await host.Publish("1.0", 1);
        await host.Install(launcher);
        running = true;
        Assert.Contains("Close Velvotra", Assert.Throws<IOException>(launcher.Play).Message);
        running = false;
        launcher.Play();
        string started = Path.Combine(launcher.State.Current!.Root, "started.txt");
        // The script runs detached, so wait up to 100 × 50 ms = 5 s for its marker file.
        for (int i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(50);
        Assert.True(File.Exists(started));
    }

    [Fact]
    public async Task Adopt_registers_a_game_folder_but_not_the_managed_folder_or_one_without_the_game()
    {
        var launcher = host.Launcher();
        launcher.Adopt(host.Game);
        Assert.Equal(new Installed(host.Game, "Velvotra.sh", "Existing installation", null!), launcher.State.Current);
        // The feed folder has no Velvotra.sh, so it is refused.
        Assert.Throws<IOException>(() => launcher.Adopt(host.Feed));
        await host.Publish("1.0", 1);
        await host.Install(launcher);
        // The folder the launcher itself installed into cannot be adopted again.
        Assert.Throws<IOException>(() => launcher.Adopt(launcher.State.Current!.Root));
    }

    [Fact]
    public async Task Verify_finds_a_damaged_file_and_a_new_apply_repairs_it()
    {
        await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        await host.Install(launcher);
        File.WriteAllText(Path.Combine(launcher.State.Current!.Root, "data", "version.txt"), "x");
        Assert.Equal(["data/version.txt"], await launcher.VerifyCurrent(default));
        // Applying the same release again repairs the damaged file without pushing a Previous, as
        // the next assertions show.
        await host.Install(launcher);
        Assert.Empty(await launcher.VerifyCurrent(default));
        Assert.Null(launcher.State.Previous);
    }

    [Fact]
    public async Task Rollback_swaps_with_the_previous_version_and_refuses_a_damaged_one()
    {
        await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        await host.Install(launcher);
        await host.Republish("2.0", 2);
        await host.Install(launcher);
        await launcher.Rollback();
        Assert.Equal(("1.0", "2.0"), (launcher.State.Current!.Version, launcher.State.Previous!.Version));
        File.WriteAllText(Path.Combine(launcher.State.Previous.Root, "data", "big.pak"), "x");
        // A damaged previous version is refused, and Current stays at 1.0.
        Assert.Contains("damaged", (await Assert.ThrowsAsync<IOException>(() => launcher.Rollback())).Message);
        Assert.Equal("1.0", launcher.State.Current!.Version);
    }

    [Fact]
    public async Task Cancel_keeps_the_state_and_the_next_attempt_resumes_the_download()
    {
        var release = await host.Publish("1.0", 1);
        var launcher = host.Launcher();
        using var cancel = new CancellationTokenSource();
        long first = 0;
        // Cancel at the first progress report that shows big.pak bytes arriving.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Install(launcher, p => { if (p.Message.EndsWith("big.pak") && p.Downloaded > 0) { first = p.Downloaded; cancel.Cancel(); } }, cancel.Token));
        Assert.Null(launcher.State.Current);
        // The resumed attempt fetches only what was missing, so the two attempts together add up
        // to exactly one full download.
        Assert.Equal(DownloadSize(release), first + await host.Install(launcher));
        Assert.Empty(await launcher.VerifyCurrent(default));
    }
}

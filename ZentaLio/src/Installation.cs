/*
 * Manages a game installation under one root folder: it adopts an existing extracted game folder,
 * checks a release feed, builds each release into its own versions folder from cached and
 * downloaded chunks, verifies files, rolls back and launches the game. State lives in
 * installation.json under the root. State reads it fresh on each access, and Save replaces it
 * whole. It holds the current and previous installs plus the highest accepted sequence and id.
 * Adopt, Apply, Rollback and Play each take the exclusive update.lock first and refuse while the
 * game runs. Check reads without the lock, so Apply verifies its envelope again under the lock.
 */
using System.Buffers;
using System.Diagnostics;

namespace ZentaLio;

/// <summary>
/// Chunks are in file order; Apply concatenates them and requires the result to match Size and
/// Hash.
/// </summary>
public sealed record GameFile(string Path, long Size, string Hash, bool Executable, List<Chunk> Chunks);
/// <summary>
/// Hash and Size describe the plain chunk, which is cached under a file named Hash; DownloadSize
/// only counts toward Apply's free-space estimate.
/// </summary>
public sealed record Chunk(string Hash, int Size, string DownloadHash, int DownloadSize);

public sealed class Installation
{
    /// <summary>
    /// User-content folders, relative to an install root, that Apply carries from the current
    /// install into the new version folder.
    /// </summary>
    static readonly string[] Extras = ["Velvotra/Sounds/Custom", "Velvotra/Replays", "Velvotra/Demos", "Velvotra/Q3Assets"];
    /// <summary>
    /// Injectable check that defaults to IsGameRunning, letting callers replace the process scan.
    /// </summary>
    readonly Func<bool> gameRunning;

    public string Root { get; }
    public Trust Trust { get; }
    public string Platform { get; }
    string StatePath => Paths.Under(Root, "installation.json");

    public Installation(string root, Trust trust, string platform, Func<bool>? running = null)
    {
        // Root is made absolute so Adopt's prefix comparison and later path joins work on one
        // normalized form.
        Root = Path.GetFullPath(root);
        Paths.NoLinks(Root);
        Trust = trust;
        Platform = platform;
        gameRunning = running ?? IsGameRunning;
    }

    /// <summary>
    /// With no state file, this yields empty state with sequence 0 and null id, so any sequence
    /// Wire.Verify accepts can be the first.
    /// </summary>
    public InstallState State => File.Exists(StatePath) ? Wire.Decode<InstallState>(File.ReadAllBytes(StatePath)) : new(null, null, 0, null);

    public static bool IsGameRunning()
    {
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // ProcessName throws InvalidOperationException for a process that exited during
                // the scan; such processes are skipped.
                try
                {
                    if (p.ProcessName.Equals("Velvotra", StringComparison.OrdinalIgnoreCase)
                        || p.ProcessName.Equals("Velvotra.sh", StringComparison.OrdinalIgnoreCase)
                        || p.ProcessName.StartsWith("Velvotra-Win64", StringComparison.OrdinalIgnoreCase)
                        || p.ProcessName.StartsWith("Velvotra-Linux", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (InvalidOperationException) { }
            }
        return false;
    }

    FileStream Lock()
    {
        Paths.NoLinks(Root); Directory.CreateDirectory(Root);
        // FileShare.None makes a second opener fail; the lock lasts as long as the caller keeps
        // the returned stream undisposed.
        try { return new FileStream(Paths.Under(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException e) { throw new IOException("Another launcher is using this installation. Close it and try again.", e); }
    }

    void RequireClosed() { if (gameRunning()) throw new IOException("Close Velvotra before changing the installation."); }

    void Save(InstallState state) => Paths.AtomicWrite(StatePath, Wire.Encode(state));

    public void Adopt(string folder)
    {
        using var guard = Lock(); RequireClosed();
        string full = Path.GetFullPath(folder); Paths.NoLinks(full);
        // The separator is appended so a sibling such as Root "C:\L" with folder "C:\L2" is not
        // treated as inside the root.
        if (full.Equals(Root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose your existing extracted game folder, outside the launcher's managed installation.");
        string exe = Platform == "win-x64" ? "Velvotra.exe" : "Velvotra.sh";
        if (!File.Exists(Paths.Under(full, exe))) throw new IOException($"This folder does not contain {exe}. Select the extracted game folder.");
        // An adopted install has a null ManifestId, so VerifyCurrent refuses it and Rollback skips
        // hashing it. HighestSequence is left as it was.
        var state = State; Save(state with { Current = new Installed(full, exe, "Existing installation", null), Previous = state.Current });
    }

    public async Task<VerifiedRelease> Check(Uri feed, Download download, CancellationToken token)
    {
        var state = State;
        var release = Wire.Verify(await download.Manifest(new Uri(feed, $"channels/beta/{Platform}.json"), token), Trust, Platform, state.HighestSequence, false);
        // A repeated sequence is allowed only with the same id: highest 7 with id A rejects 7 with
        // id B but accepts 7 with id A for repair.
        if (release.Release.Sequence == state.HighestSequence && state.HighestId != null && release.Id != state.HighestId)
            throw new InvalidDataException("This release number was already used for different files. Your game was kept.");
        return release;
    }

    public async Task Apply(VerifiedRelease candidate, Uri feed, Download download, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        using var guard = Lock(); RequireClosed();
        var state = State;
        // The candidate came from an unlocked Check, so it is verified again against state read
        // under the lock.
        var release = Wire.Verify(candidate.Envelope, Trust, Platform, state.HighestSequence, false);
        if (release.Release.Sequence == state.HighestSequence && state.HighestId != null && state.HighestId != release.Id) throw new InvalidDataException("Conflicting release number.");
        string target = Paths.Under(Root, $"versions/{release.Release.Sequence}-{release.Id[..12]}");
        // When repairing the current release, Previous is kept on save so it does not end up
        // pointing at the same release.
        bool repair = state.Current?.ManifestId == release.Id;
        while (Directory.Exists(target)) target = Paths.Under(Root, $"versions/{release.Release.Sequence}-{release.Id[..12]}-{Guid.NewGuid().ToString("N")[..8]}");
        if (OperatingSystem.IsWindows() && release.Release.Files.Any(f => Path.Combine(target, f.Path).Length >= 248))
            throw new IOException("The installation folder is too long for the game. Start the launcher with --data-dir pointing to a shorter folder.");
        string cache = Paths.Under(Root, "cache");
        long total = release.Release.Files.Sum(f => f.Size), completed = 0, received = 0;
        var downloads = release.Release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash);
        // Each distinct chunk needs room for its cached copy plus its download: a 4 MB chunk with
        // a 3 MB download counts 7 MB.
        long remoteNeeds = downloads.Sum(c => c.Size + (long)c.DownloadSize);
        var drive = new DriveInfo(Path.GetPathRoot(Root)!);
        // An unready drive skips the check. The message rounds down to whole MB before adding the
        // 256 MB margin.
        if (drive.IsReady && drive.AvailableFreeSpace < total + remoteNeeds + 256 * 1024 * 1024)
            throw new IOException("Not enough free space for a safe update. Free at least " + ((total + remoteNeeds) / 1024 / 1024 + 256) + " MB and try again.");
        Directory.CreateDirectory(cache); Directory.CreateDirectory(target);
        // DistinctBy keeps the first chunk per hash, so files sharing a chunk don't break
        // ToDictionary.
        var chunks = release.Release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).ToDictionary(c => c.Hash);
        progress?.Report(new("Checking reusable files…", 0, 0));
        var previous = state.Current;
        // Reuse pass: each old file is read in 4 MiB blocks, and any block whose hash and length
        // match a needed chunk is cached. A short final block can match a short chunk, because
        // ReadAtLeastAsync returns fewer bytes only at end of file.
        if (previous != null)
            foreach (var f in release.Release.Files)
            {
                token.ThrowIfCancellationRequested(); string source = Paths.Under(previous.Root, f.Path);
                if (!File.Exists(source)) continue;
                using var input = File.OpenRead(source);
                var buffer = new byte[4 * 1024 * 1024]; int read;
                // Cache old chunks so the update can reuse them.
                while ((read = await input.ReadAtLeastAsync(buffer, buffer.Length, false, token)) > 0)
                {
                    string h = Wire.Hash(buffer.AsSpan(0, read));
                    if (chunks.TryGetValue(h, out var saved) && saved.Size == read)
                    {
                        string stored = Paths.Under(cache, h);
                        // A cached copy is rewritten when it is missing or its content no longer
                        // hashes to its name.
                        if (!File.Exists(stored) || await Wire.HashFile(stored, token) != h) Paths.AtomicWrite(stored, buffer.AsSpan(0, read).ToArray());
                    }
                }
            }
        foreach (var file in release.Release.Files)
        {
            token.ThrowIfCancellationRequested();
            string dest = Paths.Under(target, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // CreateNew throws if the file already exists; the target folder is newly created.
            using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                foreach (var chunk in file.Chunks)
                {
                    // After download.Chunk returns, the chunk is read from the cache by its Hash.
                    // The callback adds each reported byte count to received.
                    await download.Chunk(feed, chunk, cache, new InlineProgress<long>(n => { received += n; progress?.Report(new("Downloading " + file.Path, total == 0 ? 0 : (double)completed / total, received)); }), token);
                    using var input = File.OpenRead(Paths.Under(cache, chunk.Hash));
                    // completed counts plain chunk bytes, so 30 MB of 120 MB reports 0.25.
                    await input.CopyToAsync(output, token); completed += chunk.Size;
                }
            }
            if (new FileInfo(dest).Length != file.Size || await Wire.HashFile(dest, token) != file.Hash) throw new InvalidDataException("File verification failed: " + file.Path);
            // Executables get mode 755, other files 644.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dest, file.Executable ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            progress?.Report(new("Verified " + file.Path, total == 0 ? 1 : (double)completed / total, received));
        }
        // File.Copy with overwrite false throws if an extra collides with a release file already
        // written.
        if (state.Current != null) CopyExtras(state.Current.Root, target, token);
        // The envelope stored here is what VerifyCurrent, Rollback and ValidateInstalled verify
        // later.
        Paths.AtomicWrite(Paths.Under(target, "release.signed.json"), release.Envelope);
        token.ThrowIfCancellationRequested();
        // The game may have started during the download, so it is checked again right before the
        // state is committed.
        RequireClosed();
        Save(new InstallState(new Installed(target, release.Release.EntryPoint, release.Release.Version, release.Id),
            repair ? state.Previous : state.Current, release.Release.Sequence, release.Id));
        progress?.Report(new("Ready to play", 1, received));
    }

    static void CopyExtras(string source, string target, CancellationToken token)
    {
        foreach (var name in Extras)
        {
            string sourceDir = Paths.Under(source, name);
            if (!Directory.Exists(sourceDir)) continue;
            // Recursive walk that refuses links at every level and keeps each file's path relative
            // to the source root.
            void Copy(string folder)
            {
                Paths.NoLinks(folder);
                foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    token.ThrowIfCancellationRequested(); Paths.NoLinks(entry);
                    if (Directory.Exists(entry)) { Copy(entry); continue; }
                    // Backslashes become forward slashes before the path is joined under the
                    // target.
                    string relative = Path.GetRelativePath(source, entry).Replace('\\', '/');
                    string dest = Paths.Under(target, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(entry, dest, false);
                }
            }
            Copy(sourceDir);
        }
    }

    /// <summary>
    /// Returns the paths of release files that are missing or differ in size or hash. It takes no
    /// lock and changes nothing.
    /// </summary>
    public async Task<string[]> VerifyCurrent(CancellationToken token)
    {
        var current = State.Current ?? throw new IOException("No game is installed yet.");
        if (current.ManifestId == null) throw new IOException("Update this existing installation once to enable verified repair.");
        var release = Wire.Verify(await File.ReadAllBytesAsync(Paths.Under(current.Root, "release.signed.json"), token), Trust, Platform, 0, true);
        // The stored envelope must still describe the manifest recorded in state.
        if (release.Id != current.ManifestId) throw new InvalidDataException("Installed release metadata changed.");
        var bad = new List<string>();
        foreach (var f in release.Release.Files)
        {
            string file = Paths.Under(current.Root, f.Path);
            if (!File.Exists(file) || new FileInfo(file).Length != f.Size || await Wire.HashFile(file, token) != f.Hash) bad.Add(f.Path);
        }
        return [.. bad];
    }

    public async Task Rollback(CancellationToken token = default)
    {
        using var guard = Lock();
        RequireClosed();
        var state = State; var previous = state.Previous ?? throw new IOException("There is no previous installation to restore.");
        ValidateInstalled(previous);
        if (previous.ManifestId != null)
        {
            var release = Wire.Verify(File.ReadAllBytes(Paths.Under(previous.Root, "release.signed.json")), Trust, Platform, 0, true);
            // Every file of the previous release is hashed, so a partly deleted old version cannot
            // become current.
            foreach (var file in release.Release.Files) { string f = Paths.Under(previous.Root, file.Path); if (!File.Exists(f) || await Wire.HashFile(f, token) != file.Hash) throw new IOException("The previous installation is damaged. Repair the current game instead."); }
        }
        token.ThrowIfCancellationRequested();
        RequireClosed();
        // Current and previous are swapped, and HighestSequence stays, so rolling back never
        // lowers the sequence Check and Apply accept.
        Save(state with { Current = previous, Previous = state.Current });
    }

    void ValidateInstalled(Installed current)
    {
        Paths.NoLinks(current.Root); Paths.Validate(current.EntryPoint);
        if (current.ManifestId != null)
        {
            var release = Wire.Verify(File.ReadAllBytes(Paths.Under(current.Root, "release.signed.json")), Trust, Platform, 0, true);
            // The entry point launched must be the one the signed release names.
            if (release.Id != current.ManifestId || release.Release.EntryPoint != current.EntryPoint) throw new InvalidDataException("Installed release metadata changed.");
        }
        if (!File.Exists(Paths.Under(current.Root, current.EntryPoint))) throw new IOException("The game executable is missing. Use Verify / repair.");
    }

    public void Play()
    {
        using var guard = Lock(); RequireClosed();
        var current = State.Current ?? throw new IOException("Install the game or select an existing installation first.");
        ValidateInstalled(current);
        // The game starts directly rather than through the shell. The handle is disposed without
        // waiting, and the lock is released when Play returns.
        var start = new ProcessStartInfo(Paths.Under(current.Root, current.EntryPoint)) { WorkingDirectory = current.Root, UseShellExecute = false };
        using var process = Process.Start(start);
    }
}

/// <summary>
/// Runs the action synchronously on the reporting thread, so Apply's counters update in call order.
/// </summary>
public sealed class InlineProgress<T>(Action<T> action) : IProgress<T> { public void Report(T value) => action(value); }

/*
 * Builds the launcher's only window: it reads command-line options and a bootstrap configuration,
 * creates the installation and download helpers, lays out the controls and wires their clicks.
 * Long operations such as check, install, repair and rollback go through Run, which allows one at
 * a time through the shared cancellation source `work` and turns cancellation or exceptions into
 * status text. After each change, Refresh works out which buttons are enabled from the
 * installation state, `feed` and the release stored by the last Check. Apply depends on that
 * stored release, so Check must succeed first. Closing during work is deferred until the work
 * ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaLio;

namespace ZentaLio.Desktop;

public sealed class MainWindow : Window {
	private readonly Installation install;
	private readonly Download download;
	/// <summary>
	/// Null when the bootstrap names no feed; checking and downloading then stay disabled.
	/// </summary>
	private readonly Uri feed;
	private readonly TextBlock installed = Text("Not installed", 15);
	private readonly TextBlock status = Text("Ready", 14);
	private readonly TextBlock details = Text("", 14);
	private readonly TextBlock latest = Text("BETA CHANNEL", 12);
	private readonly TextBlock notes = Text("", 15);
	private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 7 };
	private readonly Button check = Button("Check for updates");
	private readonly Button update = Button("Install game");
	private readonly Button play = Button("▶  Play");
	private readonly Button adopt = Button("Find existing game…");
	private readonly Button repair = Button("Verify / repair");
	private readonly Button rollback = Button("Previous version");
	private readonly Button cancel = Button("Cancel");
	/// <summary>
	/// Non-null only while an action started by Run is in progress, so it doubles as the busy flag.
	/// </summary>
	private CancellationTokenSource? work;
	/// <summary>
	/// Release found by the last successful Check; Apply and the "up to date" comparison read it.
	/// </summary>
	private VerifiedRelease? available;
	/// <summary>
	/// Set when the user closed the window during work; Run's finally block then closes it.
	/// </summary>
	private bool closing;
	private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
	private static TextBlock Text(string text, double size) => new() { Text = text, FontSize = size, Foreground = Brush("#e5edf2"), TextWrapping = TextWrapping.Wrap };
	private static Button Button(string label) => new() { Content = label, Padding = new Thickness(15, 10), FontSize = 14, HorizontalContentAlignment = HorizontalAlignment.Center };
	public MainWindow(string[] args) {
		// Returns the argument after the first occurrence of key. For example, {"--data-dir",
		// "D:\g"} gives "D:\g", while {"--data-dir"} alone gives null because no value follows.
		string? Arg(string key) {
			int index = Array.IndexOf(args, key);
			return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
		}
		string data = Arg("--data-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaLio");
		string? testConfig = Arg("--test-config");
		// A test configuration is only accepted together with an explicit data directory, so a
		// test run cannot write into the default per-user folder.
		if(testConfig is not null && Arg("--data-dir") is null)
			throw new ArgumentException("Test configuration requires an isolated --data-dir.");
		using Stream? boot = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZentaLio.bootstrap.json");
		using MemoryStream embedded = new();
		// The embedded resource is read even when a test file replaces it, so a missing resource
		// fails here in every mode.
		boot!.CopyTo(embedded);
		Bootstrap bootstrap = Wire.Decode<Bootstrap>(testConfig is null ? embedded.ToArray() : File.ReadAllBytes(testConfig));
		install = new(Path.Combine(data, "game"), bootstrap.Trust, Paths.Platform);
		download = new(testConfig is not null);
		if(!string.IsNullOrEmpty(bootstrap.Feed)) { feed = new Uri(bootstrap.Feed.TrimEnd('/') + "/"); download.ValidateUri(feed); }
		Title = "ZentaLio"; Width = 800; Height = 655; MinWidth = 690; MinHeight = 580;
		Background = Brush("#263541");
		FontFamily = new(OperatingSystem.IsWindows() ? "Segoe UI" : "DejaVu Sans");
		progress.Foreground = Brush("#8abed0");
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// Rows: header, release-notes card that takes the remaining height, maintenance buttons,
		// footer.
		Grid root = new() { RowDefinitions = new("Auto,*,Auto,Auto"), Margin = new(24) };
		Grid header = new() { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, 24) };
		StackPanel logo = new() { Spacing = 2 };
		logo.Children.Add(Text("VELVOTRA", 34));
		logo.Children.Add(Text("MOVEMENT  /  MASTERY  /  MOMENTUM", 11));
		header.Children.Add(logo);
		StackPanel version = new() { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
		version.Children.Add(latest); version.Children.Add(installed);
		Grid.SetColumn(version, 1); header.Children.Add(version);
		root.Children.Add(header);
		Grid notesPanel = new() { RowDefinitions = new("Auto,*,Auto"), Margin = new(18) };
		TextBlock heading = Text("Release notes", 19); heading.FontWeight = FontWeight.SemiBold;
		notesPanel.Children.Add(heading);
		ScrollViewer scroll = new() { Content = notes, Margin = new(0, 14, 0, 18), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		Grid.SetRow(scroll, 1); notesPanel.Children.Add(scroll);
		StackPanel releaseActions = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
		releaseActions.Children.Add(check); releaseActions.Children.Add(update);
		Grid.SetRow(releaseActions, 2); notesPanel.Children.Add(releaseActions);
		Border cardBorder = new() { Background = Brush("#111a22"), BorderBrush = Brush("#4a657b"), BorderThickness = new(1), Child = notesPanel };
		Grid.SetRow(cardBorder, 1);
		root.Children.Add(cardBorder);
		WrapPanel maintenance = new() { Margin = new(0, 16, 0, 12), Orientation = Orientation.Horizontal };
		foreach(Button button in new[] { adopt, repair, rollback }) { button.Margin = new(0, 0, 8, 6); maintenance.Children.Add(button); }
		Grid.SetRow(maintenance, 2);
		root.Children.Add(maintenance);
		// Status spans the first row; the second holds details, Cancel and Play; the third holds
		// the progress bar.
		Grid footer = new() { RowDefinitions = new("Auto,Auto,Auto"), ColumnDefinitions = new("*,Auto,Auto") };
		footer.Children.Add(status); Grid.SetColumnSpan(status, 3);
		details.Foreground = Brush("#9db2c4"); details.Margin = new(0, 8, 14, 0); Grid.SetRow(details, 1); footer.Children.Add(details);
		play.Background = Brush("#5882a6"); play.Foreground = Brush("#ffffff"); play.FontSize = 18; play.FontWeight = FontWeight.Bold; play.MinWidth = 145; play.Margin = new(10, 0, 0, 0);
		Grid.SetRow(play, 1); Grid.SetColumn(play, 2); footer.Children.Add(play);
		Grid.SetRow(cancel, 1); Grid.SetColumn(cancel, 1); footer.Children.Add(cancel);
		progress.Margin = new(0, 15, 0, 0); Grid.SetRow(progress, 2); Grid.SetColumnSpan(progress, 3); footer.Children.Add(progress);
		Grid.SetRow(footer, 3);
		root.Children.Add(footer);
		Content = root;
		notes.Text = feed is null
			? "Your launcher is ready for an existing installation.\n\nChoose ‘Find existing game…’ and select the folder containing Velvotra.exe (Windows) or Velvotra.sh (Linux).\n\nAutomatic downloads will be enabled in the public launcher once the update host is configured.\n\nSettings, personal records and shared demos stay where they are."
			: "Checking the latest release…";
		details.Text = "Windows / Linux  ·  Launcher 1.0.0";
		check.Click += async (_, _) => await Run(Check);
		update.Click += async (_, _) => await Run(Apply);
		// Only signals the token. The running action stops at its next check, and Run resets state
		// and reports the stop.
		cancel.Click += (_, _) => { work?.Cancel(); status.Text = "Stopping safely…"; };
		play.Click += (_, _) => { try { install.Play(); status.Text = "Game launched. Enjoy your run."; } catch(Exception error) { Error(error); } };
		adopt.Click += async (_, _) => {
			var selected = await StorageProvider.OpenFolderPickerAsync(new() { Title = "Select your extracted Velvotra folder", AllowMultiple = false });
			if(selected.Count == 0) return;
			try { install.Adopt(selected[0].Path.LocalPath); status.Text = "Existing game found. Its original files were kept."; Refresh(); }
			catch(Exception error) { Error(error); }
		};
		// When verification finds bad files, the handler re-checks the feed and re-applies that
		// release inside the same Run, so one token and busy state cover both steps.
		repair.Click += async (_, _) => await Run(async token => {
			status.Text = "Verifying installed files…";
			string[] invalid = await install.VerifyCurrent(token);
			if(invalid.Length == 0) { status.Text = "All installed game files passed verification."; return; }
			if(feed is null) throw new IOException($"{invalid.Length} file(s) need repair. Downloads are not configured yet; your previous version is still available.");
			await Check(token); await Apply(token);
		});
		rollback.Click += async (_, _) => await Run(async token => { status.Text = "Verifying previous version…"; await install.Rollback(token); status.Text = "Previous installation restored."; });
		// Closing during work is refused once, and the work is cancelled; Run's finally calls
		// Close again after `work` is cleared, so this handler lets that second close through.
		Closing += (_, e) => { if(work is not null) { e.Cancel = true; closing = true; work.Cancel(); status.Text = "Stopping safely before closing…"; } };
		Closed += (_, _) => download.Dispose();
		// Refreshes the buttons first, then checks automatically only when a feed is configured.
		Opened += async (_, _) => { Refresh(); if(feed is not null) await Run(Check); };
		Refresh();
	}
	/// <summary>
	/// The IOException reaches Run's catch and becomes the status text. "Up to date" means the
	/// installed manifest id equals the checked release id.
	/// </summary>
	private async Task Check(CancellationToken token) {
		if(feed is null) throw new IOException("The public download host has not been configured yet. You can use an existing game installation.");
		status.Text = "Checking for updates…";
		available = await install.Check(feed, download, token);
		latest.Text = $"BETA  ·  {available.Release.Version}";
		notes.Text = string.Join("\n\n", available.Release.Notes);
		status.Text = install.State.Current?.ManifestId == available.Id ? "You're up to date." : "A verified release is ready to install.";
	}
	private async Task Apply(CancellationToken token) {
		if(available is null || feed is null) throw new IOException("Check for an update first.");
		// Progress<T> posts callbacks to the synchronization context it was created on, here the
		// UI thread, so this handler can touch controls while Apply runs on the pool. Example:
		// Fraction 0.42 sets the bar to 42 and shows "42 %"; Downloaded 5242880 shows "5.0 MB".
		Progress<UpdateProgress> reporter = new((p) => {
			status.Text = p.Message;
			progress.Value = p.Fraction * 100;
			details.Text = $"{p.Downloaded / 1048576.0:0.0} MB downloaded · {p.Fraction:P0} installed";
		});
		// Moves the install work off the UI thread; the token also stops the task if it is
		// cancelled before it starts.
		await Task.Run(() => install.Apply(available, feed, download, reporter, token), token);
		status.Text = "Update complete. Ready to play.";
	}
	/// <summary>
	/// A second request while busy returns at once and is neither queued nor reported. Refresh runs
	/// right after `work` is set so every action button is disabled during the operation.
	/// </summary>
	private async Task Run(Func<CancellationToken, Task> action) {
		if(work is not null) return;
		work = new(); Refresh();
		try { await action(work.Token); }
		catch(OperationCanceledException) { status.Text = "Stopped safely. Check for updates to resume."; }
		catch(Exception error) { Error(error); }
		finally { work.Dispose(); work = null; Refresh(); if(closing) Close(); }
	}
	/// <summary>
	/// Shows the exception message, with a second line about kept data.
	/// </summary>
	private void Error(Exception error) { status.Text = error.Message; details.Text = "Your existing game and player data have been kept."; }
	/// <summary>
	/// Reading install.State can throw. All actions are then disabled and Cancel is hidden, and the
	/// message names the install root so the folder can be kept.
	/// </summary>
	private void Refresh() {
		InstallState state;
		try { state = install.State; }
		catch(Exception error) {
			foreach(Button control in new[] { check, update, play, adopt, repair, rollback }) control.IsEnabled = false;
			cancel.IsVisible = false;
			Error(new IOException("The launcher installation record could not be read. Keep this folder for recovery: " + install.Root, error));
			return;
		}
		bool busy = work is not null;
		installed.Text = state.Current is null ? "Not installed" : "Installed: " + state.Current.Version;
		// Compares by manifest id, not by version text.
		bool current = available is not null && state.Current?.ManifestId == available.Id;
		check.IsEnabled = !busy && feed is not null;
		// Install or update needs a feed and a checked release that differs from what is
		// installed.
		update.IsEnabled = !busy && feed is not null && available is not null && !current;
		update.Content = current ? "Up to date" : state.Current is null ? "Install game" : "Update game";
		play.IsEnabled = !busy && state.Current is not null;
		adopt.IsEnabled = !busy;
		// Repair needs a recorded manifest id, not just an installed version.
		repair.IsEnabled = !busy && state.Current?.ManifestId is not null;
		// Rollback is offered only when a previous installation is recorded.
		rollback.IsEnabled = !busy && state.Previous is not null;
		cancel.IsVisible = busy;
	}
}

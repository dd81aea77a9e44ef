using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace ZentaLio.Desktop;

public sealed class App : Application {
	public override void Initialize() {
		Styles.Add(new FluentTheme());
		RequestedThemeVariant = ThemeVariant.Dark;
	}
	public override void OnFrameworkInitializationCompleted() {
		// Avalonia may hand a null Args, so the window always gets an array and can tell an empty
		// command line from a missing one.
		if(ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow(desktop.Args ?? []);
		base.OnFrameworkInitializationCompleted();
	}
}

public static class Program {
	[STAThread]
	public static int Main(string[] args) {
		// A refused start (test config without --data-dir, an unreadable bootstrap) ends with the
		// window's own message.
		try { return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args); }
		catch(Exception error) when(error is ArgumentException or IOException or InvalidDataException) { Console.Error.WriteLine(error.Message); return 2; }
	}
}

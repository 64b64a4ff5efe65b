using System.Diagnostics;
using Avalonia;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer;

/// <summary>The desktop start: builds the desktop platform and runs the app over it.</summary>
public static class Program
{
    /// <summary>Starts the designer; the first argument may name a document to open.</summary>
    [STAThread]
    public static int Main(string[] args)
        => BuildAvaloniaApp(DesignerStartup.FromArguments(args)).StartWithClassicDesktopLifetime(args);

    /// <summary>Configures Avalonia over the app and the desktop platform.</summary>
    public static AppBuilder BuildAvaloniaApp(DesignerStartup startup)
    {
        var platform = Desktop(startup);
        return AppBuilder.Configure(() => new App(platform))
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }

    /// <summary>The desktop platform: settings kept in a file between runs (the recent files and
    /// the open tabs come back from them), the computer's fonts, and the document named at launch.
    /// Crash reports go into a folder beside the settings; pictures and fonts kept apart from a template, into folders beside it.
    /// A saved file is revealed by opening its folder with the system's opener. The app adds the storage-provider file service and the designer licence over these settings.</summary>
    public static DesignerPlatform Desktop(DesignerStartup startup)
    {
        var settings = new FallbackSettingsStore(
            new FileSettingsStore(FileSettingsStore.DefaultPath),
            error => error is IOException or UnauthorizedAccessException);
        return new DesignerPlatform("Desktop", settings, new SystemFontProvider())
            {
                Startup = startup,
                CrashLog = new FileCrashLog(FileCrashLog.DefaultFolder),
                Assets = new FileAssetStore(),
                RevealFile = RevealFolder,
            };
    }

    /// <summary>Opens the folder of <paramref name="path"/> in the file manager: explorer on Windows, open on macOS, xdg-open elsewhere.</summary>
    private static void RevealFolder(string path)
        => Process.Start(OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open",
            [Path.GetDirectoryName(path)!])?.Dispose();
}

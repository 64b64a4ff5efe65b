using System;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Garrarix.Pdf.Designer;

/// <summary>The Avalonia application. Builds the shell and wires the services.</summary>
public sealed class App : Application
{
    private readonly DesignerPlatform platform;
    private readonly DesignerSettings settings;
    private IDesignerLicense? license;
    private DesignerFonts? fonts;
    private CrashGuard? crashGuard;
    private readonly TopLevelAccessor topLevel = new TopLevelAccessor();

    /// <summary>Creates the app over an in-memory platform.</summary>
    public App()
        : this(DesignerPlatform.InMemory())
    {
    }

    /// <summary>Creates the app over a platform: settings, files, the license and the app name.</summary>
    public App(DesignerPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(platform);
        this.platform = platform;
        settings = new DesignerSettings(platform.Settings);
    }

    /// <summary>The platform this app runs on.</summary>
    public DesignerPlatform Platform => platform;

    /// <summary>The app's fonts — the preview/export font resolver and the UI theme's families.</summary>
    public DesignerFonts Fonts => fonts ??= new DesignerFonts(platform.UserFonts ?? new SettingsUserFontStore(platform.Settings));

    /// <summary>The crash recovery — null unless the platform has a crash log.</summary>
    public CrashGuard? CrashGuard => crashGuard;

    /// <summary>The license in force: the platform's, or the designer's own license.</summary>
    public IDesignerLicense License => license ??= platform.License ?? new GarrarixDesignerLicense(settings);

    /// <summary>Loads the designer's XAML resources.</summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Applies the theme, installs crash recovery and builds the main window or the browser view.</summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // The theme is set before any view exists, so the first frame already uses it.
        ApplyTheme(settings.Theme);

        // The guard is installed before any view model is built, so Guard below can attach the
        // snapshot and the recovery handler.
        if (platform.CrashLog is { } crashLog)
        {
            // Surfaces reads the accessor each time it is called, so it sees a root assigned later
            // and gives an empty array until one exists.
            crashGuard = new CrashGuard(crashLog, platform.Name)
                {
                    Surfaces = () => topLevel.TopLevel is { } root ? new[] { root } : Array.Empty<TopLevel>(),
                };
            crashGuard.Install();
        }

        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                var desktopModel = Guard(CreateMainViewModel());
                var window = new MainWindow { DataContext = desktopModel };
                topLevel.TopLevel = window;
                desktop.MainWindow = window;
                desktopModel.ShowAboutWindow = about => ShowAboutWindow(window, about);
                // The restore waits until the window is open, then the document named at launch
                // opens. Its task is discarded, so its failures are not observed here.
                window.Opened += (_, _) => _ = StartAsync(desktopModel);
                break;

            case ISingleViewApplicationLifetime single:
                var browserModel = Guard(CreateMainViewModel());
                // Only the single-view path reports unsaved state to the host.
                ReportUnsavedChanges(browserModel);
                var view = new MainView { DataContext = browserModel };
                var started = false;
                view.AttachedToVisualTree += (_, _) =>
                    {
                        var root = TopLevel.GetTopLevel(view);
                        topLevel.TopLevel = root;
                        // AttachedToVisualTree can fire again if the view is reattached. The root
                        // is refreshed every time, but the session starts and the first frame is
                        // reported only once.
                        if (!started)
                        {
                            started = true;
                            _ = StartAsync(browserModel);
                            ReportShown(root);
                        }
                    };
                single.MainView = view;
                break;
        }

        // The base call comes after the main window or view has been assigned.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Shows the About window as a dialog over its owner.</summary>
    private static void ShowAboutWindow(Window owner, AboutViewModel about)
    {
        new AboutWindow { DataContext = about }.ShowDialog(owner);
    }

    /// <summary>Restores the session, then starts the designer with the platform's startup settings.</summary>
    private async System.Threading.Tasks.Task StartAsync(MainViewModel model)
    {
        // StartAsync runs only after the restore has finished. The continuation stays on the UI
        // thread.
        await model.RestoreSessionAsync().ConfigureAwait(true);
        await model.StartAsync(platform.Startup).ConfigureAwait(true);
    }

    /// <summary>Tells the host one frame has painted — after opening, measured once the window is up.</summary>
    private void ReportShown(TopLevel? root)
    {
        var shown = platform.MainViewShown;
        if (shown is null || root is null)
        {
            return;
        }
        // Wait for a frame to finish painting.
        root.RequestAnimationFrame(_ => root.RequestAnimationFrame(_ => shown()));
    }

    /// <summary>Builds the main view model over the current platform and theme.</summary>
    public MainViewModel CreateMainViewModel()
    {
        // The accessor is passed rather than a top level. On the desktop the model is built before
        // the window is assigned to it.
        var files = platform.Files ?? new StorageProviderFileService(topLevel);
        var model = new MainViewModel(files, new RecentFiles(platform.Settings), platform.Name, new TemplatePreview(Fonts), License, settings)
            {
                ApplyTheme = ApplyTheme,
                Fonts = Fonts,
                Clipboard = new TopLevelClipboardService(topLevel),
                Assets = platform.Assets,
                InstalledFonts = platform.Fonts,
                RevealFile = platform.RevealFile,
                UrlLoader = new HttpTemplateLoader(),
            };
        // The hook runs after every init property is set, so the host sees a fully wired model.
        platform.MainViewModelCreated?.Invoke(model);
        return model;
    }

    /// <summary>Reports changes of the designer's unsaved state to the host.</summary>
    private void ReportUnsavedChanges(MainViewModel model)
    {
        var report = platform.UnsavedChangesChanged;
        if (report is null)
        {
            return;
        }
        // Null means nothing has been reported yet, so the first Emit always reports, even when
        // there is nothing unsaved.
        bool? reported = null;
        void Emit()
        {
            // Only report when the state actually changes.
            var unsaved = model.HasUnsavedTabs;
            if (reported != unsaved)
            {
                reported = unsaved;
                report(unsaved);
            }
        }
        model.SessionChanged += (_, _) => Emit();
        model.Tabs.CollectionChanged += (_, _) => Emit();
        model.PropertyChanged += (_, e) =>
            {
                // Only these two property changes reach the host. Other properties are ignored
                // here.
                if (e.PropertyName is nameof(MainViewModel.IsModified) or nameof(MainViewModel.ActiveTab))
                {
                    Emit();
                }
            };
    }

    /// <summary>Feeds the model's snapshot into crash capture and reports recovered crashes through the model.</summary>
    private MainViewModel Guard(MainViewModel model)
    {
        if (crashGuard is { } guard)
        {
            guard.Snapshot = model.CrashSnapshot;
            guard.Recovered += (_, e) => model.ReportError(e.Report, e.LogLocation, e.IsRepeat);
        }
        return model;
    }

    /// <summary>Switches between the light, dark and default theme.</summary>
    public void ApplyTheme(ThemeChoice theme)
    {
        // Any value other than Light or Dark falls back to the default variant.
        RequestedThemeVariant = theme switch
        {
            ThemeChoice.Light => ThemeVariant.Light,
            ThemeChoice.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}

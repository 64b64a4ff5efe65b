using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Garrarix.Pdf.Designer;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

[assembly: AvaloniaTestApplication(typeof(GarrarixPdf.Tests.Designer.DesignerHost))]

namespace GarrarixPdf.Tests.Designer;

/// <summary>The designer as its start joins it, headless: the app over an in-memory platform, and the main view
/// model that App.CreateMainViewModel builds, with files a test hands in and reads back.</summary>
public static class DesignerHost
{
    /// <summary>The headless app every [AvaloniaFact] runs in.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure(() => new App(DesignerPlatform.InMemory()))
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The main view model as App builds it, over <paramref name="files"/>.</summary>
    public static MainViewModel Create(TestFiles files, Func<DesignerPlatform, DesignerPlatform>? adapt = null)
    {
        var platform = DesignerPlatform.InMemory() with { Files = files };
        return new App(adapt is null ? platform : adapt(platform)).CreateMainViewModel();
    }

    /// <summary>The main window as App's desktop start builds it, over <paramref name="files"/>: its model
    /// (the DataContext) reaches the window's clipboard.</summary>
    public static MainWindow CreateWindow(TestFiles files)
    {
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        new App(DesignerPlatform.InMemory() with { Files = files }) { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
        return (MainWindow)desktop.MainWindow!;
    }
}

/// <summary>The file pickers of a test: what the next open returns, and what was saved.</summary>
public sealed class TestFiles : IFileService
{
    /// <summary>The files the next opens return, in order.</summary>
    public Queue<OpenedFile> ToOpen { get; } = new();

    /// <summary>What was saved, by name.</summary>
    public Dictionary<string, byte[]> Saved { get; } = new();

    public Task<OpenedFile> OpenAsync(DesignerFileType fileType, CancellationToken cancellationToken = default)
        => Task.FromResult(ToOpen.Count > 0 ? ToOpen.Dequeue() : null!);

    public Task<OpenedFile> OpenBookmarkAsync(string bookmark, CancellationToken cancellationToken = default)
        => Task.FromResult(Saved.TryGetValue(bookmark, out var content) ? new OpenedFile(bookmark, content) { Bookmark = bookmark } : null!);

    public Task<SavedFile> SaveAsync(DesignerFileType fileType, string suggestedName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        Saved[suggestedName] = content.ToArray();
        return Task.FromResult(new SavedFile(suggestedName, null, suggestedName));
    }

    public Task<bool> SaveToBookmarkAsync(string bookmark, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        Saved[bookmark] = content.ToArray();
        return Task.FromResult(true);
    }

    public Task<DateTimeOffset?> GetModifiedAsync(string bookmark, CancellationToken cancellationToken = default)
        => Task.FromResult<DateTimeOffset?>(null);

    public Task WriteAssetAsync(string folder, string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        Saved[folder + "/" + path] = content.ToArray();
        return Task.CompletedTask;
    }
}

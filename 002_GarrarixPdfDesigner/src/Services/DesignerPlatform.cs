using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// What differs between the desktop executable and the browser build. It is supplied through the
/// composition root, so the views do not reach for a filesystem or isolated storage.
///
/// Each platform supplies its own store and font provider, and the view model is the same on both.
/// </summary>
/// <param name="Name">Which platform is running.</param>
/// <param name="Settings">Where preferences persist on this platform.</param>
/// <param name="Fonts">Where glyph programs come from on this platform.</param>
public sealed record DesignerPlatform(string Name, ISettingsStore Settings, IFontProvider Fonts)
{
    /// <summary>The platform's licence.</summary>
    public IDesignerLicense License { get; init; } = null!;

    /// <summary>The open and save boundary.</summary>
    public IFileService Files { get; init; } = null!;

    /// <summary>Embedded fonts remembered between sessions.</summary>
    public IUserFontStore UserFonts { get; init; } = null!;

    /// <summary>A document named at launch or handed over by another instance.</summary>
    public DesignerStartup Startup { get; init; } = DesignerStartup.None;

    /// <summary>Lets a platform subscribe once the main view model exists.</summary>
    public Action<MainViewModel>? MainViewModelCreated { get; init; }

    /// <summary>Raised after the main window is visible.</summary>
    public Action? MainViewShown { get; init; }

    /// <summary>Where crash reports go on this platform, if anywhere.</summary>
    public ICrashLog? CrashLog { get; init; }

    /// <summary>Where assets are stored on this platform, if anywhere.</summary>
    public IAssetStore? Assets { get; init; }

    /// <summary>Shows a saved file to the user, where the platform can.</summary>
    public Action<string>? RevealFile { get; init; }

    /// <summary>Told whether the document has unsaved changes.</summary>
    public Action<bool>? UnsavedChangesChanged { get; init; }

    /// <summary>Defaults for tests and the preview, where nothing is persisted.</summary>
    public static DesignerPlatform InMemory()
        => new("Preview", new InMemorySettingsStore(), new EmptyFontProvider())
        { License = new FixedDesignerLicense(DesignerLicenseStatus.None) };
}

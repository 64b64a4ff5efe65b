using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The About dialog: the product and its version, the library version, the platform, the licence,
/// a link to the documentation, and a <b>Copy</b> button that places the complete report on the
/// clipboard so a user can paste it into a bug report.
/// </summary>
public sealed partial class AboutViewModel : ObservableObject
{
    private readonly Func<IClipboardService> clipboard;

    /// <summary>The product name.</summary>
    public string Product { get; } = MainViewModel.Title;

    /// <summary>Product + build, e.g. <c>Version 1.0.0 (build abc1234)</c>.</summary>
    public string VersionText { get; } = "Version " + MainViewModel.DesignerVersion +
        (MainViewModel.DesignerBuild.Length > 0 ? " (build " + MainViewModel.DesignerBuild + ')' : string.Empty);

    /// <summary>The version of the <c>Garrarix.Pdf.dll</c> the designer references.</summary>
    public string LibraryVersion { get; } = MainViewModel.LibraryVersion;

    /// <summary>The platform line: the platform name, followed by "(WebAssembly)" in the browser or by
    /// the operating system and architecture elsewhere.</summary>
    public string PlatformText { get; }

    /// <summary>The .NET runtime the process is running on.</summary>
    public string RuntimeText { get; } = RuntimeInformation.FrameworkDescription;

    /// <summary>The licence text of the running build.</summary>
    [ObservableProperty]
    public partial string LicenceText { get; private set; } = string.Empty;

    /// <summary>The copyright line of the running assembly.</summary>
    public string Copyright { get; } = typeof(AboutViewModel).Assembly
        .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

    /// <summary>The address of the published manual.</summary>
    public Uri DocumentationUri { get; } = MainViewModel.DocumentationUri;

    /// <summary>"Copied." / the reason a copy failed; empty before any attempt.</summary>
    [ObservableProperty]
    public partial string CopyStatus { get; private set; } = string.Empty;

    /// <summary>Whether the dialog is being shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsInView))]
    public partial bool IsOpen { get; private set; }

    /// <summary>Whether the dialog is shown as a window on its own (the browser) rather than a card
    /// drawn over the main view (the desktop). Exactly one of the two carries it — <see cref="ShowsInView"/>
    /// says which.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsInView))]
    public partial bool InWindow { get; private set; }

    /// <summary>Whether the dialog is shown as a card drawn over the main view — open, and not a window of
    /// its own. Because <see cref="InWindow"/> is assigned to <c>false</c> when the dialog goes back to
    /// being a card, at most one of the two dialog views is on screen at a time — so the card and the
    /// window are never stacked on top of one another.</summary>
    public bool ShowsInView => IsOpen && !InWindow;

    /// <summary>The complete report — version, library version, platform, runtime, licence — as one
    /// paste-ready string. Built from the same values the dialog displays, so the report and the card
    /// can never disagree.</summary>
    public string Details
    {
        get
        {
            // The report starts with the bare version rather than VersionText, as in "<Product>
            // 1.0.0 (build abc1234)". It is rebuilt on every read, so it reflects the current
            // licence.
            var report = new System.Text.StringBuilder()
                .Append(Product).Append(' ').Append(MainViewModel.DesignerVersion);
            if (MainViewModel.DesignerBuild.Length > 0)
                report.Append(" (build ").Append(MainViewModel.DesignerBuild).Append(')');

            // AppendLine uses the platform's newline, so line endings differ between systems.
            report.AppendLine()
                  .Append("Garrarix.Pdf ").AppendLine(LibraryVersion)
                  .Append("Platform: ").AppendLine(PlatformText)
                  .Append("Runtime: ").AppendLine(RuntimeText);
            // Before Open, or with an empty licence, the Licence line is left out entirely.
            if (LicenceText.Length > 0)
                report.Append("Licence: ").AppendLine(LicenceText);
            return report.ToString();
        }
    }

    /// <summary>Raised when the dialog asks to be closed, so the view can hide itself. The flag itself
    /// is exposed for the window to bind to.</summary>
    public event EventHandler? CloseRequested;

    /// <param name="platformName">The name of the platform, from the entry point.</param>
    /// <param name="clipboard">Gets the clipboard — a delegate, because the root is only known once the
    /// main window is up.</param>
    public AboutViewModel(string platformName, Func<IClipboardService> clipboard)
    {
        ArgumentNullException.ThrowIfNull(platformName);
        ArgumentNullException.ThrowIfNull(clipboard);
        this.clipboard = clipboard;
        // For example, "Desktop" becomes "Desktop (WebAssembly)" in the browser, or "Desktop on
        // <OS description> (X64)" elsewhere.
        PlatformText = OperatingSystem.IsBrowser()
            ? platformName + " (WebAssembly)"
            : platformName + " on " + RuntimeInformation.OSDescription.Trim() + " (" +
              RuntimeInformation.OSArchitecture + ')';
    }

    /// <summary>
    /// Opens the dialog with the running build's licence text. The host decides <paramref name="inWindow"/>:
    /// the browser has nowhere to put a card and shows it in its own window, the desktop draws over the
    /// main view.
    /// </summary>
    public void Open(string licence, bool inWindow)
    {
        ArgumentNullException.ThrowIfNull(licence);
        LicenceText = licence;
        // This clears a "Copied." or error left over from an earlier opening.
        CopyStatus = string.Empty;
        // InWindow is set before IsOpen so that ShowsInView never turns true for a moment while
        // InWindow still holds the previous opening's false. Otherwise the card would flash before
        // the window appears.
        InWindow = inWindow;
        IsOpen = true;
    }

    /// <summary>Closes the dialog.</summary>
    [RelayCommand]
    public void Close()
    {
        // Repeated closes are ignored, so CloseRequested is raised once per opening.
        if (!IsOpen)
            return;
        // IsOpen is lowered before the event fires, so handlers already see the dialog as closed.
        IsOpen = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Puts <see cref="Details"/> on the clipboard. A failure is reported in <see cref="CopyStatus"/>
    /// rather than dropped as a button that silently does nothing; an <c>OutOfMemoryException</c> is not
    /// such a failure and still propagates.
    /// </summary>
    [RelayCommand]
    private async Task CopyAsync()
    {
        try
        {
            // The clipboard is resolved only here, at copy time, because the root is not known
            // when this object is built. Resuming on the captured context means CopyStatus changes
            // on the UI context the command started from.
            await clipboard().SetTextAsync(Details).ConfigureAwait(true);
            CopyStatus = "Copied.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This also catches a failure from resolving the clipboard itself, since that call
            // sits inside the try.
            CopyStatus = "Cannot copy: " + ex.Message;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The geometry and layout of the main window.
/// </summary>
public sealed record WindowLayout
{
    /// <summary>The window width in device-independent pixels.</summary>
    public double Width { get; init; } = 1280;

    /// <summary>The window height in device-independent pixels.</summary>
    public double Height { get; init; } = 800;

    /// <summary>
    /// The left edge in device-independent pixels, or <see langword="null"/> to let the
    /// window manager place the window.
    /// </summary>
    public int? X { get; init; }

    /// <summary>
    /// The top edge in device-independent pixels, or <see langword="null"/> to let the
    /// window manager place the window.
    /// </summary>
    public int? Y { get; init; }

    /// <summary>Whether the window was maximized.</summary>
    public bool IsMaximized { get; init; }

    /// <summary>Whether the document outline pane is shown.</summary>
    public bool ShowOutline { get; init; } = true;

    /// <summary>Whether the source editor pane is shown.</summary>
    [JsonPropertyName("sourceOpen")]
    public bool ShowSource { get; init; }

    /// <summary>Whether the element toolbox pane is shown.</summary>
    public bool ShowToolbox { get; init; } = true;

    /// <summary>Whether the properties pane is shown.</summary>
    public bool ShowProperties { get; init; } = true;

    /// <summary>The width of the outline pane.</summary>
    public double OutlineWidth { get; init; } = 260;

    /// <summary>The width of the properties pane.</summary>
    public double PropertiesWidth { get; init; } = 280;

    /// <summary>The width of the source editor pane.</summary>
    public double SourceWidth { get; init; } = 440;

    /// <summary>The layout of a fresh installation.</summary>
    public static WindowLayout Default { get; } = new();
}

/// <summary>
/// The preferences of Garrarix.Pdf Designer.
/// </summary>
/// <remarks>
/// <para>
/// This class holds only the settings and their conversions to and from the store's
/// string values.  It has no knowledge of Avalonia, so the contract is testable
/// without a display server.  The window geometry, the theme, the measurement unit,
/// the guides of each file, the designer license and the documents left open all
/// live here.
/// </para>
/// </remarks>
public sealed class DesignerSettings
{
    /// <summary>
    /// The key of the theme. It accepts the values <see cref="ThemeChoice.Dark"/>,
    /// <see cref="ThemeChoice.Light"/> and <see cref="ThemeChoice.System"/>. It is
    /// absent for <see cref="ThemeChoice.System"/>.
    /// </summary>
    public const string ThemeKey = "theme";

    /// <summary>The key of the window geometry.</summary>
    public const string LayoutKey = "window-layout";

    /// <summary>
    /// The key of whether animation and motion are reduced.  It is absent while the
    /// application follows the operating system.
    /// </summary>
    public const string ReduceMotionKey = "reduce-motion";

    /// <summary>
    /// The key of the unit rulers, measurement tooltips and guide positions are shown
    /// in. It accepts the values <see cref="MeasureUnit.Millimetre"/> and
    /// <see cref="MeasureUnit.Inch"/>.  It is absent for millimetres.
    /// </summary>
    public const string MeasureUnitKey = "measure-unit";

    /// <summary>
    /// The key of whether the ribbon is collapsed to its tabs, which leaves the workspace
    /// more room.  It is absent while the ribbon is expanded.
    /// </summary>
    public const string RibbonCollapsedKey = "ribbon-collapsed";

    /// <summary>
    /// The key of whether the ribbon hides its rarely used buttons.  It is absent for
    /// the full ribbon.
    /// </summary>
    public const string RibbonSimplifiedKey = "ribbon-simplified";

    /// <summary>
    /// The key of whether the strip of thumbnails is hidden. It is absent while the strip
    /// is shown.
    /// </summary>
    public const string PageStripHiddenKey = "page-strip-hidden";

    /// <summary>
    /// The key of whether the rulers are shown.  It is absent
    /// while they are shown.
    /// </summary>
    public const string ShowRulersKey = "show-rulers";

    /// <summary>
    /// The key of whether the guides are shown.  It is absent while the guides are shown.
    /// </summary>
    public const string ShowGuidesKey = "show-guides";

    /// <summary>
    /// The key of whether an element being dragged or resized is drawn to a guide. It
    /// is absent while elements snap.
    /// </summary>
    public const string SnapToGuidesKey = "snap-to-guides";

    /// <summary>
    /// The key of the guides of each file, most recently edited first.  Their
    /// positions are in points measured from the origin of the media box.
    /// </summary>
    public const string GuidesKey = "guides";

    /// <summary>
    /// The key of whether an image added to an element is embedded in the description or
    /// referenced from it as a path beside the file. A reference keeps the description
    /// much smaller, but the pictures cannot travel with it.  It is absent while the
    /// pictures are embedded.
    /// </summary>
    public const string ImageStorageKey = "image-storage";

    /// <summary>
    /// The most files whose guides are remembered.
    /// </summary>
    public const int MaxGuideFiles = 50;

    /// <summary>
    /// The key of the file the designer license was read from, stored as the base64
    /// encoding of its contents.  It is absent while no license is recorded.
    /// </summary>
    public const string LicenseKey = "license-file";

    /// <summary>
    /// The key of the documents which were open when the application closed.  It is
    /// absent while no document was open.
    /// </summary>
    public const string OpenTabsKey = "open-tabs";

    private readonly ISettingsStore store;

    /// <summary>
    /// Initialises an instance which reads and writes through <paramref name="store"/>.
    /// </summary>
    /// <param name="store">The store the settings persist to.</param>
    public DesignerSettings(ISettingsStore store)
    {
        // The null check is made at construction, so every later Read and Write can rely on a
        // store being present.
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    /// <summary>Gets the store the settings persist to.</summary>
    public ISettingsStore Store => store;

    /// <summary>
    /// Gets or sets the theme. A value that is not defined reads as
    /// <see cref="ThemeChoice.System"/>, and <see cref="ThemeChoice.System"/> is
    /// stored as the absence of the key, making it the default.
    /// </summary>
    public ThemeChoice Theme
    {
        get
        {
            // Enum.TryParse also accepts a numeric string. "7" would parse to (ThemeChoice)7, and
            // only IsDefined stops it. A missing key reads as null, which fails to parse and so
            // gives System.
            if (!Enum.TryParse(Read(ThemeKey), ignoreCase: true, out ThemeChoice theme) || !Enum.IsDefined(theme))
            {
                // A value written by an older run of a theme that no longer exists must
                // not come back as an arbitrary member.
                return ThemeChoice.System;
            }

            return theme;
        }
        // Null is written for the default, which keeps it as the absence of the key.
        set => Write(ThemeKey, value == ThemeChoice.System ? null : value.ToString());
    }

    /// <summary>
    /// Gets or sets whether animation and motion are reduced. When it is not stored,
    /// the application follows the operating system.
    /// </summary>
    public bool ReduceMotion
    {
        // False is never stored, so an explicit false and an unset key read the same. Setting
        // false clears the key, and the application follows the operating system again.
        get => bool.TryParse(Read(ReduceMotionKey), out bool reduce) && reduce;
        set => Write(ReduceMotionKey, value ? "true" : null);
    }

    /// <summary>
    /// Gets or sets whether the ribbon is collapsed to its tabs, which gives the open
    /// document more of the workspace.
    /// </summary>
    public bool RibbonCollapsed
    {
        // Only a stored "true" collapses the ribbon. A damaged value reads as expanded.
        get => bool.TryParse(Read(RibbonCollapsedKey), out bool collapsed) && collapsed;
        set => Write(RibbonCollapsedKey, value ? "true" : null);
    }

    /// <summary>
    /// Gets or sets whether the ribbon hides its rarely used buttons, for someone who
    /// does not need them.
    /// </summary>
    public bool RibbonSimplified
    {
        get => bool.TryParse(Read(RibbonSimplifiedKey), out bool simplified) && simplified;
        set => Write(RibbonSimplifiedKey, value ? "true" : null);
    }

    /// <summary>
    /// Gets or sets whether the strip of thumbnails at the foot of the workspace is hidden,
    /// which gives the open document more of the workspace.
    /// </summary>
    public bool PageStripHidden
    {
        get => bool.TryParse(Read(PageStripHiddenKey), out bool hidden) && hidden;
        set => Write(PageStripHiddenKey, value ? "true" : null);
    }

    /// <summary>
    /// Gets or sets the unit the rulers and measurement tooltips are shown in. A value that
    /// is not defined reads as <see cref="Garrarix.Pdf.Designer.Services.MeasureUnit.Millimetre"/>, and
    /// <see cref="Garrarix.Pdf.Designer.Services.MeasureUnit.Millimetre"/> is stored as the absence of the key,
    /// making it the default.
    /// </summary>
    public MeasureUnit MeasureUnit
    {
        get
        {
            // As for the theme: IsDefined rejects a numeric string that parses to an undefined
            // member.
            if (!Enum.TryParse(Read(MeasureUnitKey), ignoreCase: true, out MeasureUnit unit) || !Enum.IsDefined(unit))
            {
                // A value written by a version with another unit must not come back as an
                // arbitrary member.
                return Garrarix.Pdf.Designer.Services.MeasureUnit.Millimetre;
            }

            return unit;
        }
        set => Write(MeasureUnitKey, value == Garrarix.Pdf.Designer.Services.MeasureUnit.Millimetre ? null : value.ToString());
    }

    /// <summary>
    /// Gets or sets whether the rulers along the edges of the stage are shown. When it is not
    /// stored, they are shown.
    /// </summary>
    public bool ShowRulers
    {
        // The test is inverted so that anything except a parsable false reads as shown.
        // bool.TryParse ignores case, so "False" hides the rulers, while "no" or a damaged value
        // leaves them shown.
        get => !bool.TryParse(Read(ShowRulersKey), out bool show) || show;
        set => Write(ShowRulersKey, value ? null : "false");
    }

    /// <summary>
    /// Gets or sets whether the guides are shown. When it is not stored, they are shown.
    /// </summary>
    public bool ShowGuides
    {
        // Same inverted test as the rulers: only a parsable false hides the guides.
        get => !bool.TryParse(Read(ShowGuidesKey), out bool show) || show;
        set => Write(ShowGuidesKey, value ? null : "false");
    }

    /// <summary>
    /// Gets or sets whether an element being dragged or resized snaps to a guide, so that
    /// it can be made to meet a guide rather than merely appear to. When it is not stored,
    /// elements snap.
    /// </summary>
    public bool SnapToGuides
    {
        // Same inverted test as the rulers: only a parsable false turns snapping off.
        get => !bool.TryParse(Read(SnapToGuidesKey), out bool snap) || snap;
        set => Write(SnapToGuidesKey, value ? null : "false");
    }

    /// <summary>
    /// Gets or sets how an image added to an element is brought into the designer: a copy is
    /// embedded in the description, or the file is only referenced beside it. A value that is
    /// not defined reads as <see cref="Garrarix.Pdf.Designer.Services.ImageStorage.Embed"/>, and
    /// <see cref="Garrarix.Pdf.Designer.Services.ImageStorage.Embed"/> is stored as the absence of the key,
    /// making it the default.
    /// </summary>
    public ImageStorage ImageStorage
    {
        get
        {
            // As for the theme: IsDefined rejects a numeric string that parses to an undefined
            // member.
            if (!Enum.TryParse(Read(ImageStorageKey), ignoreCase: true, out ImageStorage storage) || !Enum.IsDefined(storage))
            {
                // A value written by a version with another storage must not come back as an
                // arbitrary member.
                return Garrarix.Pdf.Designer.Services.ImageStorage.Embed;
            }

            return storage;
        }
        set => Write(ImageStorageKey, value == Garrarix.Pdf.Designer.Services.ImageStorage.Embed ? null : value.ToString());
    }

    /// <summary>
    /// Gets the guides remembered for <paramref name="file"/>.
    /// </summary>
    /// <param name="file">The file which was open, by <see cref="System.IO.Path.GetFullPath(string)"/>.</param>
    /// <returns>The guides, in no order of consequence. Empty when the file was never edited.</returns>
    public IReadOnlyList<Guide> GuidesOf(string file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // SetGuidesOf keeps one entry per file, so the first match is the only one.
        return ReadGuideSets().FirstOrDefault(s => s.File == file)?.Guides ?? [];
    }

    /// <summary>
    /// Remembers that <paramref name="file"/> carries <paramref name="guides"/>.  A file
    /// without guides forgets the file rather than storing an empty list against it, and
    /// only the <see cref="MaxGuideFiles"/> files most recently edited are kept so that
    /// many documents cannot leave the settings file unreadable.
    /// </summary>
    /// <param name="file">The file which was open, by <see cref="System.IO.Path.GetFullPath(string)"/>.</param>
    /// <param name="guides">The guides, measured from the origin of the media box.</param>
    public void SetGuidesOf(string file, IReadOnlyList<Guide> guides)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(guides);

        // Removing the file's old entry first means a file appears at most once. The match is
        // ordinal and case-sensitive, so callers must pass the same GetFullPath form every time,
        // or a file gains a second entry.
        List<GuideSet> others = ReadGuideSets().Where(s => s.File != file).ToList();
        if (guides.Count > 0)
        {
            // The new entry goes to the front, which marks this file as the most recently edited.
            // ToList copies the guides so the stored set does not share the caller's list.
            others.Insert(0, new GuideSet(file, guides.ToList()));
        }

        // The list is most recently edited first, so Take keeps the newest MaxGuideFiles files and
        // drops the oldest. With 50 files stored, editing a 51st pushes the last one out. When no
        // file has guides left, null is written, so the key ends up absent rather than holding an
        // empty array. ToList is needed because the serializer context is typed for a List.
        Write(GuidesKey, others.Count == 0 ? null : JsonSerializer.Serialize(others.Take(MaxGuideFiles).ToList(), DesignerJsonContext.Default.ListGuideSet));
    }

    /// <summary>
    /// Reads the guides which were remembered.  An entry whose file name or guides were
    /// lost to a damaged settings file is dropped, since it carries guides no document
    /// can be matched with.
    /// </summary>
    private List<GuideSet> ReadGuideSets()
    {
        string? text = Read(GuidesKey);
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        try
        {
            // A guide whose position is not finite or whose axis is not defined is
            // discarded rather than handed to a viewer.
            List<GuideSet>? sets = JsonSerializer.Deserialize(text, DesignerJsonContext.Default.ListGuideSet);
            // Null entries, files or guide lists can appear despite the non-nullable types, so
            // they are checked here. An entry whose guides are all discarded stays as a file with
            // an empty list.
            return sets?.Where(s => s is not null && s.File is not null && s.Guides is not null)
                       .Select(s => s with { Guides = [.. s.Guides.Where(g => g is not null && double.IsFinite(g.Position) && Enum.IsDefined(g.Axis))] })
                       .ToList()
                ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Gets or sets the window geometry. A layout which is unreadable or whose
    /// numbers fall outside a plausible range is replaced by
    /// <see cref="WindowLayout.Default"/> rather than trusted.
    /// </summary>
    public WindowLayout Layout
    {
        get
        {
            string? text = Read(LayoutKey);
            if (string.IsNullOrEmpty(text))
            {
                return WindowLayout.Default;
            }

            try
            {
                // Properties missing from the JSON keep their initialiser defaults. The JSON
                // literal null yields null, which Sane turns into the default layout.
                WindowLayout? layout = JsonSerializer.Deserialize(text, DesignerJsonContext.Default.WindowLayout);
                return Sane(layout);
            }
            catch (JsonException)
            {
                return WindowLayout.Default;
            }
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Sanitising before the write keeps the stored value within range as well. A width of
            // 300 is saved as 640.
            Write(LayoutKey, JsonSerializer.Serialize(Sane(value), DesignerJsonContext.Default.WindowLayout));
        }
    }

    /// <summary>
    /// Gets or sets the file the designer license was read from, as its contents. The
    /// bytes are stored base64-encoded so they survive the round trip whatever they
    /// contain.
    /// </summary>
    public byte[]? LicenseFile
    {
        get
        {
            string? text = Read(LicenseKey);
            // The empty case is checked first because it must read as no licence rather than go to
            // the decoder.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                return Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                // A damaged value reads as no license recorded.
                return null;
            }
        }
        // An empty array is written as an empty string, which the getter reads back as no licence.
        set => Write(LicenseKey, value is null ? null : Convert.ToBase64String(value));
    }

    /// <summary>
    /// Gets or sets the documents which were open when the application closed, in the
    /// order of their tabs. A list which fails to parse is read as no documents
    /// rather than an error.
    /// </summary>
    public IReadOnlyList<SessionTab> OpenTabs
    {
        get
        {
            string? text = Read(OpenTabsKey);
            if (string.IsNullOrEmpty(text))
            {
                return [];
            }

            try
            {
                List<SessionTab>? tabs = JsonSerializer.Deserialize(text, DesignerJsonContext.Default.ListSessionTab);
                // A tab is kept only if it has a name and something to reopen: a non-empty
                // bookmark, or content, which may be an empty string. Otherwise there is nothing
                // for a restored tab to show.
                return tabs?.Where(t => t is not null && t.Name is { Length: > 0 } && (t.Bookmark is { Length: > 0 } || t.Content is not null))
                            .ToList()
                    ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // An empty list is stored as the absence of the key. ToList gives the List type the
            // serializer context expects.
            Write(OpenTabsKey, value.Count == 0 ? null : JsonSerializer.Serialize(value.ToList(), DesignerJsonContext.Default.ListSessionTab));
        }
    }

    /// <summary>
    /// Returns a layout whose numbers can be applied to a window, substituting the
    /// default for any which a store has damaged or which would lie off every screen.
    /// </summary>
    private static WindowLayout Sane(WindowLayout? layout)
    {
        if (layout is null)
        {
            return WindowLayout.Default;
        }

        WindowLayout defaults = WindowLayout.Default;
        // Each number is clamped, or replaced by its default when not finite. Width 300 becomes
        // 640, 20000 becomes 10000, and infinity becomes 1280 rather than the upper bound. The
        // booleans pass through unchanged.
        WindowLayout sane = layout with
        {
            Width = Clamp(layout.Width, 640, 10000, defaults.Width),
            Height = Clamp(layout.Height, 400, 10000, defaults.Height),
            OutlineWidth = Clamp(layout.OutlineWidth, 160, 800, defaults.OutlineWidth),
            SourceWidth = Clamp(layout.SourceWidth, 200, 1600, defaults.SourceWidth),
            PropertiesWidth = Clamp(layout.PropertiesWidth, 200, 800, defaults.PropertiesWidth),

            // A position is kept only when both coordinates are present and plausible:
            // half a position cannot be honoured, and a window saved off every screen
            // must not open where it cannot be reached.
            X = IsPosition(layout.X) && IsPosition(layout.Y) ? layout.X : (int?)null,
            Y = IsPosition(layout.X) && IsPosition(layout.Y) ? layout.Y : (int?)null,
        };
        return sane;
    }

    /// <summary>Gets a value indicating whether a coordinate lies on some screen.</summary>
    private static bool IsPosition(int? value) => value is > -16000 and < 32000;

    /// <summary>Reads <paramref name="key"/> without propagating a store failure.</summary>
    private string? Read(string key)
    {
        try
        {
            // Only these three exception types are absorbed, and any other store failure still
            // propagates. Null is what every getter treats as "not stored", so a failing read
            // yields the default.
            return store.GetValue(key);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceWarning("Cannot read the setting {0}: {1}", key, exception.Message);
            return null;
        }
    }

    /// <summary>Writes <paramref name="key"/> without propagating a store failure.</summary>
    private void Write(string key, string? value)
    {
        try
        {
            // A failed write leaves whatever value the store held before, and the next read
            // returns that value.
            store.SetValue(key, value);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A settings store which cannot be written must not take the designer down
            // with it.
            Trace.TraceWarning("Cannot save the setting {0}: {1}", key, exception.Message);
        }
    }

    /// <summary>Returns <paramref name="value"/> clamped to <paramref name="min"/>..<paramref name="max"/>, or <paramref name="fallback"/> when it is not a finite number.</summary>
    internal static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

/// <summary>
/// A document which was open when the application closed, as it is carried between
/// runs.
/// </summary>
/// <param name="Name">The name of the document.</param>
public sealed record SessionTab(string Name)
{
    /// <summary>The folder holding the document, or <see langword="null"/>.</summary>
    public string? Folder { get; init; }

    /// <summary>The bookmark data of a document which was backed by a file, or <see langword="null"/> for an untitled one.</summary>
    public string? Bookmark { get; init; }

    /// <summary>The text of an untitled document, which had no file to reopen.</summary>
    public string? Content { get; init; }

    /// <summary>Whether the document had never been saved to a file.</summary>
    public bool IsUntitled { get; init; }

    /// <summary>The template an untitled document was based on.</summary>
    public string? TemplateId { get; init; }

    /// <summary>The URL an untitled document was downloaded from.</summary>
    public string? SourceUrl { get; init; }

    /// <summary>Whether the document had unsaved changes.</summary>
    public bool IsModified { get; init; }

    /// <summary>How the document was displayed.</summary>
    public string? ViewMode { get; init; }

    /// <summary>Whether the two panes were stacked top over bottom rather than side by side.</summary>
    public bool SplitVertical { get; init; }

    /// <summary>Whether the document was the active tab.</summary>
    public bool IsActive { get; init; }
}

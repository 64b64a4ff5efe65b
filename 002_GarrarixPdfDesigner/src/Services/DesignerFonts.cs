using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Platform;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A family the Designer can put on a PDF, what it is made of, and where the face came from.</summary>
public sealed record DesignerFontFamily(string Name, int Faces, bool IsBundled)
{
    /// <summary>What makes the two kinds of family different, for the list of families.</summary>
    public string Description => $"{(Faces == 1 ? "1 face" : $"{Faces} faces")}, {(IsBundled ? "bundled" : "added by you")}";
}

/// <summary>The fonts the Designer lists for a text block's Family field, and the <see cref="Fonts"/> they are made of.</summary>
/// <remarks>
/// The list is every family of the bundled faces and of the faces the user added.
/// </remarks>
public sealed class DesignerFonts
{
    /// <summary>The largest face the Designer loads, in bytes.</summary>
    /// <remarks>
    /// This bounds what an invalid, edited or hostile file could make the app load.
    /// </remarks>
    public const long MaxFontBytes = 16L * 1024 * 1024;

    private readonly IUserFontStore store;
    private readonly Func<IEnumerable<BundledFont>> bundledSource;
    private readonly Lock gate = new();
    /// <summary>
    /// Null until Faces first runs, then the cached list that Add and Remove change in place; the
    /// store is read once per instance.
    /// </summary>
    private List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)>? faces;

    public DesignerFonts(IUserFontStore store) : this(store, InterFonts) { }

    /// <summary>Fonts with no user fonts kept anywhere: the bundled faces alone, until the app hands in its own.</summary>
    public static DesignerFonts Empty => new(new InMemoryUserFontStore());

    /// <param name="bundled">The bundled faces, in order.</param>
    public DesignerFonts(IUserFontStore store, Func<IEnumerable<BundledFont>> bundled)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(bundled);

        this.store = store;
        this.bundledSource = bundled;
    }

    /// <summary>Raised after a font has been added or removed.</summary>
    public event EventHandler? Changed;

    /// <summary>Every family the Designer can put on a PDF, bundled then added, each by name.</summary>
    /// <remarks>
    /// Grouped by name because two weights of one family are one entry in a dropdown.
    /// </remarks>
    public IReadOnlyList<DesignerFontFamily> Families
    {
        get
        {
            lock (gate)
            {
                // Grouped by family and source, so an added font declaring a bundled family's name
                // is listed as a separate entry.
                return Faces()
                    .GroupBy(face => (face.Family, face.Bundled))
                    .Select(group => new DesignerFontFamily(group.Key.Family, group.Count(), group.Key.Bundled))
                    .OrderBy(family => family.IsBundled ? 0 : 1) // Bundled first.
                    .ThenBy(family => family.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }

    /// <summary>Adds a font the user chose; the Designer then offers its family on text blocks.</summary>
    /// <returns>The family name the font declared, and whether it was kept. It is in effect for this run either way.</returns>
    public (string Family, bool Kept) Add(string fileName, byte[] content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(content);

        OpenTypeFont font = Parse(fileName, content); // Throws before anything is changed.
        bool kept;
        lock (gate)
        {
            List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)> current = Faces();
            // An added face with the same file name is replaced; bundled faces never are.
            current.RemoveAll(face => !face.Bundled && face.FileName == fileName);
            current.Add((font.FamilyName, font, fileName, false));
            // With SettingsUserFontStore, a 2 MiB face passes Parse's 16 MiB bound but is refused
            // above 1.5 MiB, so Kept is false and the face lasts only this run.
            kept = store.Save(new UserFontFile(fileName, content));
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return (font.FamilyName, kept);
    }

    /// <summary>Removes the fonts the user added under a family name; the bundled ones cannot be removed.</summary>
    /// <returns>True when one was removed.</returns>
    public bool Remove(string family)
    {
        ArgumentNullException.ThrowIfNull(family);

        List<string> removed;
        lock (gate)
        {
            List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)> current = Faces();
            // File names are gathered before removal so the store can drop each one; bundled faces
            // of the same family stay.
            removed = [.. current.Where(face => !face.Bundled && face.Family == family).Select(face => face.FileName)];
            current.RemoveAll(face => !face.Bundled && face.Family == family);
            // Store failures are not reported, so a face gone here may come back next run.
            foreach (string fileName in removed) store.Remove(fileName);
        }
        if (removed.Count > 0) Changed?.Invoke(this, EventArgs.Empty);
        return removed.Count > 0;
    }

    /// <summary>Puts every face on the font set a generation runs with.</summary>
    public void Apply(Garrarix.Pdf.Layout.IFontSet fonts)
    {
        ArgumentNullException.ThrowIfNull(fonts);

        List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)> all;
        // A copy taken under the lock, so the font set is filled outside it and a concurrent Add
        // or Remove cannot change the list being read.
        lock (gate) all = [.. Faces()];

        foreach (var face in all) fonts.Add(face.Family, face.Font);
    }

    /// <summary>A font file, or an exception saying why it cannot be used; reading it once up front means a later read cannot fail.</summary>
    private static OpenTypeFont Parse(string fileName, byte[] content)
    {
        // 16L * 1024 * 1024 is 16,777,216 bytes, the 16 MiB the message names.
        if (content.Length == 0 || content.Length > MaxFontBytes)
            throw new InvalidDataException($"{fileName} is empty or larger than 16 MiB.");

        // Out-of-memory propagates; any other failure becomes an InvalidDataException naming the
        // file.
        try { return OpenTypeFont.Load(content); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new InvalidDataException($"{fileName} is not a font file the Designer can read: {exception.Message}", exception);
        }
    }

    /// <summary>The Inter faces that come with Avalonia, in family-collection order.</summary>
    private static IEnumerable<BundledFont> InterFonts()
    {
        // Regular and Bold are the Inter family itself; the other weights are families of their own.
        (string @file, string family)[] faces =
        [
            ("Inter-Regular.ttf", "Inter"), ("Inter-Bold.ttf", "Inter"),
            ("Inter-Thin.ttf", "Inter Thin"), ("Inter-Light.ttf", "Inter Light"),
            ("Inter-Medium.ttf", "Inter Medium"), ("Inter-SemiBold.ttf", "Inter SemiBold"),
        ];
        foreach ((string file, string family) in faces)
            yield return new BundledFont(family, file, () => AssetLoader.Open(new Uri($"avares://Avalonia.Fonts.Inter/Assets/{file}")));
    }

    /// <summary>The loaded faces, bundled first then added; a face that does not read is skipped, not fatal.</summary>
    private List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)> Faces()
    {
        // Callers hold gate; the list returned is the cache itself, not a copy.
        if (faces is not null) return faces;

        List<(string Family, OpenTypeFont Font, string FileName, bool Bundled)> all = [];
        foreach (BundledFont face in bundledSource())
        {
            try
            {
                using Stream stream = face.Open();
                using MemoryStream buffer = new();
                stream.CopyTo(buffer);
                // A bundled face takes its family from the table in InterFonts, not from the font,
                // so Inter-Thin.ttf lists as Inter Thin.
                all.Add((face.Family, OpenTypeFont.Load(buffer.ToArray()), face.FileName, true));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.TraceWarning("Cannot load the bundled font {0}: {1}", face.FileName, exception.Message);
            }
        }
        foreach (UserFontFile file in store.Load())
        {
            try
            {
                OpenTypeFont font = OpenTypeFont.Load(file.Content);
                // An added face uses the family it declares; one that fails to load stays in the
                // store and is skipped on every run.
                all.Add((font.FamilyName, font, file.FileName, false)); // Added after the bundled faces.
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.TraceWarning("Cannot load the font {0}: {1}", file.FileName, exception.Message);
            }
        }

        // Cached even when a face failed, so a skipped face is not retried for the life of this
        // instance.
        return faces = all;
    }
}

using System.Collections.Concurrent;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>One face, with where it was found and what it is called for the UI.</summary>
/// <remarks>
/// "Installed" vs "Next to the template" is surfaced because the distinction matters for a template
/// that is shared: a template carries its own fonts and needs nothing else, an installed one silently
/// depends on the other computer having the same face.
/// </remarks>
public sealed record FontChoice(string Family, FontCategory Category, FontOrigin Origin)
{
    public string CategoryName => FontCatalog.CategoryName(Category);

    public string OriginName => Origin switch
    {
        FontOrigin.BuiltIn => "Built-in",
        FontOrigin.Template => "Next to the template",
        _ => "Installed",
    };

    /// <summary>For the folder browser's detail column.</summary>
    public string Details => $"{CategoryName} · {OriginName}";
}

/// <summary>
/// The fonts a template can be set in: the three built-in faces every PDF viewer has, plus the
/// faces shipped with the template, plus the ones installed on this computer.
/// </summary>
/// <remarks>
/// The template's faces and the computer's are kept as two separate snapshots. The shipped faces take
/// precedence; an installed face of the same name never overrides them in the picker.
/// </remarks>
public sealed class FontCatalog
{
    /// <summary>The PDF-native families, which do not depend on a font file.</summary>
    public static IReadOnlyList<FontChoice> BuiltIn { get; } =
    [
        new("Helvetica", FontCategory.SansSerif, FontOrigin.BuiltIn),
        new("Times", FontCategory.Serif, FontOrigin.BuiltIn),
        new("Courier", FontCategory.Monospace, FontOrigin.BuiltIn),
    ];

    /// <summary>The categories in the order the picker lists them.</summary>
    public static IReadOnlyList<FontCategory> Categories { get; } =
    [
        FontCategory.SansSerif,
        FontCategory.Serif,
        FontCategory.Monospace,
        FontCategory.Display,
        FontCategory.Handwriting,
    ];

    /// <summary>Names that always mean a built-in face and are never bound to a font file.</summary>
    private static readonly string[] Reserved = ["Helvetica", "Times", "Courier", "Times-Roman", "Symbol", "ZapfDingbats"];

    /// <summary>One installed <b>face</b> rather than one file: a <c>.ttc</c> holds several.</summary>
    internal sealed record FontFace(FontFaceName Name, FontOrigin Origin, FontFileInfo File, byte[]? Data);

    /// <summary>
    /// Keyed by record value equality; Data is an array, so it compares by reference, not by
    /// content.
    /// </summary>
    private readonly ConcurrentDictionary<FontFace, OpenTypeFont> loaded = new();
    /// <summary>
    /// Each snapshot is replaced whole and never changed, so a reader that has taken one reference
    /// sees a consistent set.
    /// </summary>
    private volatile Snapshot template = Snapshot.Empty;
    private volatile Snapshot installed = Snapshot.Empty;
    /// <summary>
    /// Starts as the built-ins, so the picker has the three faces before any font is loaded.
    /// </summary>
    private volatile IReadOnlyList<FontChoice> families = BuiltIn;

    // Kept so installed faces can be read when they are first resolved.
    private IFontProvider? provider;

    /// <summary>Whether the computer's fonts have been loaded.</summary>
    public bool HasInstalledFonts { get; private set; }

    /// <summary>
    /// Every face available to the picker: built-in, then the template's own, then the computer's.
    /// </summary>
    public IReadOnlyList<FontChoice> Families => families;

    /// <summary>Whether there are faces beyond the three built-in ones.</summary>
    public bool HasExtraFonts => families.Count > BuiltIn.Count;

    /// <summary>The name the UI shows for a category.</summary>
    public static string CategoryName(FontCategory category) => category switch
    {
        FontCategory.SansSerif => "Sans serif",
        FontCategory.Serif => "Serif",
        FontCategory.Monospace => "Monospace",
        FontCategory.Display => "Display",
        _ => "Handwriting",
    };

    /// <summary>Whether <paramref name="family"/> names one of the PDF-native faces.</summary>
    public static bool IsBuiltIn(string? family) =>
        Reserved.Contains(family?.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Enumerates and reads the computer's faces off the calling thread, then publishes them.
    /// </summary>
    public async Task LoadInstalledAsync(IFontProvider fonts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fonts);

        // On cancellation the exception leaves this await, and nothing is published: the previous
        // installed set stays.
        var faces = await Task.Run(() =>
        {
            var found = new List<FontFace>();
            IReadOnlyList<FontFileInfo> files;
            try
            {
                // If this fails the load still completes, with an empty set, and HasInstalledFonts
                // becomes true.
                files = fonts.GetFonts();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Without a list there is nothing to read; the built-in faces remain.
                return found;
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Loads one by one and skips
                // what it cannot read: the font picker must not find that a single bad file
                // in a shared folder empties the whole list.
                try
                {
                    using var stream = fonts.Open(file);
                    // A collection yields several names; each becomes its own face pointing at the
                    // same file. No bytes are kept: Resolve reads them through the provider when
                    // needed.
                    found.AddRange(FontFaceReader.Read(stream).Select(name => new FontFace(name, FontOrigin.Installed, file, null)));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    // Only these three exception types are skipped; any other ends the whole load
                    // and nothing is published.
                    continue;
                }
            }
            return found;
        }, cancellationToken).ConfigureAwait(false);

        // Set before the faces are published, because ReadProvider gives nothing while no provider
        // is kept.
        provider = fonts;
        installed = Snapshot.Create(faces);
        HasInstalledFonts = true;
        Publish();
    }

    /// <summary>
    /// Makes the faces shipped with a template available, replacing any from a previous template.
    /// </summary>
    /// <remarks>
    /// The template's own faces take precedence over an installed face of the same name, because the
    /// contents may differ from what the template's author used.
    /// </remarks>
    public int SetTemplateFonts(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var faces = new List<FontFace>();
        // If any file cannot be read, the exception leaves here and the previous template's faces
        // stay in place.
        foreach (var (path, data) in files)
            faces.AddRange(FontFaceReader.Read(data).Select(name => new FontFace(name, FontOrigin.Template, new FontFileInfo(path, path), data)));
        template = Snapshot.Create(faces);
        Publish();
        // Counts families, not files or faces: two files of one family give 1.
        return template.Families.Count;
    }

    /// <summary>
    /// The picker's entry for <paramref name="family"/>, or <see langword="null"/> when there is none.
    /// </summary>
    /// <remarks>
    /// The template's own faces win over the computer's. A built-in name is never overridden by an
    /// installed face.
    /// </remarks>
    public FontChoice? Find(string? family)
    {
        if (string.IsNullOrWhiteSpace(family))
            return null;

        var name = family.Trim();

        // The first hit in the picker's order is authoritative — it is what the picker selected.
        var chosen = families.FirstOrDefault(f => string.Equals(f.Family, name, StringComparison.OrdinalIgnoreCase));
        if (chosen is not null)
            return chosen;

        // Not a listed family, but another name of a face: answer with the family the face declares.
        var faces = template.Find(name) ?? installed.Find(name);
        // For example, a legacy name that only the template's faces register answers with the
        // template's family.
        return faces is null ? null : families.FirstOrDefault(f => string.Equals(f.Family, faces[0].Name.Family, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Registers this catalog's faces with a layout engine, or <see langword="null"/> when there are none.
    /// </summary>
    /// <remarks>
    /// With only the built-ins there is nothing to register.
    /// </remarks>
    public Action<IFontSet>? FontSet() =>
        HasExtraFonts
            ? set => set.Resolver(Resolve)
            : null;

    /// <summary>
    /// The registered font for the given family and requested weight/slant, or <see langword="null"/> for
    /// a built-in or an unknown family.
    /// </summary>
    public OpenTypeFont? Resolve(string family, bool bold, bool italic)
    {
        // A reserved name never resolves to a file, so the layout uses the PDF-native face.
        if (string.IsNullOrWhiteSpace(family) || IsBuiltIn(family))
            return null;

        var name = family.Trim();
        // The template is asked first, so a shipped face is used even when an installed face has
        // the same name.
        var faces = template.Find(name) ?? installed.Find(name);
        if (faces is null)
            return null;

        var face = Pick(faces, bold, italic);
        if (face is null)
            return null;
        if (loaded.TryGetValue(face, out var done))
            return done;

        try
        {
            // A shipped face carries its own bytes; an installed one is read through the provider.
            var data = face.Data ?? ReadProvider(face.File);
            // Null only when no provider is kept; the face then falls back to a built-in.
            if (data is null)
                return null;

            // The index selects the face within a collection.
            done = OpenTypeFont.Load(data, face.Name.Index);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                    or ArgumentException or NotSupportedException
                                    or IndexOutOfRangeException or OverflowException or FormatException)
        {
            // The file changed, vanished or cannot be read; the layout then uses the built-in.
            return null;
        }
        // Two callers loading the same face at once both load it; the first stored wins and both
        // get that instance.
        return loaded.GetOrAdd(face, done);
    }

    private byte[]? ReadProvider(FontFileInfo file)
    {
        if (provider is null)
        {
            return null;
        }

        // Exceptions from opening or copying propagate to the filter in Resolve.
        using var stream = provider.Open(file);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The best of a family's faces for the requested style: among the right italic state where there is
    /// one, for bold the face nearest 700 (the heavier on a tie); otherwise 400, then 500, then the
    /// heaviest below 400, then the lightest face.
    /// </summary>
    internal static FontFace? Pick(IReadOnlyList<FontFace> faces, bool bold, bool italic)
    {
        if (faces.Count == 0)
        {
            return null;
        }

        // The requested italic state is preferred; with none in it, every face is used, so an
        // upright request for an italic-only family still gets a face.
        var same = faces.Where(f => f.Name.Italic == italic).ToList();
        var pool = same.Count > 0 ? same : faces.ToList();
        // 600 is the bold threshold: a 600 face counts as heavy, a 590 one as regular.
        var heavy = pool.Where(f => f.Name.Weight >= 600).ToList();
        if (bold && heavy.Count > 0)
        {
            // Weights 600 and 800 are both 100 from 700; the tie goes to 800.
            return heavy.OrderBy(f => Math.Abs(f.Name.Weight - 700)).ThenByDescending(f => f.Name.Weight).First();
        }

        // A bold request with no face of 600 or more also lands here.
        var regular = pool.Where(f => f.Name.Weight < 600).ToList();
        // Regular faces 300 and 500 give 500; 100 and 300 give 300. With only 600 and 900, regular
        // is empty and the last step gives 600.
        return regular.FirstOrDefault(f => f.Name.Weight == 400)
            ?? regular.FirstOrDefault(f => f.Name.Weight == 500)
            ?? regular.Where(f => f.Name.Weight < 400).OrderByDescending(f => f.Name.Weight).FirstOrDefault()
            ?? pool.OrderBy(f => f.Name.Weight).First();
    }

    /// <summary>
    /// Rebuilds the picker's list: the three built-ins, then the template's, then the computer's.
    /// The computer's list is filtered so a face installed here cannot take the slot of a family
    /// shipped with the template.
    /// </summary>
    private void Publish()
    {
        var shipped = template.Families;
        // Compared ignoring case, so a shipped "Roboto" also hides an installed "ROBOTO".
        var taken = new HashSet<string>(shipped.Select(f => f.Family), StringComparer.OrdinalIgnoreCase);
        families =
        [
            .. BuiltIn,
            .. shipped,
            .. installed.Families.Where(f => !taken.Contains(f.Family)),
        ];
    }

    /// <summary>
    /// One indexed set of faces, from the template or from the computer.
    /// </summary>
    /// <remarks>
    /// Built once and never changed, so it can be replaced whole while readers still use the old one.
    /// </remarks>
    private sealed class Snapshot
    {
        public static Snapshot Empty { get; } = new(new Dictionary<string, List<FontFace>>(StringComparer.OrdinalIgnoreCase), []);

        private readonly Dictionary<string, List<FontFace>> byName;

        private Snapshot(Dictionary<string, List<FontFace>> byName, IReadOnlyList<FontChoice> families)
        {
            this.byName = byName;
            Families = families;
        }

        public IReadOnlyList<FontChoice> Families { get; }

        public static Snapshot Create(IEnumerable<FontFace> faces)
        {
            var byName = new Dictionary<string, List<FontFace>>(StringComparer.OrdinalIgnoreCase);
            var families = new Dictionary<string, FontChoice>(StringComparer.OrdinalIgnoreCase);
            foreach (var face in faces)
            {
                var family = face.Name.Family;
                // Faces whose family is a built-in name or contains a comma are never registered,
                // so they are neither listed nor resolvable.
                if (IsBuiltIn(family) || family.Contains(','))
                    continue;
                Add(byName, family, face);

                // Also register the face under its legacy family name, which a document may use instead.
                if (!string.Equals(face.Name.LegacyFamily, family, StringComparison.OrdinalIgnoreCase)
                    && !IsBuiltIn(face.Name.LegacyFamily) && !face.Name.LegacyFamily.Contains(','))
                    Add(byName, face.Name.LegacyFamily, face);

                // First one wins: the first face of a family decides its category and origin.
                families.TryAdd(family, new FontChoice(family, face.Name.Category, face.Origin));
            }
            // Sorted ignoring case; this is the order the picker shows within one origin.
            var list = families.Values.OrderBy(f => f.Family, StringComparer.OrdinalIgnoreCase).ToList();
            return new Snapshot(byName, list);
        }

        /// <summary>Every face registered under <paramref name="family"/>, or <see langword="null"/>.</summary>
        public List<FontFace>? Find(string family) =>
            byName.TryGetValue(family, out var faces) ? faces : null;

        private static void Add(Dictionary<string, List<FontFace>> byName, string family, FontFace face)
        {
            if (!byName.TryGetValue(family, out var faces))
                byName[family] = faces = [];
            // An equal record arriving again, such as the same file listed twice, is not added a
            // second time.
            if (!faces.Contains(face))
                faces.Add(face);
        }
    }
}

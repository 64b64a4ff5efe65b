using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Works out, for a save, the lowest PDF version a document needs. Nothing in it reaches the disk.
/// </summary>
internal static class PdfFeatureVersions
{
    // The viewer preferences that arrived with each version after 1.3 (§12.2).
    private static readonly (PdfName Key, PdfVersion Version)[] ViewerKeys =
    [
        (ViewerNames.PrintScaling, PdfVersion.Pdf16),
        (ViewerNames.Duplex, PdfVersion.Pdf17),
        (ViewerNames.PickTrayByPDFSize, PdfVersion.Pdf17),
        (ViewerNames.PrintPageRange, PdfVersion.Pdf17),
        (ViewerNames.NumCopies, PdfVersion.Pdf17),
        (ViewerNames.Enforce, PdfVersion.Pdf20)
    ];

    // The page-transition styles that need 1.5 (Table 162); the rest are 1.1.
    private static readonly PdfName[] Pdf15Transitions =
        [PdfName.Of("Fly"), PdfName.Of("Push"), PdfName.Of("Cover"), PdfName.Of("Uncover"), PdfName.Of("Fade")];

    private static readonly PdfName Style = PdfName.Of("S");

    /// <summary>
    /// The features of the document that need a version later than <paramref name="version"/>, the
    /// newest requirement first.
    /// </summary>
    public static List<PdfFeatureVersion> Newer(PdfDocument document, PdfSaveOptions options,
        PdfVersion version)
    {
        var found = new List<PdfFeatureVersion>();
        PdfDictionary catalog = document.File.Catalog;

        if (catalog.ContainsKey(DocumentNames.OCProperties))
        {
            found.Add(new PdfFeatureVersion("optional content (/OCProperties)", PdfVersion.Pdf15));
        }

        if (catalog.ContainsKey(AttachmentNames.Collection))
        {
            found.Add(new PdfFeatureVersion("a portfolio (/Collection)", PdfVersion.Pdf17));
        }

        AddFileStructure(document, options, found);

        PdfDictionary? viewer = catalog.GetDictionary(ViewerNames.ViewerPreferences);
        if (viewer is not null)
        {
            // Each key present adds its own entry, so several 1.7 keys give several entries of
            // equal version.
            foreach (var (key, keyVersion) in ViewerKeys)
            {
                if (viewer.ContainsKey(key))
                {
                    found.Add(new PdfFeatureVersion($"the viewer preference /{key}", keyVersion));
                }
            }
        }

        // A transition introduced at 1.5 is what a 1.4 file must not carry.
        if (version < PdfVersion.Pdf15)
        {
            foreach (PdfPage page in document.Pages)
            {
                PdfName? style = page.Dictionary.GetDictionary(ViewerNames.Trans)?.GetName(Style);
                if (style is not null && Array.IndexOf(Pdf15Transitions, style) >= 0)
                {
                    found.Add(new PdfFeatureVersion($"the /{style} page transition", PdfVersion.Pdf15));
                    // One page with such a transition already needs 1.5; further pages would only
                    // repeat the entry.
                    break;
                }
            }
        }

        // The checks above add entries whatever the target version, so this filter alone decides
        // which features count. A feature exactly at the version stays allowed.
        found.RemoveAll(f => f.Version <= version);
        // Newest first, so the first entry is the version the save must declare. List.Sort is not
        // stable, so entries of one version may come out in any order.
        found.Sort((a, b) => b.Version.CompareTo(a.Version));
        return found;
    }

    /// <summary>
    /// What the output writer will actually do: a compressed cross-reference stream and the objects
    /// packed in object streams are 1.5 features. An input whose cross-reference stream a full save
    /// keeps unchanged counts as well.
    /// </summary>
    private static void AddFileStructure(
        PdfDocument document,
        PdfSaveOptions options,
        List<PdfFeatureVersion> found)
    {
        if (options.ObjectStreams == PdfObjectStreamMode.Generate)
        {
            found.Add(new PdfFeatureVersion("object streams", PdfVersion.Pdf15));
        }

        IReadOnlyList<PdfXrefSection> sections = document.File.XrefSections;
        // A kept cross-reference stream counts only on a full, unchanged-format save, and only the
        // first listed section decides.
        bool inputStreamed = !options.Incremental
            && options.XrefFormat == PdfXrefFormat.Unchanged
            && sections.Count > 0
            && sections[0].IsStream;

        if (options.XrefFormat == PdfXrefFormat.Stream || inputStreamed)
        {
            found.Add(new PdfFeatureVersion("a cross-reference stream", PdfVersion.Pdf15));
        }
    }
}

/*
 * Turns a PDF into one scene per page for the editor canvas. The byte-based Build opens the
 * document and, for each page, BuildPage runs the page's content streams and then its visible
 * widget appearances through a single ContentInterpreter. That interpreter is given a flipped base
 * transform, so PDF's bottom-up space becomes top-down canvas space relative to the crop box.
 * Pictures come through a callback that builds one extractor for the whole document, and reads a
 * page's images only when the interpreter first asks for one. The ComposedDocument overload
 * renders the serialized bytes the same way, then copies each page's content area and master name
 * from the layout inspection onto the scene at the same index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Avalonia;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Builds the editor's page scenes from a composed document.
/// </summary>
public static class PageSceneBuilder
{
    /// <summary>
    /// Bits of the annotation F entry: in the PDF annotation flags, bit 2 (value 2) is Hidden and
    /// bit 6 (value 32) is NoView.
    /// </summary>
    private const long HiddenFlag = 2;
    private const long NoViewFlag = 32;

    /// <summary>Builds the scenes of a composed document without picture capture.</summary>
    public static IReadOnlyList<PageScene> Build(Garrarix.Pdf.Layout.ComposedDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        var bytes = document.ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<Garrarix.Pdf.Layout.InspectedPage> inspection;
        try
        {
            inspection = document.Inspect().Pages;
        }
        catch (InvalidOperationException)
        {
            inspection = Array.Empty<Garrarix.Pdf.Layout.InspectedPage>();
        }
        // The scenes always come from the serialized bytes; inspection only adds ContentArea and
        // MasterName.
        var scenes = Build(bytes, cancellationToken);
        if (inspection.Count == 0)
        {
            return scenes;
        }

        var enriched = new PageScene[scenes.Count];
        for (var index = 0; index < scenes.Count; index++)
        {
            var scene = scenes[index];
            // Pages beyond the inspection's count keep their plain scene. Glyphs and Widgets are
            // set by initializer, not the constructor, so they must be copied by hand.
            enriched[index] = index < inspection.Count
                ? new PageScene(scene.Number, scene.Width, scene.Height, scene.Items, scene.Warnings)
                {
                    ContentArea = inspection[index].ContentArea,
                    MasterName = inspection[index].Master,
                    Glyphs = scene.Glyphs,
                    Widgets = scene.Widgets,
                }
                : scene;
        }
        return enriched;
    }

    /// <summary>Builds the scenes of a PDF's bytes without picture capture.</summary>
    public static IReadOnlyList<PageScene> Build(ReadOnlyMemory<byte> pdf, CancellationToken cancellationToken = default)
    {
        // The document is disposed only after every page is built, and the image callback runs
        // only inside BuildPage, so the extractor never outlives it.
        using var document = PdfDocument.Open(pdf);
        PdfExtractor? extractor = null;
        var scenes = new List<PageScene>(document.Pages.Count);
        for (var index = 0; index < document.Pages.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = document.Pages[index];
            // A fresh pageIndex and pageImages per iteration give each callback its own page, and
            // the page's image list is read at most once.
            var pageIndex = index;
            IReadOnlyList<ExtractedImage>? pageImages = null;
            scenes.Add(BuildPage(page, index + 1, (number, name) =>
            {
                try {
                    // One extractor serves all pages and is created on the first picture request,
                    // so a document with no pictures never builds one.
                    extractor ??= new PdfExtractor(document.File);
                    pageImages ??= extractor.GetPage(pageIndex).Images;
                    return Match(pageImages, number, name)?.ToImageFile();
                } catch (Exception exception) when (PdfObjects.IsReadFailure(exception)) {
                    // An unreadable picture is left out; the rest of the page still draws.
                    return null;
                }
            }));
        }
        return scenes;
    }

    private static PageScene BuildPage(Garrarix.Pdf.Document.PdfPage page, int number, Func<int, string?, ReadOnlyMemory<byte>?> images)
    {
        // Min and Max accept a crop box whose corners come in either order. The matrix maps (x, y)
        // to (x - left, top - y); with a crop box [0 0 612 792], the PDF point (72, 720) lands at
        // (72, 72).
        var box = page.CropBox;
        var left = Math.Min(box.Left, box.Right);
        var top = Math.Max(box.Top, box.Bottom);
        var baseTransform = new Matrix(1, 0, 0, -1, -left, top);
        var interpreter = new ContentInterpreter(baseTransform, images);
        // Resources may sit on an ancestor in the page tree rather than on the page itself.
        var resources = Inherited(page.Dictionary, "Resources") as Garrarix.Pdf.Objects.PdfDictionary;
        interpreter.SetPageResources(resources);
        foreach (var content in Contents(page.Dictionary))
        {
            interpreter.Run(content, resources);
        }
        interpreter.Finish();
        var widgets = DrawWidgets(interpreter, page.Dictionary, baseTransform);
        interpreter.Finish();
        var warnings = interpreter.Warnings.ToList();
        // Rotation is not applied to the transform; the scene stays unrotated and carries a
        // warning instead.
        if (page.Rotation != 0)
        {
            warnings.Add("The page rotation is not shown.");
        }
        // Abs keeps the size positive for an inverted crop box.
        return new PageScene(number, Math.Abs(box.Width), Math.Abs(box.Height), interpreter.Items, warnings)
        {
            Glyphs = interpreter.Glyphs,
            Widgets = widgets,
        };
    }

    /// <summary>Draws the widgets' appearance streams onto the same canvas as the content.</summary>
    private static List<SceneWidget> DrawWidgets(ContentInterpreter interpreter, Garrarix.Pdf.Objects.PdfDictionary page, Matrix pageBase)
    {
        var widgets = new List<SceneWidget>();
        var annots = PdfObjects.Array(page, "Annots");
        if (annots is null)
        {
            return widgets;
        }
        for (var index = 0; index < annots.Count; index++)
        {
            // Entries that don't resolve to a dictionary, or that aren't widgets, are skipped.
            if (PdfObjects.Item(annots, index)?.Resolve() is not Garrarix.Pdf.Objects.PdfDictionary annot
                || PdfObjects.Name(annot, "Subtype") != "Widget")
            {
                continue;
            }
            // A hidden or no-view widget draws nothing.
            if (((long)(PdfObjects.Number(annot, "F") ?? 0) & (HiddenFlag | NoViewFlag)) != 0)
            {
                continue;
            }
            // Non-numeric entries read as 0. With the crop box above, Rect [100 700 300 720] maps
            // to the corners (100, 92) and (300, 72), and Normalize gives the box x 100, y 72,
            // width 200, height 20.
            var rect = PdfObjects.Numbers(PdfObjects.Array(annot, "Rect"));
            if (rect.Length == 4)
            {
                var corner = new Point(rect[0], rect[1]).Transform(pageBase);
                var other = new Point(rect[2], rect[3]).Transform(pageBase);
                widgets.Add(new SceneWidget(FieldName(annot), new Rect(corner, other).Normalize()));
            }
            // The appearance draws even when Rect isn't four numbers; the rect array is passed as
            // read, possibly empty.
            if (Appearance(annot) is { } form)
            {
                interpreter.DrawAppearance(form, rect);
            }
        }
        return widgets;
    }

    /// <summary>The widget's fully qualified field name — its own <c>T</c> under each ancestor's.</summary>
    private static string FieldName(Garrarix.Pdf.Objects.PdfDictionary widget)
    {
        var parts = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<Garrarix.Pdf.Objects.PdfDictionary>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // Climbs the Parent chain until a repeated dictionary, compared by reference, or 32
        // levels. Nodes without a string T add nothing.
        for (var node = widget; node is not null && seen.Add(node) && parts.Count < 32; node = PdfObjects.Dictionary(node, "Parent"))
        {
            if (PdfObjects.Get(node, "T") is Garrarix.Pdf.Objects.PdfString name)
            {
                parts.Add(name.ToText());
            }
        }
        // Root first: a widget with T "city" under a parent with T "address" gives "address.city".
        // With no T anywhere, the result is an empty string.
        parts.Reverse();
        return string.Join(".", parts);
    }

    /// <summary>
    /// The widget's normal appearance, selected by its appearance state: what the viewer shows.
    /// </summary>
    private static Garrarix.Pdf.Objects.PdfStream? Appearance(Garrarix.Pdf.Objects.PdfDictionary annotation)
    {
        var normal = PdfObjects.Get(PdfObjects.Dictionary(annotation, "AP"), "N");
        // N may be a single stream, or a dictionary of streams keyed by appearance state; without
        // an AS name, a state dictionary yields nothing.
        if (normal is Garrarix.Pdf.Objects.PdfStream form)
        {
            return form;
        }
        if (normal is not Garrarix.Pdf.Objects.PdfDictionary states)
        {
            return null;
        }
        var state = PdfObjects.Name(annotation, "AS");
        return state is null ? null : PdfObjects.Stream(states, state);
    }

    private static List<byte[]> Contents(Garrarix.Pdf.Objects.PdfDictionary page)
    {
        var contents = new List<byte[]>();
        // A single stream gives one entry. An array is joined into one buffer, with a newline
        // after each part, so tokens at part boundaries stay apart and an operator split across
        // streams still parses. Undecodable parts are skipped. Any other value, or none, leaves
        // the list empty and the page draws no content.
        switch (PdfObjects.Get(page, "Contents"))
        {
            case Garrarix.Pdf.Objects.PdfStream stream:
                if (PdfObjects.Decode(stream) is { } bytes)
                {
                    contents.Add(bytes);
                }
                break;
            case Garrarix.Pdf.Objects.PdfArray array:
                var joined = new List<byte>();
                for (var index = 0; index < array.Count; index++)
                {
                    if (PdfObjects.Item(array, index) is Garrarix.Pdf.Objects.PdfStream part
                        && PdfObjects.Decode(part) is { } partBytes)
                    {
                        joined.AddRange(partBytes);
                        joined.Add((byte)'\n');
                    }
                }
                contents.Add(joined.ToArray());
                break;
        }
        return contents;
    }

    /// <summary>An inheritable page entry, found on the page or an ancestor.</summary>
    private static Garrarix.Pdf.Objects.PdfObject? Inherited(Garrarix.Pdf.Objects.PdfDictionary page, string key)
    {
        Garrarix.Pdf.Objects.PdfDictionary? node = page;
        // The depth cap ends the walk on a cyclic or very deep Parent chain.
        for (var depth = 0; node is not null && depth < 64; depth++)
        {
            var found = PdfObjects.Get(node, key);
            if (found is not null)
            {
                return found;
            }
            node = PdfObjects.Dictionary(node, "Parent");
        }
        return null;
    }

    /// <summary>
    /// Tries the image at position number first, if its name fits; otherwise the first image that
    /// fits. For number 2 and name "Im1", images[2] is used only when it is named Im1.
    /// </summary>
    private static ExtractedImage? Match(IReadOnlyList<ExtractedImage> images, int number, string? name) =>
        number < images.Count && Matches(images[number], name) ? images[number] : images.FirstOrDefault(image => Matches(image, name));

    /// <summary>
    /// A null name matches inline images only; otherwise the resource name must match exactly.
    /// </summary>
    internal static bool Matches(ExtractedImage image, string? name) =>
        name is null ? image.IsInline : string.Equals(image.ResourceName, name, StringComparison.Ordinal);
}

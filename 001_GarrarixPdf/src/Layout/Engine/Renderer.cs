/*
 * Turns a finished layout run into PDF objects held in one object table. WriteSteps draws or
 * copies each laid-out page and yields after each one, so a caller can stream finished pages. It
 * then writes attachments, links, widgets, structure, destinations, layers, outlines, page labels,
 * deferred fonts and the catalogue. Render runs it to the end in memory; RenderAsync and
 * PageWriter write pages ahead while no file has been imported; Display hooks the drawing to read
 * pages back instead. Drawing code calls back into the renderer for fonts, graphics states,
 * imported forms, groups, links, bookmarks and widgets, which it caches or files by page index
 * until the finishing pass resolves them.
 */
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Writes a laid-out document as a PDF.</summary>
internal sealed class Renderer
{
    /// <summary>
    /// Turns canvas resources into objects added to _table. Fonts it meets are first offered to
    /// DeferFont, so a font this renderer manages gets a reserved number instead of being written
    /// at once.
    /// </summary>
    private readonly PdfResourceWriter _writer;
    private readonly LayoutRun _run;
    /// <summary>
    /// Attached files by name, filled by WriteAttachments and read by WriteFileAttachments; an
    /// attachment whose name is already present replaces the earlier one in this lookup.
    /// </summary>
    private readonly Dictionary<string, PdfReference> _attachments = new(StringComparer.Ordinal);
    private readonly TagWriter? _tags;

    /// <summary>
    /// Zero-based index of the page being drawn, equal to the number of page objects already added.
    /// Every link, bookmark, structured form and widget recorded while drawing is filed under it.
    /// </summary>
    private int _pageIndex;
    /// <summary>Page counts and set numbers, by part, for page numbering inside a part.</summary>
    private Dictionary<int, int>? _partPages;
    /// <summary>
    /// Set number per part, filled together with _partPages on the first PartOf call.
    /// </summary>
    private Dictionary<int, int>? _partSets;
    /// <summary>
    /// Called after a page is drawn and before its content is written into the page; only Display
    /// sets it.
    /// </summary>
    private Action<LaidOutPage, PdfCanvas, PdfDictionary>? _drawn;
    /// <summary>
    /// Called for each imported page once it is copied; also set only by Display.
    /// </summary>
    private Action<LaidOutPage, PdfFile, PdfDictionary>? _importedPage;
    private readonly ObjectTable _table = new();
    /// <summary>
    /// One copier per opened file, keyed by object identity, so a source placed many times is
    /// copied through one copier. Any entry here also stops early writing for good.
    /// </summary>
    private readonly Dictionary<PdfFile, ObjectCopier> _copiers = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Imported page forms by source and one-based page number, so every placement of one source
    /// page names the same form.
    /// </summary>
    private readonly Dictionary<(ImportSource Source, int Page), PdfReference> _forms = [];
    /// <summary>
    /// Imported forms that keep their own structure, with the page index they were placed on;
    /// ApplyToForm finishes each once the page objects exist.
    /// </summary>
    private readonly List<(PdfFile File, ObjectCopier Copier, PdfDictionary Page,
                           int PageIndex, PdfReference Form, PdfStream Normal, StructNode Part)> _structuredForms = [];
    /// <summary>
    /// One graphics state per opacity value, so repeated opacities name the same object.
    /// </summary>
    private readonly Dictionary<double, PdfExtGState> _opacity = new();
    private readonly Dictionary<EmbeddedFace, PdfFont> _fonts = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<EmbeddedFace, PdfEmbeddedFont> _verticalFonts = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<OpenTypeFont, PdfFont> _plainFonts = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<OpenTypeFont, EmbeddedFace> _elementFaces = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Fonts the shared registry reported full. No face maps to them any more, so this set is what
    /// lets DeferFont still defer them.
    /// </summary>
    private readonly HashSet<PdfFont> _fullFonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Reserved references with their fonts, filled in with the font objects as the last step
    /// before the catalogue is set.
    /// </summary>
    private readonly List<(PdfReference Reference, PdfFont Font)> _deferredFonts = [];
    /// <summary>
    /// Non-null only in Display: each transparency group's canvas and raw resources by form
    /// reference, which External hands to the display reader. Its presence also makes contexts
    /// track elements.
    /// </summary>
    private Dictionary<PdfReference, GroupForm>? _groups;
    /// <summary>
    /// Graphics states for transparency groups, keyed by opacity and blend mode together.
    /// </summary>
    private readonly Dictionary<(double Opacity, PdfBlendMode? Blend), PdfExtGState> _groupStates = [];
    /// <summary>
    /// Optional-content groups for print-only and screen-only elements, created on first use by
    /// OptionalContent and written by WriteOptionalContent.
    /// </summary>
    private PdfPropertyList? _printOnly;
    private PdfPropertyList? _screenOnly;
    private ContentLayers? _layers;
    /// <summary>
    /// Outline entries in drawing order, each with the page index it was recorded on; WriteOutline
    /// builds the tree from this order.
    /// </summary>
    private readonly List<(int Level, string Title, int Page, double X, double Y, StructNode? Element)> _bookmarks = [];
    /// <summary>
    /// Internal links by snapshot entry, resolved in WriteLinks once every page is placed.
    /// </summary>
    private readonly List<(int Page, PdfRectangle Rect, StructureEntry Target, PdfPoint[]? Quad, StructNode? Tag)> _links = [];
    /// <summary>
    /// Links on text, one pending annotation per key and element on a page; written by
    /// WriteAreaLinks.
    /// </summary>
    private readonly List<PendingLink> _areaLinks = [];
    /// <summary>
    /// Set only by PageWriter, where pages are drawn before the layout has finished: part positions
    /// are then unknown, and rich link descriptions are evaluated only after the page loop.
    /// </summary>
    private bool _early;
    /// <summary>
    /// Matrix from an imported page's layout space into that page's own space, set only while
    /// DrawImportedOverlay draws; null means no mapping.
    /// </summary>
    private PdfMatrix? _overlaySpace;
    /// <summary>
    /// Top-level field references built by WriteFields and merged into the AcroForm by
    /// FinishFields.
    /// </summary>
    private PdfArray? _fieldRoots;
    private readonly List<FieldWidget> _fieldWidgets = [];
    /// <summary>
    /// Standard fonts the field appearances name, by their short resource key, sorted so the /DR
    /// entries come out in one fixed order.
    /// </summary>
    private readonly SortedDictionary<string, PdfStandardFont> _fieldFonts = new(StringComparer.Ordinal);
    /// <summary>
    /// Each field dictionary with the font key its /DA names, so FinishFields can rewrite the name
    /// if the key had to be renamed.
    /// </summary>
    private readonly List<(PdfDictionary Field, string Key)> _fieldAppearances = [];

    internal Dictionary<PdfImageXObject, BackdropPixels> PixelCache { get; } = new(ReferenceEqualityComparer.Instance);

    private Renderer(LayoutRun run)
    {
        _run = run;
        // Every object the writer produces is added to this renderer's own table; the Defer hook
        // lets it swap a font for a reserved reference.
        _writer = new PdfResourceWriter(_table.Add) { Defer = DeferFont };
        // Tagging is on only when the run carries a structure; a null _tags means every tagging
        // branch below is skipped.
        _tags = run.Structure is { } structure ? new TagWriter(structure) : null;
    }

    /// <summary>Lays the document out and renders it, returning the file's bytes.</summary>
    public static byte[] Render(DocumentSpec spec, LayoutRun run)
    {
        var renderer = new Renderer(run);
        var (catalog, info) = renderer.Write(spec);
        // Serialises the table with the catalogue and info references, using the spec's
        // object-stream and file-identifier settings.
        return renderer._table.Write(catalog, info, spec.ObjectStreams, spec.FileIdentifier);
    }

    /// <summary>
    /// Lays the document out and renders it page by page, writing finished pages to the
    /// stream while it is still laying out. Returns how many pages were written ahead of it.
    /// </summary>
    public static async Task<int> RenderAsync(DocumentSpec spec, LayoutRun run, Stream stream,
                                               CancellationToken cancellationToken)
    {
        var renderer = new Renderer(run);
        // Opens the streamed write; pages flushed early go out through it before the rest of the
        // table follows.
        using var write = ObjectTable.BeginWrite(spec.ObjectStreams, spec.FileIdentifier);
        (PdfReference catalog, PdfReference? info)? written = null;
        // Once cleared by the &= below it never becomes true again, so one imported file stops
        // early writing for the rest of the document.
        var early = true;
        // WriteSteps yields null after each page and the catalogue pair last, so this loop sees
        // one step per page and then the result.
        foreach (var step in renderer.WriteSteps(spec))
        {
            if (step is { } result)
            {
                written = result;
                break;
            }

            // The first page's resources usually draw every face the document uses, so most
            // later pages add nothing new; they go out while the layout is still working and
            // only the pages that brought something new, and the catalogue, wait for it to finish.
            //
            // Imported files hold it off altogether; structure holds it off from the first tagged form.
            early &= renderer._copiers.Count == 0;
            // Flushes only when the table reports something ready; for an untagged document the
            // second argument is int.MaxValue.
            if (early && renderer._table.WriteReady(write, renderer._tags?.FirstForm ?? int.MaxValue))
            {
                await ObjectTable.FlushAsync(stream, write, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only if WriteSteps ended without its final step.
        if (written is not { } done)
        {
            throw new InvalidOperationException("The document was not finished.");
        }

        // The early-page count is read before the rest of the document is written.
        var written_early = write.WrittenEarly;
        await renderer._table.WriteAsync(stream, write, done.catalog, done.info, cancellationToken).ConfigureAwait(false);
        return written_early;
    }

    /// <summary>
    /// Only fonts this renderer hands out are deferred: a face's font, a full one, a vertical one,
    /// or one part of a colour font it made. Every other graphics object gets null and is written
    /// at once by the writer.
    /// </summary>
    private PdfReference? DeferFont(PdfGraphicsObject value)
        => value is PdfFont font
           && (_fonts.ContainsValue(font) || _fullFonts.Contains(font)
               || (font is PdfEmbeddedFont { IsVertical: true } vertical && _verticalFonts.ContainsValue(vertical))
               || (font is PdfColorFont.Part part && _fonts.ContainsValue(part.Owner)))
            ? ReserveAndDefer(font)
            : null;

    /// <summary>
    /// Reserves an object number now so page resources can name the font, and records the pair for
    /// the end of WriteSteps to fill.
    /// </summary>
    private PdfReference ReserveAndDefer(PdfFont font)
    {
        var reference = _table.ReserveObject();
        _deferredFonts.Add((reference, font));
        return reference;
    }

    /// <summary>An embedded font for the face, remembering it for the document.</summary>
    public PdfFont Font(EmbeddedFace face)
    {
        // A cached font the registry now calls full is not handed out again; the face gets a new
        // font and the old one stays in _fullFonts.
        if (!_fonts.TryGetValue(face, out var font) || Full(font))
        {
            // Only plain faces shaped by the OpenType shaper share by their OpenTypeFont, so two
            // such faces over one font reuse one font object.
            var shared = !face.IsColor && face.Shaper is OpenTypeShaper;
            if (!shared || !_plainFonts.TryGetValue(face.Font, out font) || Full(font))
            {
                // The shared registry returns one object for one face in every
                // document it feeds; a colour face has no such registry.
                font = face.IsColor
                    ? new PdfColorFont(face.Font, face.ColorOptions)
                    : _run.SharedFonts?.Font(face.Font, face.Shaper)
                      ?? new PdfEmbeddedFont(face.Font,
                             options: face.Shaper is OpenTypeShaper ? null : new PdfEmbeddedFontOptions { Shaper = face.Shaper });
            }

            // The face, and for a shared face its font too, now point at the chosen font, so the
            // next call returns it directly.
            _fonts[face] = font;
            if (shared)
            {
                _plainFonts[face.Font] = font;
            }
        }

        return font;
    }

    public PdfFont Font(OpenTypeFont font)
    {
        // Wraps a bare font in a default face once, so repeated calls reach the same face and
        // hence the same cached font.
        if (!_elementFaces.TryGetValue(font, out var face))
        {
            face = new EmbeddedFace(font);
            _elementFaces[font] = face;
        }

        return Font(face);
    }

    /// <summary>
    /// Whether the shared registry says the font is full, so that it needs a fresh one;
    /// a full font is remembered for writing.
    /// </summary>
    private bool Full(PdfFont? font)
    {
        // Without a shared registry no font is ever full.
        if (_run.SharedFonts is not { } shared || !shared.IsFull(font))
        {
            return false;
        }

        // Kept so DeferFont still defers this font after it leaves the face caches.
        _fullFonts.Add(font);
        return true;
    }

    /// <summary>The embedded font for a vertical face, remembering it for the document.</summary>
    public PdfEmbeddedFont VerticalFont(EmbeddedFace face)
    {
        // Same replacement rule as Font, with a cache of its own: vertical fonts are never shared
        // with horizontal ones.
        if (!_verticalFonts.TryGetValue(face, out var font) || Full(font))
        {
            font = _run.SharedFonts?.Font(face.Font, face.Shaper, vertical: true)
                ?? new(face.Font, new() { Vertical = true, Shaper = face.Shaper is OpenTypeShaper ? null : face.Shaper });
            _verticalFonts[face] = font;
        }

        return font;
    }

    /// <summary>The shared optional-content group a visibility names, if any.</summary>
    public PdfPropertyList? OptionalContent(Visibility visibility) => visibility switch
    {
        // Shared by every element with that visibility, whichever page holds it.
        Visibility.PrintOnly => _printOnly ??= Group("Print only", print: true, view: false),
        Visibility.ScreenOnly => _screenOnly ??= Group("Screen only", print: false, view: true),
        _ => null
    };

    /// <summary>A layer the document declared, for imported pages to switch by.</summary>
    public PdfPropertyList ContentLayer(string name)
        => (_layers ?? throw new InvalidOperationException("Layers are known only while the document is written."))
           .Content(name);

    public PdfExtGState Opacity(double opacity)
    {
        // Keyed by the exact double value, so each distinct opacity gets its own state with equal
        // fill and stroke alpha.
        if (!_opacity.TryGetValue(opacity, out var state))
        {
            state = new PdfExtGState { FillAlpha = opacity, StrokeAlpha = opacity };
            _opacity.Add(opacity, state);
        }
        return state;
    }

    /// <summary>
    /// A page brought from another PDF, as a form on the page being laid out. Each source
    /// page becomes one form for the whole document, so every placement names the same object.
    /// </summary>
    public PdfName ImportedForm(RenderContext context, ImportSource source, int page)
    {
        // Only the first placement of a source page opens the file and copies the page; later ones
        // reuse the stored reference.
        if (!_forms.TryGetValue((source, page), out var reference))
        {
            var file = _run.Open(source);
            var pages = PdfImport.Pages(file, source);
            // page is one-based: page 2 reads pages[1], and page 3 of a two-page source throws.
            if (page > pages.Count)
            {
                throw new InvalidOperationException($"{source.Name} has {pages.Count} page(s), so page {page} cannot be used as a layer.");
            }

            var copier = Copier(file);
            // The copier's tagged count and the table size are taken before the copy, and
            // UntagForms receives both as starting points.
            var tagged = copier.Tagged.Count;
            var objects = _table.Count;
            // untag is set whenever the document is tagged, so this shared form is copied without
            // its source's tags.
            reference = _table.Add(ImportedPageForm.Create(pages[page - 1], copier, _writer, untag: _tags is not null));
            if (_tags is not null)
            {
                var resources = PdfImport.Inherited(pages[page - 1], PdfName.Resources)?.Resolve() as PdfDictionary;
                // Runs only for a tagged document, after the form is in the table.
                ImportedStructure.UntagForms(_table, _writer, copier, tagged, [resources], objects);
            }
            _forms.Add((source, page), reference);
        }

        // Each placement adds a fresh resource name on the current page for the same reference.
        return AddXObject(context, "Imp", reference);
    }

    /// <summary>Whether one imported page carries any structure of its own.</summary>
    public bool HasStructure(ImportSource source, int page)
    {
        // A page beyond the source's end counts as carrying no structure rather than throwing;
        // both the catalogue's structure root and an integer /StructParents on the page must be
        // present.
        var file = _run.Open(source);
        var pages = PdfImport.Pages(file, source);
        return page <= pages.Count
            && file.Catalog.ContainsKey(PdfName.Of("StructTreeRoot"))
            && pages[page - 1].Get(PdfName.Of("StructParents")) is PdfInteger;
    }

    /// <summary>
    /// An imported page carried as a form with its own structure allowed to stay, for the
    /// page part's structure to read: one extra form per use, since the structure names
    /// the page it borrows from. Collected apart and finished once every page is written.
    /// </summary>
    public PdfName StructuredForm(RenderContext context, ImportSource source, int page, StructNode part)
    {
        // Unlike ImportedForm nothing is cached here: each call copies the page again, making one
        // form per use.
        var file = _run.Open(source);
        var pages = PdfImport.Pages(file, source);
        if (page > pages.Count)
        {
            throw new InvalidOperationException($"{source.Name} has {pages.Count} page(s), so page {page} cannot be used as a layer.");
        }

        var copier = Copier(file);
        var tagged = copier.Tagged.Count;
        var objects = _table.Count;
        // A copier for this placement alone, built over the file's shared copier and the page's
        // tagged form paths.
        var own = new ObjectCopier(file, _table, copier, ObjectCopier.TaggedFormPaths(pages[page - 1]));
        var normal = ImportedPageForm.Create(pages[page - 1], own, _writer, untag: false);
        var reference = _table.Add(normal);
        var resources = PdfImport.Inherited(pages[page - 1], PdfName.Resources)?.Resolve() as PdfDictionary;
        // Two untagging passes, one for each copier, each from the starting counts taken before
        // the copy; only the second starts from the page's resources.
        ImportedStructure.UntagForms(_table, _writer, copier, tagged, [], objects);
        ImportedStructure.UntagForms(_table, _writer, own, own.Tagged.Count, [resources], objects);
        // Recorded with the current page index and the stream itself, so ApplyToForm can finish it
        // once the page object exists.
        _structuredForms.Add((file, own, pages[page - 1], _pageIndex, reference, normal, part));
        return AddXObject(context, "Imp", reference);
    }

    /// <summary>
    /// Draws content into a transparency group form and paints that form once, with the
    /// given opacity and blend mode.
    /// </summary>
    public void TransparencyGroup(RenderContext context, Action<RenderContext> draw,
                                  double opacity, PdfBlendMode? blend)
    {
        // A canvas with no resource dictionary of its own; its resources are written into the
        // form's dictionary below.
        var inner = new PdfCanvas(null)
        {
            // Shared with the parent canvas, so images already painted there are known inside the group too.
            PaintedImages = context.Canvas.PaintedImages, LayerResolver = context.Canvas.LayerResolver,
        };
        // Raw resources that nested drawing adds through the context, such as form names from
        // AddXObject, land here rather than in the canvas.
        var fresh = new PdfDictionary();
        // The inner context takes the outer one's origin, tagging, part and element tracking, so
        // content inside the group is placed and tagged as it would be on the page.
        var content = new RenderContext(inner, context.PageHeight, context.Page, this, fresh)
        {
            Origin = context.Origin,
            CollectBookmarks = context.CollectBookmarks,
            Perspective = context.Perspective,
            Tags = context.Tags,
            Part = context.Part,
            TracksElements = context.TracksElements,
            Elements = context.Elements,
        };
        // The form's number is reserved before drawing so tagging can name it while the content is
        // produced; the stream fills it in afterwards.
        var reference = _table.Reserve();
        var tagged = context.Tags?.BeginForm(reference);
        draw(content);

        var resources = _writer.WriteResources(inner.Resources);
        // Merges the raw resources into the written ones: where both have a dictionary under one
        // name, such as XObject, each raw key is copied in and wins on a clash; any other entry is
        // set outright.
        foreach (var (name, value) in fresh)
        {
            if (value is PdfDictionary dictionary && resources.GetDictionary(name) is { } existing)
            {
                foreach (var (key, entry) in dictionary)
                {
                    existing[key] = entry;
                }
            }
            else
            {
                resources[name] = value;
            }
        }

        // The box is the whole sheet, so nothing drawn inside the group is clipped by its bounds.
        var normal = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = PdfName.Of("Form"),
            [PdfName.Of("BBox")] = context.Sheet.ToPdfArray(),
            [PdfName.Of("Group")] = new PdfDictionary
            {
                [PdfName.Type] = PdfName.Of("Group"),
                [PdfName.Of("S")] = PdfName.Of("Transparency"),
            },
            [PdfName.Resources] = resources,
        };
        // EndForm receives the dictionary before the stream is made from it, so anything it adds
        // is part of the written form.
        context.Tags?.EndForm(tagged!, normal);
        // Only Display keeps groups, for reading them back.
        _groups?.Add(reference, new(inner, fresh));

        _table.Set(reference, _writer.CreateStream(normal, inner.Content.Span));
        var formName = AddXObject(context, "Tg", reference);
        // An opacity of 1 or more leaves both alphas out, so a group that only blends changes no
        // alpha.
        if (!_groupStates.TryGetValue((opacity, blend), out var state))
        {
            state = new PdfExtGState { FillAlpha = opacity < 1 ? opacity : null, StrokeAlpha = opacity < 1 ? opacity : null, BlendMode = blend };
            _groupStates.Add((opacity, blend), state);
        }
        // The state and the Do sit inside q and Q, so the alpha and blend apply to this one
        // painting and no further.
        context.Canvas.SaveState().SetExtGState(state).Raw(Encoding.ASCII.GetBytes($"/{formName} Do")).RestoreState();
    }

    /// <summary>
    /// Names follow the number of XObjects already listed: with two present, the next form under
    /// prefix Imp is Imp3.
    /// </summary>
    private static PdfName AddXObject(RenderContext context, string prefix, PdfReference form)
    {
        var xobjects = context.Resources.GetDictionary(PdfName.XObject);
        if (xobjects is null)
        {
            xobjects = new();
            context.Resources[PdfName.XObject] = xobjects;
        }

        var name = PdfName.Of($"{prefix}{(xobjects.Count + 1).ToString(CultureInfo.InvariantCulture)}");
        xobjects[name] = form;
        return name;
    }

    /// <summary>Records a link to the element an internal link names.</summary>
    public void AddLink(PdfRectangle area, StructureEntry target, PdfPoint[]? quad = null, StructNode? tag = null)
    {
        // Painted over another page, the box and quad are in that page's space: the
        // annotation belongs to the page it was laid out for, so it is carried back.
        if (_overlaySpace is { } overlay)
        {
            // Without a quad the box's four corners are used, starting at the lower left and going
            // counter-clockwise; after mapping, the box becomes their bounding box, so a rotated
            // box grows to enclose them.
            quad = ToPageSpace(quad ?? [new(area.Left, area.Bottom), new(area.Right, area.Bottom), new(area.Right, area.Top), new(area.Left, area.Top)]);
            area = new(quad.Min(p => p.X), quad.Min(p => p.Y), quad.Max(p => p.X), quad.Max(p => p.Y));
        }

        // The target may not be placed yet - it can come later in the document - so the
        // annotation waits until every fragment is known.
        _links.Add((_pageIndex, area, target, quad, tag));
    }

    /// <summary>
    /// Outside DrawImportedOverlay _overlaySpace is null and the points come back unchanged.
    /// </summary>
    private PdfPoint[] ToPageSpace(PdfPoint[] points)
        => _overlaySpace is { } overlay ? [.. points.Select(overlay.Transform)] : points;

    /// <summary>Records a link on text to the element it names.</summary>
    public void AddLinkArea(LinkSpec link, string description, object key, PdfPoint[] quad, StructNode? tag)
    {
        // An artifact tag counts as no element, both for the merge test below and for the
        // structure parent later.
        var element = tag is { IsArtifact: false } ? tag : null;
        quad = ToPageSpace(quad);

        // Pieces of the same link on this page join one annotation.
        for (var i = _areaLinks.Count; i > 0 && _areaLinks[i - 1].Page == _pageIndex; i--)
        {
            var open = _areaLinks[i - 1];
            // A match needs the same key and the very same element object; the walk stops at the
            // first link from an earlier page, so pieces never join across pages.
            if (Equals(open.Key, key) && ReferenceEquals(open.Element, element))
            {
                open.Add(quad);
                return;
            }
        }

        // A rich description is evaluated now, from this page, except in early mode, where the
        // page list is incomplete; there the plain description stands until WriteSteps evaluates
        // it after the page loop.
        var pending = new PendingLink(_pageIndex, link, link.RichDescription is { } rich && !_early ? Final(rich, _pageIndex) : description, element, key);
        pending.Add(quad);
        _areaLinks.Add(pending);
    }

    private string Final(IReadOnlyList<TextSpan> spans, int pageIndex)
    {
        // Evaluation needs fields, a snapshot and at least one page; otherwise the spans' own text
        // is joined.
        if (_run.Fields is { } fields && _run.Snapshot is { } snapshot && _run.Pages.Count > 0)
        {
            // The index is clamped into range: page index 5 of a three-page run reads index 2.
            var index = Math.Clamp(pageIndex, 0, _run.Pages.Count - 1);
            return fields.Text(spans, _run.Pages[index].FieldPage(index), snapshot);
        }

        return string.Concat(spans.Select(s => s.ToString()));
    }

    /// <summary>Records an outline entry at a position on the current page.</summary>
    public void AddBookmark(int level, string title, double x, double y, StructNode? element = null)
    {
        // A bookmark carried back from another page lands where it was painted.
        var point = ToPageSpace([new(x, y)])[0];
        _bookmarks.Add((level, title, _pageIndex, point.X, point.Y, element));
    }

    private ObjectCopier Copier(PdfFile file)
    {
        // One copier per file object, created on first request.
        if (!_copiers.TryGetValue(file, out var copier))
        {
            copier = new(file, _table);
            _copiers.Add(file, copier);
        }
        return copier;
    }

    private (PdfReference Catalog, PdfReference? Info) Write(DocumentSpec spec)
    {
        // Runs WriteSteps to the end, passing over the per-page nulls.
        foreach (var step in WriteSteps(spec))
        {
            if (step is { } result)
            {
                return result;
            }
        }

        throw new InvalidOperationException("The document was not finished.");
    }

    /// <summary>
    /// Draws each laid-out page into its own resources and content, yielding null after each
    /// one, then writes everything else the document needs - attachments, links, widgets,
    /// structure, destinations, layers, outlines, page labels, fonts and the catalogue - and
    /// yields the catalogue and info references as the final step.
    /// </summary>
    private IEnumerable<(PdfReference Catalog, PdfReference? Info)?> WriteSteps(DocumentSpec spec,
                                                                                  IEnumerable<LaidOutPage>? pages = null)
    {
        // Layers are made here, so ContentLayer throws if asked before WriteSteps starts.
        _layers = new(spec.ContentLayers, _writer);
        // Catalogue and page-tree numbers are reserved first, so every page can name its /Parent
        // before the tree exists and the catalogue can be set last.
        var catalogReference = _table.ReserveObject();
        var pagesReference = _table.ReserveObject();
        var kids = new PdfArray();
        var pageObjects = new List<PdfDictionary>();
        // Imported pages, overlays and per-file structure are collected during the loop and
        // handled after it, when every page reference is known.
        var importedPages = new List<(PdfFile File, PdfDictionary Page, int Index, PdfImportOptions Options)>();
        var overlaidPages = new List<(int Index, PdfReference Form)>();
        var structuredParts = new Dictionary<PdfFile, ImportedPart>(ReferenceEqualityComparer.Instance);
        // The page source is the run's pages or, for PageWriter, its one-slot queue; the using
        // disposes it if the steps are abandoned early.
        using (var enumerator = (pages ?? _run.Pages).GetEnumerator())
        {
        while (enumerator.MoveNext())
        {
            var laidOut = enumerator.Current;
            _pageIndex = kids.Count;
            _tags?.BeginPage(_pageIndex);
            PdfDictionary pageObject;
            if (laidOut.Imported is { } imported)
            {
                // An imported page is copied through its file's shared copier rather than drawn.
                var file = _run.Open(FindSource(laidOut));
                pageObject = PdfImport.CopyPage(imported, Copier(file));
                importedPages.Add((file, imported, kids.Count, laidOut.ImportOptions));
                _importedPage?.Invoke(laidOut, file, imported);
                // Its overlay goes over it alone, in its own form, added once every page is placed.
                if (laidOut.Over.Count > 0)
                {
                    overlaidPages.Add((kids.Count, DrawImportedOverlay(laidOut, imported)));
                }
                // Structure is set up once per source file: the first page from a file decides its
                // tagging mode and whether a structure part opens for it.
                if (_tags is not null && !structuredParts.ContainsKey(file))
                {
                    // A part opens only when the page is not imported as an artifact and the
                    // source has a structure root; it takes the source's /Lang when present.
                    var part = laidOut.ImportTagging != ImportTagging.Artifact
                        && file.Catalog.ContainsKey(PdfName.Of("StructTreeRoot"))
                            ? _tags.BeginImport(file, file.Catalog.GetString(PdfName.Of("Lang"))?.ToText())
                            : null;
                    structuredParts.Add(file, new(file, Copier(file), laidOut.ImportTagging ?? ImportTagging.Structure, part));
                }
            }
            else
            {
                var resources = new PdfDictionary();
                var page = new PdfDictionary
                {
                    [PdfName.Type] = PdfName.Page,
                    [PdfName.MediaBox] = new PdfRectangle(0, 0, laidOut.Size.Width, laidOut.Size.Height).ToPdfArray(),
                    [PdfName.Resources] = resources,
                };
                var canvas = new PdfCanvas(null);
                // Draws every layer of the page into the canvas; resources that drawing adds
                // through the context go into the page's dictionary.
                Draw(laidOut, canvas, resources);
                // Print marks add their boxes to the page and draw after the page content, into
                // the same canvas.
                if (laidOut.Marks is { } marks)
                {
                    PrintMarks.SetBoxes(page, laidOut.Size, marks);
                    var context = new RenderContext(canvas, laidOut.Size.Height, laidOut.Info, this, resources);
                    PrintMarks.Draw(context, laidOut.Size, marks, laidOut.Slug,
                        laidOut.Fold?.Folds(laidOut.Size.Width, laidOut.Info.IsEven));
                }
                _drawn?.Invoke(laidOut, canvas, resources);
                // Writes the canvas content and its resources into the page dictionary.
                canvas.WriteTo(page, _writer);
                pageObject = page;
            }

            pageObject[PdfName.Parent] = pagesReference;
            if (_tags is not null)
            {
                // StructParents is set only when the page has tagged content, and its value is the
                // page index.
                if (_tags.HasContent(_pageIndex))
                {
                    pageObject[PdfName.Of("StructParents")] = PdfInteger.Of(_pageIndex);
                }
                // Tab order follows the structure.
                pageObject[PdfName.Of("Tabs")] = PdfName.Of("S");
            }
            pageObjects.Add(pageObject);
            // Pages are added in order, so kids[i] is always page i.
            kids.Add(_table.Add(pageObject));
            // One step per page, so the caller may write finished pages ahead.
            yield return null;
        }
        }

        // In early mode rich descriptions were left plain; now that every page exists, each is
        // evaluated from the page its link was recorded on.
        if (_early)
        {
            foreach (var link in _areaLinks)
            {
                if (link.Link.RichDescription is { } overlaid)
                {
                    link.Description = Final(overlaid, link.Page);
                }
            }
        }

        // Every imported page is registered first, so annotations linking between them find their copies.
        var imports = new ImportedAnnotations(_table, Copier);
        foreach (var (file, imported, index, _) in importedPages)
        {
            // Registration maps each source page to its new reference before any annotation is
            // copied.
            imports.Register(file, imported, (PdfReference)kids[index]);
        }
        // After every page is placed, each one's annotations come over with their linked
        // pages read against the finished page list.
        foreach (var (file, imported, index, options) in importedPages)
        {
            // Annotations copied from a structured source are recorded with their page so the
            // source's structure can take them in.
            var added = imports.Copy(file, imported, pageObjects[index], (PdfReference)kids[index], options);
            if (structuredParts.TryGetValue(file, out var part))
            {
                part.Pages.Add(new(imported, index, (PdfReference)kids[index], pageObjects[index]));
                foreach (var link in added)
                {
                    part.Annotations.Add((link, index));
                }
            }
        }
        // Each source's structure, after every page is copied.
        foreach (var part in structuredParts.Values)
        {
            // Runs once per source file, after all of its pages are placed.
            ImportedStructure.Apply(_tags, _table, _writer, part);
        }
        // One extra form per structure-bearing placement, after every page is placed.
        foreach (var (file, copier, source, index, reference, normal, part) in _structuredForms)
        {
            // Each structure-bearing placement is finished against the page it was placed on, now
            // known from kids.
            ImportedStructure.ApplyToForm(_tags, _table, _writer, copier, file, source, (PdfReference)kids[index], reference, normal, part);
        }
        // The imported pages' overlays, last of their content.
        foreach (var (index, form) in overlaidPages)
        {
            // Overlays are appended on top of the imported content, after that content's structure
            // work.
            AddImportedOverlay(pageObjects[index], form);
        }
        // Attachments are written before area links, which look them up by name.
        var files = WriteAttachments(spec);
        // Both link writers return annotations whose page destination may later become a structure
        // destination.
        var links = WriteLinks(kids, pageObjects);
        var areaLinks = WriteAreaLinks(kids, pageObjects);
        // Widgets are written after every page exists, so each can name its page, and before
        // tagging finishes, since they join the structure.
        WriteFields(kids, pageObjects);
        PdfReference? structTree = null;
        if (_tags is not null)
        {
            // Numbering runs before the destination rewrites, which read the Reference each
            // structure node carries.
            _tags.Number(_table);
            foreach (var (link, target) in links)
            {
                StructureDestination(link, target);
            }
            foreach (var (link, target) in areaLinks)
            {
                StructureDestination(link, target);
            }
            structTree = _tags.Write(_table, [.. kids.Select(k => (PdfReference)k)]);
        }
        // The name catalog first holds the page-tree node, set into its reserved number, and is
        // then reused for the real catalogue.
        var catalog = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Pages,
            [PdfName.Of("Kids")] = kids,
            [PdfName.Of("Count")] = PdfInteger.Of(kids.Count),
        };
        _table.Set(pagesReference, catalog);
        catalog = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Catalog,
            [PdfName.Of("Pages")] = pagesReference,
        };
        // The spec's language wins when non-empty, else the run's default; with both empty no
        // /Lang is written.
        var language = spec.Info?.Lang is { Length: > 0 } declared ? declared : _run.DefaultLanguage;
        if (language is { Length: > 0 })
        {
            catalog[PdfName.Of("Lang")] = new PdfString(language);
        }

        if (structTree is { } tree)
        {
            catalog[PdfName.Of("MarkInfo")] = new PdfDictionary { [PdfName.Of("Marked")] = PdfBoolean.True };
            catalog[PdfName.Of("StructTreeRoot")] = tree;
            // A tagged document with a title asks viewers to show it.
            if (spec.Info?.Title is { Length: > 0 })
            {
                catalog[PdfName.Of("ViewerPreferences")] = new PdfDictionary { [PdfName.Of("DisplayDocTitle")] = PdfBoolean.True };
            }
        }
        // Embedded files, named destinations, imported pages, fields, layers, outline and labels
        // all add entries to this one catalogue; FinishFields runs after imports.Finish, so any
        // AcroForm present by then is merged into.
        WriteEmbeddedFiles(catalog, files);
        if (AttachmentXmp.ForPresets(spec.Attachments) is { } profile)
        {
            catalog[PdfName.Metadata] = _table.Add(profile);
        }
        WriteNamedDestinations(catalog, kids);
        imports.Finish(catalog);
        FinishFields(catalog);
        WriteOptionalContent(catalog);
        WriteOutline(catalog, kids, spec);
        WritePageLabels(catalog);
        // Deferred fonts are created last, after every page, group and widget has drawn with them.
        foreach (var (reference, font) in _deferredFonts)
        {
            _table.Set(reference, font.CreateObject(_writer));
        }
        _table.Set(catalogReference, catalog);
        // The only non-null step, carrying the catalogue and the info reference, which is null
        // when there is nothing to record.
        yield return (catalogReference, WriteInfo(spec));
    }

    /// <summary>
    /// An overlay arranged over an imported page, drawn into a form whose matrix carries it
    /// from the layout's space into the page's own; links, bookmarks and widgets drawn while
    /// it is painted are carried back the same way.
    /// </summary>
    private PdfReference DrawImportedOverlay(LaidOutPage page, PdfDictionary source)
    {
        // The overlay gets its own resources and a fresh set of painted images, apart from the
        // page it covers.
        var resources = new PdfDictionary();
        var canvas = new PdfCanvas(resources) { PaintedImages = [], LayerResolver = ContentLayer };
        // Placement maps the imported page's visible box and rotation into the layout; its inverse
        // carries the overlay back. A matrix that cannot be inverted falls back to identity.
        var placement = ImportedPageForm.Placement(PdfImport.VisibleBox(source), PdfImport.Rotation(source));
        var inverse = placement.TryInvert(out var inverted) ? inverted : PdfMatrix.Identity;
        // An identity mapping leaves _overlaySpace null, so links, bookmarks and widgets skip the
        // mapping altogether.
        _overlaySpace = inverse.Equals(PdfMatrix.Identity) ? null : inverse;
        var context = new RenderContext(canvas, page.Size.Height, page.Info, this, resources)
        {
            Tags = _tags, Part = _early ? PartPosition.Unknown : PartOf(page), TracksElements = _groups is not null,
        };
        // Untagged, each item is drawn plainly; tagged, each is drawn as an artifact. The finally
        // clears the mapping even if drawing throws.
        try { foreach (var drawn in page.Over) if (_tags is null) context.DrawItem(drawn); else _tags.DrawArtifact(drawn, context, null); }
        finally { _overlaySpace = null; }
        canvas.EnsureComplete();
        // Merges the canvas's own resources into the dictionary the form will carry.
        _writer.MergeResources(resources, canvas.Resources);
        var form = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = PdfName.Of("Form"),
            [PdfName.Of("BBox")] = new PdfRectangle(0, 0, page.Size.Width, page.Size.Height).ToPdfArray(),
            [PdfName.Of("Matrix")] = inverse.ToPdfArray(),
            [PdfName.Resources] = resources,
        };
        // The form's matrix is the inverse, so content drawn in layout space lands in the imported
        // page's space.
        return _table.Add(_writer.CreateStream(form, canvas.Content.Span));
    }

    private void AddImportedOverlay(PdfDictionary page, PdfReference form)
    {
        // A new dictionary copies the page's own entries, so a resource dictionary the page
        // reaches through a reference is left as it was.
        var resources = new PdfDictionary();
        // Only a /Resources entry on the page itself is read.
        var inherited = ResolveInTable(page[PdfName.Resources]) as PdfDictionary;
        if (inherited is not null)
        {
            foreach (var (name, value) in inherited)
            {
                resources[name] = value;
            }
        }

        var xobjects = new PdfDictionary();
        var existing = ResolveInTable(resources[PdfName.XObject]) as PdfDictionary;
        if (existing is not null)
        {
            foreach (var (name, value) in existing)
            {
                xobjects[name] = value;
            }
        }
        // Picks the first free name: AwOverlay, then AwOverlay1, AwOverlay2 and so on.
        int number = 0;
        var overlayName = PdfName.Of("AwOverlay");
        while (xobjects.ContainsKey(overlayName))
        {
            overlayName = PdfName.Of($"AwOverlay{++number}");
        }
        xobjects[overlayName] = form;
        resources[PdfName.XObject] = xobjects;
        page[PdfName.Resources] = resources;
        // The Do sits inside q and Q so the overlay's state changes stop there; in a tagged
        // document it is also marked as an artifact.
        var stream = Encoding.ASCII.GetBytes(
            _tags is null
            ? $"q /{overlayName} Do Q\n"
            : $"/Artifact BMC\nq /{overlayName} Do Q\nEMC\n");
        // Appends the stream after the page's existing content, so the overlay paints on top.
        ContentOverlay.AppendOnTop(page, stream, ResolveInTable, _table.Add, _writer.CompressStreams);
    }

    /// <summary>
    /// Follows references through this document's own object table, at most 32 deep;
    /// null where one leads nowhere.
    /// </summary>
    private PdfObject? ResolveInTable(PdfObject? value)
    {
        // A reference outside 1 to the table's count resolves to null without reaching the table;
        // a value still a reference after 32 hops also gives null.
        const int MaxDepth = 32;
        for (var i = 0; i < MaxDepth && value is PdfReference reference; i++)
        {
            value = reference.Id is { Number: >= 1 } id && id.Number <= _table.Count ? _table.Get(reference) : null;
        }
        return value is PdfReference ? null : value;
    }

    /// <summary>The source an imported page came from.</summary>
    private static ImportSource FindSource(LaidOutPage page)
        => page.ImportSource ?? throw new InvalidOperationException("An imported page lost its source.");

    private void Draw(LaidOutPage page, PdfCanvas canvas, PdfDictionary resources)
    {
        // Each page starts with an empty set of painted images and the document's layers for
        // imported content.
        canvas.PaintedImages = [];
        canvas.LayerResolver = ContentLayer;
        // Part position is unknown in early mode, where later pages are not laid out yet.
        var context = new RenderContext(canvas, page.Size.Height, page.Info, this, resources)
        {
            Tags = _tags, Part = _early ? PartPosition.Unknown : PartOf(page), TracksElements = _groups is not null,
        };
        if (page.Background is { } background)
        {
            // A page's background carries nothing to read, so a tagged page draws it as an artifact.
            if (_tags is null) See(); else _tags.AsArtifact(context, See, new PdfDictionary { [PdfName.Type] = PdfName.Of("Background"), [PdfName.Of("BBox")] = context.Sheet.ToPdfArray() });
            // The background fills the whole page box in the background colour, inside its own
            // saved state.
            void See() => canvas.SaveState().SetFillColor(background).Rectangle(0, 0, page.Size.Width, page.Size.Height).Fill().RestoreState();
        }
        // A behind group first, so it lies behind the page's real content.
        var behind = page.Absolute.Where(d => d is Group { Behind: true }).ToList();
        // With no behind groups the absolute list is used as it is; otherwise they are filtered
        // out so none is drawn twice.
        var inFront = behind.Count == 0 ? page.Absolute : page.Absolute.Where(d => d is not Group { Behind: true }).ToList();
        // Reading order is tracked only on tagged pages with body items of their own.
        var reading = _tags is not null && page.OwnBody > 0;
        if (reading)
        {
            _tags.BeginReadingOrder();
        }
        // Back to front: under, behind groups, body, decoration, the other absolute items, over.
        foreach (var layer in new[] { page.Under, behind, page.Body, page.Decoration, inFront, page.Over })
        {
            // Only body and absolute items count as content, and bookmarks are collected from
            // those alone.
            var body = ReferenceEquals(layer, page.Body) || ReferenceEquals(layer, inFront) || ReferenceEquals(layer, behind);
            context.CollectBookmarks = body;
            for (var i = 0; i < layer.Count; i++)
            {
                var item = layer[i];
                if (reading)
                {
                    // Items in reading order are the absolute ones and the first OwnBody body
                    // items; later body items, under, decoration and over are not.
                    _tags.ReadingItem(ReferenceEquals(layer, behind) || ReferenceEquals(layer, inFront) || (ReferenceEquals(layer, page.Body) && i < page.OwnBody));
                }
                // Untagged pages draw everything plainly; tagged pages draw content layers, and
                // groups marked as content, plainly and the rest as artifacts.
                if (_tags is null || body || item is Group { Artifact: ArtifactKind.Content })
                {
                    context.DrawItem(item);
                    continue;
                }
                // Everything else on a tagged page is drawn as an artifact; decoration as pagination.
                _tags.DrawArtifact(item, context, ReferenceEquals(layer, page.Decoration) ? Pagination() : null);
            }
        }
        if (reading)
        {
            _tags.EndReadingOrder();
        }
    }

    private PartPosition PartOf(LaidOutPage page)
    {
        // Filled once, over every page of the run, on the first call.
        if (_partPages is null || _partSets is null)
        {
            _partPages = [];
            _partSets = [];
            var sets = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var laidOut in _run.Pages)
            {
                // Counts pages per part.
                _partPages[laidOut.Part] = _partPages.GetValueOrDefault(laidOut.Part) + 1;
                // The first page of a part decides its master, and the part takes the next set
                // number for that master. Parts 0, 1, 2 using masters A, B, A get sets 1, 1, 2; a
                // part with no master is counted under one shared key.
                if (!_partSets.ContainsKey(laidOut.Part))
                {
                    var key = laidOut.Master ?? string.Empty;
                    _partSets[laidOut.Part] = sets[key] = sets.GetValueOrDefault(key) + 1;
                }
            }
        }
        // A part never seen gives zeros for both counts.
        return new(page.SectionPage, _partPages.GetValueOrDefault(page.Part), _partSets.GetValueOrDefault(page.Part));
    }

    private static PdfDictionary Pagination() => new() { [PdfName.Type] = PdfName.Of("Pagination") };

    /// <summary>Points a laid-out internal link at the tag its target paragraph ended up carrying.</summary>
    private void StructureDestination(PdfDictionary annotation, StructureEntry target)
    {
        // Left alone unless the annotation has a page destination and the target's node was
        // written as an element.
        if (annotation.Get(PdfName.Of("Dest")) is not PdfArray destination
            || _tags?.Root.Index?.Find(target.Node) is not { Reference: { } element })
        {
            return;
        }

        // The page destination moves into a GoTo action that also names the element.
        annotation.Remove(PdfName.Of("Dest"));
        annotation[PdfName.Of("A")] = GoTo(destination, element);
    }

    private void StructureDestination(PdfDictionary annotation, ElementRef target)
    {
        // A target this document never tagged has no element in any tree, so the link keeps its page destination.
        var paragraph = _tags?.Root.Index?.Find(target);
        while (paragraph is not null && paragraph.Reference is null)
        {
            // Walking up to the nearest ancestor that was written as an element.
            paragraph = paragraph.Parent;
        }

        // A target with no written element on its ancestor chain keeps its page destination.
        if (annotation.Get(PdfName.Of("Dest")) is not PdfArray destination || paragraph?.Reference is not { } element)
        {
            return;
        }

        annotation.Remove(PdfName.Of("Dest"));
        annotation[PdfName.Of("A")] = GoTo(destination, element);
    }

    private PdfArray? Destination(ElementRef target, PdfArray kids)
    {
        // No result, no fragments, or a first fragment on a page past kids gives null; callers
        // then skip the link.
        if (_run.Result is not { } result
            || result[target] is not { Count: > 0 } fragments
            || fragments[0].PageIndex >= kids.Count)
        {
            return null;
        }

        var fragment = fragments[0];
        var page = _run.Pages[fragment.PageIndex];
        // An XYZ destination at the first fragment's left and top, with the top turned from a
        // downward layout y to an upward PDF y: on an 842-point page a fragment at y 100 lands at
        // 742. The final null keeps the viewer's zoom.
        return new()
        {
            kids[fragment.PageIndex],
            PdfName.Of("XYZ"),
            new PdfReal(Math.Round(fragment.Bounds.X, 2)),
            new PdfReal(Math.Round(page.Size.Height - fragment.Bounds.Y, 2)),
            PdfNull.Instance,
        };
    }

    private List<(PdfDictionary Annotation, ElementRef Target)> WriteAreaLinks(PdfArray kids, List<PdfDictionary> pages)
    {
        var targets = new List<(PdfDictionary, ElementRef)>();
        foreach (var link in _areaLinks)
        {
            PdfArray? destination = null;
            // A link with a target whose destination cannot be found writes nothing at all.
            if (link.Link.Target is { } target && (destination = Destination(target, kids)) is null)
            {
                continue;
            }

            // A link to an attached file becomes file-attachment annotations instead.
            if (link.Link.Attachment is { } name)
            {
                WriteFileAttachments(link, name, pages);
                continue;
            }
            // Quads are rounded to three decimals, and the Rect is the bounding box of every point
            // in every quad.
            var quads = link.Quads.Select(q => q.Select(p => new PdfPoint(Math.Round(p.X, 3), Math.Round(p.Y, 3))).ToArray()).ToList();
            var outline = quads.SelectMany(q => q).ToList();
            var area = new PdfRectangle(outline.Min(p => p.X), outline.Min(p => p.Y), outline.Max(p => p.X), outline.Max(p => p.Y));
            var array = new PdfArray();
            foreach (var piece in quads)
            {
                foreach (var point in piece)
                {
                    array.Add(new PdfReal(point.X));
                    array.Add(new PdfReal(point.Y));
                }
            }
            // Border 0 0 0 draws no border; F 4 is the print flag.
            var dictionary = new PdfDictionary
            {
                [PdfName.Type] = PdfName.Of("Annot"),
                [PdfName.Subtype] = PdfName.Of("Link"),
                [PdfName.Of("Rect")] = area.ToPdfArray(),
                [PdfName.Of("Border")] = new PdfArray { PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(0) },
                [PdfName.Of("F")] = PdfInteger.Of(4),
                [PdfName.Of("QuadPoints")] = array,
                [PdfName.Of("Contents")] = new PdfString(link.Description),
            };
            // A URI link gets a URI action with the address made ASCII; otherwise the destination
            // goes in and the pair is returned for a structure rewrite.
            if (link.Link.Uri is { } uri)
            {
                dictionary[PdfName.Of("A")] = new PdfDictionary
                {
                    [PdfName.Of("S")] = PdfName.Of("URI"),
                    [PdfName.Of("URI")] = new PdfString(Encoding.ASCII.GetBytes(AsciiUri(uri)), false),
                };
            }
            else
            {
                dictionary[PdfName.Of("Dest")] = destination!;
                targets.Add((dictionary, link.Link.Target!));
            }

            // The page's Annots array is created on first use and shared by later annotations on
            // that page.
            var annots = pages[link.Page].GetArray(PdfName.Of("Annots")) ?? [];
            pages[link.Page][PdfName.Of("Annots")] = annots;
            var annotation = _table.Add(dictionary);
            annots.Add(annotation);
            if (_tags is not null)
            {
                // A negative result means no structure parent, and StructParent is left out.
                var parent = _tags.AddAnnotation(annotation, link.Page, link.Element, "Link");
                if (parent >= 0)
                {
                    dictionary[PdfName.Of("StructParent")] = PdfInteger.Of(parent);
                }
            }
        }
        return targets;
    }

    private List<(string Name, PdfReference Reference)> WriteAttachments(DocumentSpec spec)
    {
        var files = new List<(string Name, PdfReference Reference)>(spec.Attachments.Count);
        foreach (var attachment in spec.Attachments)
        {
            // Each attachment is written under the default attachment size limit, in spec order.
            var reference = AttachmentWriter.Write(attachment, PdfLimits.Default.MaxAttachmentBytes, _table.Add);
            _attachments[attachment.Name] = reference;
            files.Add((attachment.Name, reference));
        }

        return files;
    }

    private void WriteEmbeddedFiles(PdfDictionary catalog, List<(string Name, PdfReference Reference)> files)
    {
        if (files.Count is 0)
        {
            return;
        }

        // Names are sorted by their encoded bytes, the order a name tree is searched in.
        var entries = files.Select(f => (Name: new PdfString(f.Name), f.Reference)).ToList();
        entries.Sort((a, b) => a.Name.Bytes.SequenceCompareTo(b.Name.Bytes));
        var array = new PdfArray();
        foreach (var (name, reference) in entries)
        {
            array.Add(name);
            array.Add(reference);
        }
        // Reuses a Names dictionary already in the catalogue, so named destinations and embedded
        // files share one.
        var names = catalog.Get(PdfName.Of("Names")) is PdfDictionary existing
            ? existing
            : new PdfDictionary();
        catalog[PdfName.Of("Names")] = names;
        names[PdfName.Of("EmbeddedFiles")] = _table.Add(new PdfDictionary { [PdfName.Of("Names")] = array });
        // The files are also listed in /AF, appended to an array already there.
        if (catalog.Get(PdfName.Of("AF")) is PdfArray af)
        {
            foreach (var (_, reference) in files)
            {
                af.Add(reference);
            }
        }
        else
        {
            catalog[PdfName.Of("AF")] = new PdfArray(files.Select(f => (PdfObject)f.Reference));
        }
    }

    private void WriteFileAttachments(PendingLink link, string name, List<PdfDictionary> pages)
    {
        // The error names every attached file, sorted, or none.
        if (!_attachments.TryGetValue(name, out var file))
        {
            // Naming what is attached points straight at the missing or misspelled one.
            var attached = _attachments.Count is 0 ? "none" : string.Join(", ", _attachments.Keys.Order(StringComparer.Ordinal).Select(k => $"'{k}'"));
            throw new InvalidOperationException($"The text links to the attached file '{name}', but no file of that name is attached. Attach it with d.Attach(\"{name}\", …); attached files: {attached}.");
        }

        // One annotation per quad, unlike WriteAreaLinks, which joins a link's quads into one.
        foreach (var quad in link.Quads)
        {
            var piece = quad.Select(p => new PdfPoint(Math.Round(p.X, 3), Math.Round(p.Y, 3))).ToList();
            var area = new PdfRectangle(piece.Min(p => p.X), piece.Min(p => p.Y), piece.Max(p => p.X), piece.Max(p => p.Y));
            // The normal appearance is an empty form the size of the quad's box, so nothing is
            // painted for the annotation.
            var normal = new PdfStream(new PdfDictionary
            {
                [PdfName.Type] = PdfName.XObject,
                [PdfName.Subtype] = PdfName.Of("Form"),
                [PdfName.Of("BBox")] = new PdfRectangle(0, 0, area.Width, area.Height).ToPdfArray(),
                [PdfName.Resources] = new PdfDictionary(),
            }, ReadOnlyMemory<byte>.Empty);
            var dictionary = new PdfDictionary
            {
                [PdfName.Type] = PdfName.Of("Annot"),
                [PdfName.Subtype] = PdfName.Of("FileAttachment"),
                [PdfName.Of("Rect")] = area.ToPdfArray(),
                [PdfName.Of("FS")] = file,
                [PdfName.Of("Name")] = PdfName.Of("Paperclip"),
                [PdfName.Of("F")] = PdfInteger.Of(4),
                [PdfName.Of("Contents")] = new PdfString(link.Description),
                [PdfName.Of("AP")] = new PdfDictionary { [PdfName.Of("N")] = _table.Add(normal) },
            };
            var annots = pages[link.Page].GetArray(PdfName.Of("Annots")) ?? [];
            pages[link.Page][PdfName.Of("Annots")] = annots;
            var annotation = _table.Add(dictionary);
            annots.Add(annotation);
            if (_tags is not null)
            {
                var parent = _tags.AddAnnotation(annotation, link.Page, link.Element, "Annot");
                if (parent >= 0)
                {
                    dictionary[PdfName.Of("StructParent")] = PdfInteger.Of(parent);
                }
            }
        }
    }

    /// <summary>Named destinations for every block element with an id, over the same fragments the annotations link to.</summary>
    private void WriteNamedDestinations(PdfDictionary catalog, PdfArray kids)
    {
        // Without a layout result there are no element positions, so no destinations.
        if (_run.Result is not { } result)
        {
            return;
        }

        var entries = new List<(byte[] Name, PdfString Key, PdfArray Destination)>();
        var declared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in result.Elements)
        {
            // Only id elements count, the first occurrence of an id wins, and one whose target has
            // no destination is skipped.
            if (target.Id is not { } id || target.Kind is not ElementRefKind.Id || !declared.Add(id) || Destination(target, kids) is not { } destination)
            {
                continue;
            }

            var key = new PdfString(id);
            // The encoded bytes are kept for the sort below.
            entries.Add((key.Bytes.ToArray(), key, destination));
        }
        if (entries.Count is 0)
        {
            return;
        }

        // Sorted by the encoded bytes, the order a name tree is searched in.
        entries.Sort((a, b) => a.Name.AsSpan().SequenceCompareTo(b.Name));
        var names = new PdfArray();
        foreach (var (_, key, destination) in entries)
        {
            names.Add(key);
            names.Add(destination);
        }
        // A name tree: one entry per name, already sorted.
        var tree = new PdfDictionary { [PdfName.Of("Names")] = names };
        var nameDictionary = catalog.Get(PdfName.Of("Names")) is PdfDictionary existingNames
            ? existingNames
            : new PdfDictionary();
        catalog[PdfName.Of("Names")] = nameDictionary;
        nameDictionary[PdfName.Of("Dests")] = _table.Add(tree);
    }

    /// <summary>
    /// The URI as ASCII: an internationalised host in its ASCII form and every other non-ASCII byte percent-encoded as UTF-8.
    /// </summary>
    internal static string AsciiUri(string uri)
    {
        // Only the host is converted; the user info, port, path, query and fragment are only escaped.
        int schemeEnd = uri.IndexOf(':', StringComparison.Ordinal);
        // Only a URI whose scheme is valid and is followed by // has an authority to look for a
        // host in; anything else is escaped whole.
        if (schemeEnd > 0 && IsScheme(uri.AsSpan(0, schemeEnd)) && uri.AsSpan(schemeEnd + 1).StartsWith("//", StringComparison.Ordinal))
        {
            // Skips the ':' and the two slashes.
            int hostStart = schemeEnd + 3;
            // The authority ends at the first /, ? or # after it, or at the end of the string.
            int authorityEnd = uri.IndexOfAny(['/', '?', '#'], hostStart);
            authorityEnd = authorityEnd < 0 ? uri.Length : authorityEnd;
            // The last `@` of the authority ends the user info.
            int at = uri.LastIndexOf('@', authorityEnd - 1, authorityEnd - hostStart);
            if (at >= 0)
            {
                hostStart = at + 1;
            }

            int hostEnd = authorityEnd;
            // A bracketed literal keeps its colons; otherwise a colon starts the port.
            if (hostStart < hostEnd && uri[hostStart] != '[')
            {
                int port = uri.IndexOf(':', hostStart, hostEnd - hostStart);
                if (port >= 0)
                {
                    hostEnd = port;
                }
            }

            string host = uri[hostStart..hostEnd];
            // Only a host with a non-ASCII character goes through IDN mapping to its ASCII form.
            if (host.Any(c => c > 0x7F))
            {
                try
                {
                    host = new IdnMapping().GetAscii(host);
                }
                catch (Exception ex) when (ex is ArgumentException or PlatformNotSupportedException)
                {
                    // Left as given where the conversion fails or is unavailable; the link is still drawn.
                }
            }

            return Escape(uri[..hostStart]) + Escape(host) + Escape(uri[hostEnd..]);
        }

        return Escape(uri);
    }

    // The generic syntax's own definition, RFC 3986 section 3.1: 'A' through 'Z' and
    // 'a' through 'z', followed by 'A' through 'Z', 'a' through 'z', '0' through '9',
    // '+', '-' and '.'.
    private static bool IsScheme(ReadOnlySpan<char> text)
        => char.IsAsciiLetter(text[0]) && text[1..].IndexOfAnyExcept("+-."
               + "ABCDEFGHIJKLMNOPQRSTUVWXYZ"
               + "abcdefghijklmnopqrstuvwxyz"
               + "0123456789") is -1;

    private static string Escape(string uri)
    {
        var escaped = new StringBuilder(uri.Length);
        foreach (var b in Encoding.UTF8.GetBytes(uri))
        {
            // Printable ASCII from ! to ~ is kept, so % and reserved characters pass as they are;
            // space, controls, DEL and every UTF-8 byte of a non-ASCII character become %XX, so a
            // space becomes %20.
            if (b is > 0x20 and < 0x7F)
            {
                escaped.Append((char)b);
            }
            else
            {
                // Uppercase hex, as RFC 3986 recommends.
                escaped.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return escaped.ToString();
    }

    private static PdfDictionary GoTo(PdfArray destination, PdfReference element)
    {
        // SD repeats the destination with the structure element in place of the page: [page /XYZ x
        // y null] becomes [element /XYZ x y null], while D keeps the page form.
        var target = new PdfArray { element };
        for (var i = 1; i < destination.Count; i++)
        {
            target.Add(destination[i]);
        }

        return new()
        {
            [PdfName.Of("S")] = PdfName.Of("GoTo"),
            [PdfName.Of("D")] = destination,
            [PdfName.Of("SD")] = target,
        };
    }

    /// <summary>An optional content group whose name is the reader's, listing it for printing and viewing.</summary>
    private static PdfPropertyList Group(string name, bool print, bool view)
    {
        // Usage sets the state the group takes when printing and when viewing.
        var usage = new PdfDictionary
        {
            [PdfName.Of("Print")] = new PdfDictionary { [PdfName.Of("PrintState")] = PdfName.Of(print ? "ON" : "OFF") },
            [PdfName.Of("View")] = new PdfDictionary { [PdfName.Of("ViewState")] = PdfName.Of(view ? "ON" : "OFF") },
        };
        return new(new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("OCG"),
            [PdfName.Of("Name")] = new PdfString(name),
            [PdfName.Of("Usage")] = usage,
        });
    }

    private static readonly PdfName OcProperties = PdfName.Of("OCProperties");

    private void WriteOptionalContent(PdfDictionary catalog)
    {
        var all = new PdfArray();
        var off = new PdfArray();
        var order = new PdfArray();
        // Print-only starts off in the default configuration, screen-only starts on; a group never
        // used is not written.
        foreach (var (group, defaultOff) in new (PdfPropertyList? Group, bool DefaultOff)[] { (_printOnly, true), (_screenOnly, false) })
        {
            if (group is null)
            {
                continue;
            }

            var reference = _writer.Write(group);
            all.Add(reference);
            order.Add(reference);
            if (defaultOff)
            {
                off.Add(reference);
            }
        }
        // The usage list is copied before the document's layers join all, so the automatic states
        // apply to the print and screen groups only.
        var usage = new PdfArray(all.AsEnumerable());

        // One automatic state: on the given event the listed groups follow their usage for that
        // category.
        PdfDictionary Usage(string evt, string category) => new()
        {
            [PdfName.Of("Event")] = PdfName.Of(evt),
            [PdfName.Of("OCGs")] = new PdfArray(usage.AsEnumerable()),
            [PdfName.Of("Category")] = new PdfArray([PdfName.Of(category)]),
        };
        // The document's own layers, after the print and screen groups.
        _layers?.Write(all, order, off);
        // With no group of any kind, no /OCProperties is written.
        if (all.Count is 0)
        {
            return;
        }

        var configuration = new PdfDictionary { [PdfName.Of("Order")] = order };
        // The configuration is named only when the document declares layers of its own.
        if (_layers is { Any: true })
        {
            configuration[PdfName.Of("Name")] = new PdfString("Layers");
        }
        if (usage.Count > 0)
        {
            configuration[PdfName.Of("AS")] = new PdfArray([Usage("View", "View"), Usage("Print", "Print")]);
        }
        if (off.Count > 0)
        {
            configuration[PdfName.Of("OFF")] = off;
        }
        catalog[OcProperties] = new PdfDictionary
        {
            [PdfName.Of("OCGs")] = all,
            [PdfName.Of("D")] = configuration,
        };
    }

    private void WriteOutline(PdfDictionary catalog, PdfArray kids, DocumentSpec spec)
    {
        // Entries deeper than BookmarkDepth or with an empty title are dropped before the tree is
        // built.
        var entries = _bookmarks.Where(b => b.Level <= spec.BookmarkDepth && b.Title.Length > 0).ToList();
        if (entries.Count is 0)
        {
            return;
        }

        // The root is level 0, so every entry of level 1 or more nests somewhere under it.
        var root = new OutlineNode(0, new PdfDictionary { [PdfName.Type] = PdfName.Of("Outlines") }, _table.Reserve());
        var stack = new Stack<OutlineNode>();
        stack.Push(root);
        foreach (var entry in entries)
        {
            // Pops until the top is shallower than the entry: levels 1, 2, 2, 1 give two children
            // under the first entry and a second top-level entry; a jump from 1 to 3 nests
            // straight under the 1.
            while (stack.Peek().Level >= entry.Level)
            {
                stack.Pop();
            }
            // Only the top is set; the null left and zoom keep the viewer's own.
            var destination = new PdfArray { kids[entry.Page], PdfName.Of("XYZ"), PdfNull.Instance, new PdfReal(Math.Round(entry.Y, 2)), PdfNull.Instance };
            var annotation = new PdfDictionary
            {
                [PdfName.Of("Title")] = new PdfString(entry.Title),
                [PdfName.Of("Dest")] = destination,
            };
            // An entry whose element was written as a structure element gets a GoTo action naming
            // it instead of a bare destination.
            if (entry.Element is { Reference: { } element })
            {
                // A tagged target is reached through its structure element as well as its page.
                annotation.Remove(PdfName.Of("Dest"));
                annotation[PdfName.Of("A")] = GoTo(destination, element);
            }
            // Each node reserves its number now, so siblings and parents can name it before its
            // dictionary is set.
            var node = new OutlineNode(entry.Level, annotation, _table.Reserve());
            stack.Peek().Children.Add(node);
            stack.Push(node);
        }

        // Links the children into a chain and returns a count: for a node other than the root, its
        // direct children; for the root, its children plus each child's count.
        int Count(OutlineNode node)
        {
            if (node.Children.Count is 0)
            {
                return 0;
            }
            node.Dictionary[PdfName.First] = node.Children[0].Reference;
            node.Dictionary[PdfName.Of("Last")] = node.Children[^1].Reference;

            var isRoot = ReferenceEquals(node, root);
            var total = 0;
            for (var i = 0; i < node.Children.Count; i++)
            {
                var child = node.Children[i];
                var dictionary = child.Dictionary;
                dictionary[PdfName.Parent] = node.Reference;
                if (i > 0)
                {
                    dictionary[PdfName.Of("Prev")] = node.Children[i - 1].Reference;
                }
                if (i + 1 < node.Children.Count)
                {
                    dictionary[PdfName.Of("Next")] = node.Children[i + 1].Reference;
                }
                var descendants = Count(child);
                if (descendants > 0)
                {
                    // Children of the root show their count positive, open; deeper ones negative,
                    // closed. A under the root with children a1 and a2, a1 having one child: a1
                    // gets -1, A gets 2, and the root 3.
                    dictionary[PdfName.Count] = PdfInteger.Of(isRoot ? descendants : -descendants);
                }
                total += 1 + (isRoot ? descendants : 0);
                // A child is set only after its own children are linked, so its dictionary is
                // complete when stored.
                _table.Set(child.Reference, dictionary);
            }
            return total;
        }
        root.Dictionary[PdfName.Count] = PdfInteger.Of(Count(root));
        _table.Set(root.Reference, root.Dictionary);
        catalog[PdfName.Of("Outlines")] = root.Reference;
        // Asks viewers to open with the outline panel showing.
        if (spec.ShowBookmarksPanel)
        {
            catalog[PdfName.Of("PageMode")] = PdfName.Of("UseOutlines");
        }
    }

    /// <summary>Adds the annotations and returns, for each, the structure entry the link named.</summary>
    private List<(PdfDictionary Annotation, StructureEntry Target)> WriteLinks(PdfArray kids, List<PdfDictionary> pages)
    {
        var targets = new List<(PdfDictionary, StructureEntry)>();
        // Nothing is written without links, or without a snapshot to locate their targets.
        if (_links.Count is 0 || _run.Snapshot is not { } snapshot)
        {
            return targets;
        }
        foreach (var (page, rect, target, quad, tag) in _links)
        {
            // A target missing from the snapshot, or on a page past the end, is skipped.
            if (!snapshot.Entries.TryGetValue(target, out var located) || located.Page >= kids.Count)
            {
                continue;
            }

            // The height comes from the target's page, to turn its y upward.
            var height = _run.Pages[located.Page].Size.Height;

            // A link with quads gets the box around them.
            PdfPoint[]? points = null;
            // Without quads the recorded rect is used as it is, unrounded.
            var outline = rect;
            if (quad is not null)
            {
                points = quad.Select(p => new PdfPoint(Math.Round(p.X, 3), Math.Round(p.Y, 3))).ToArray();
                outline = new PdfRectangle(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
            }

            var annotation = new PdfDictionary
            {
                [PdfName.Type] = PdfName.Of("Annot"),
                [PdfName.Subtype] = PdfName.Of("Link"),
                [PdfName.Of("Rect")] = outline.ToPdfArray(),
                [PdfName.Of("Border")] = new PdfArray { PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(0) },
                [PdfName.Of("F")] = PdfInteger.Of(4), // Print
                [PdfName.Of("Dest")] = new PdfArray { kids[located.Page], PdfName.Of("XYZ"), PdfNull.Instance,
                                                       new PdfReal(Math.Round(height - located.Y, 2)), PdfNull.Instance },
            };
            if (points is not null)
            {
                var array = new PdfArray();
                foreach (var point in points)
                {
                    array.Add(new PdfReal(point.X));
                    array.Add(new PdfReal(point.Y));
                }
                annotation[PdfName.Of("QuadPoints")] = array;
            }
            var annots = pages[page].GetArray(PdfName.Of("Annots")) ?? [];
            pages[page][PdfName.Of("Annots")] = annots;
            var annotationReference = _table.Add(annotation);
            annots.Add(annotationReference);
            if (_tags is not null)
            {
                annotation[PdfName.Of("Contents")] = new PdfString(target.TocTitle); // A tagged link describes where it goes.
                var parent = _tags.AddAnnotation(annotationReference, page, tag, "Link");
                if (parent >= 0)
                {
                    annotation[PdfName.Of("StructParent")] = PdfInteger.Of(parent);
                }
            }
            // Every written link is returned; the rewrite later acts only when the document is
            // tagged.
            targets.Add((annotation, target));
        }
        return targets;
    }

    /// <summary>
    /// Page labels, one range per run of pages whose number follows on, which a book's
    /// front matter (roman numerals) and appendices (letters) need in its own numbering.
    /// </summary>
    private void WritePageLabels(PdfDictionary catalog)
    {
        // Without page numbering no labels are written and viewers show plain page indices.
        if (!_run.HasPageNumbering)
        {
            return;
        }

        var nums = new PdfArray();
        LaidOutPage? previous = null;
        for (var i = 0; i < _run.Pages.Count; i++)
        {
            var page = _run.Pages[i];
            // A page continues the current range when its style and prefix match and its number is
            // one more: pages i, ii, iii, 1, 2 give ranges at 0, roman, and 3, decimal.
            if (previous is not null && page.NumberStyle == previous.NumberStyle && page.LabelPrefix == previous.LabelPrefix && page.LogicalNumber == previous.LogicalNumber + 1)
            {
                previous = page;
                continue;
            }

            var label = new PdfDictionary();
            // Each style maps to the PDF label letter; any other style is decimal.
            label.Add(PdfName.Of("S"), PdfName.Of(page.NumberStyle switch
            {
                NumberStyle.LowerRoman => "r",
                NumberStyle.UpperRoman => "R",
                NumberStyle.LowerLetter => "a",
                NumberStyle.UpperLetter => "A",
                _ => "D",
            }));
            var description = label;
            // St is left out for a range starting at 1, its default.
            if (page.LogicalNumber != 1)
            {
                description[PdfName.Of("St")] = PdfInteger.Of(page.LogicalNumber);
            }

            if (page.LabelPrefix is { Length: > 0 } prefix)
            {
                description[PdfName.Of("P")] = new PdfString(prefix);
            }

            // Nums pairs each range's zero-based first page index with its label.
            nums.Add(PdfInteger.Of(i));
            nums.Add(description);
            previous = page;
        }
        catalog[PdfName.Of("PageLabels")] = new PdfDictionary { [PdfName.Of("Nums")] = nums };
    }

    private PdfReference? WriteInfo(DocumentSpec spec)
    {
        var info = spec.Info;
        var metadata = spec.Metadata;
        // With no info and no custom metadata, no info dictionary is written.
        if (info is null && metadata.Count is 0)
        {
            return null;
        }

        var dictionary = new PdfDictionary();
        // Custom entries go first, in key order; standard keys set below overwrite a custom entry
        // of the same name, and empty values are never written.
        foreach (var (key, value) in metadata.OrderBy(static m => m.Key, StringComparer.Ordinal))
        {
            // An entry with rich text is written as its evaluated text.
            Set(key, spec.RichMetadataEntries.TryGetValue(key, out var markup) ? Final(markup, 0) : value);
        }
        Set("Title", info?.RichTitle is { } body ? Final(body, 0) : info?.Title);
        Set("Author", info?.Author);
        Set("Subject", info?.Subject);
        Set("Keywords", info?.Keywords);
        Set("Creator", info?.Creator);
        // The producer is always written, whatever the spec says.
        dictionary[PdfName.Of("Producer")] = new PdfString("Garrarix.PDF");
        return _table.Add(dictionary);

        void Set(string key, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                dictionary[PdfName.Of(key)] = new PdfString(value);
            }
        }
    }

    /// <summary>
    /// Lays a document out exactly as <see cref="Render"/> would, but keeps each page
    /// in memory as the instructions read back from what was drawn, so what the writer
    /// does to the same layout is visible without parsing the output.
    /// </summary>
    public static List<DisplayPage> Display(DocumentSpec spec, LayoutRun run)
    {
        var displayed = new List<DisplayPage>();
        // A non-null group map turns on element tracking and lets External find each group.
        var renderer = new Renderer(run) { _groups = [] };
        // Each drawn page is read back from its canvas and resources, with the flip matrix for the
        // page's height and External to recognise forms.
        renderer._drawn = (page, canvas, resources) =>
            displayed.Add(new(displayed.Count + 1, page.Size,
                DisplayInterpreter.Read(canvas, resources, renderer.External, DisplayInterpreter.Flip(page.Size.Height))));
        // An imported page is one placed form: its own content at its own size, lifted
        // off the page it sits on and put where the document puts it.
        renderer._importedPage = (page, file, source) =>
        {
            var importSource = FindSource(page);
            // One-based index of the source page in its file; 0 if it is not found.
            var index = PdfImport.Pages(file, importSource).FindIndex(p => ReferenceEquals(p, source)) + 1;
            var placement = ImportedPageForm.Placement(PdfImport.VisibleBox(source), PdfImport.Rotation(source)) * DisplayInterpreter.Flip(page.Size.Height);
            displayed.Add(new(displayed.Count + 1, page.Size, [new DisplayImportedPage(importSource.Name, index, placement)]));
        };
        // Drawing happens as a side effect; the written table is not serialised.
        renderer.Write(spec);
        return displayed;
    }

    /// <summary>What a form this renderer wrote stands for, for the display reader; null for any other object.</summary>
    private ExternalForm? External(PdfReference reference)
    {
        // Groups are looked up first; an imported page's form is found by scanning the form cache.
        if (_groups!.TryGetValue(reference, out var group))
        {
            return group;
        }
        // An imported page's form, as it was copied into the table.
        foreach (var ((source, index), drawn) in _forms)
        {
            if (!drawn.Equals(reference))
            {
                continue;
            }
            var content = _table.Get(drawn) as PdfStream;
            // The form's /Matrix when it has all six entries, else identity.
            var matrix = content?.Dictionary.GetArray(PdfName.Of("Matrix")) is { Count: 6 } m
                ? new PdfMatrix(Number(m[0]), Number(m[1]), Number(m[2]), Number(m[3]), Number(m[4]), Number(m[5]))
                : PdfMatrix.Identity;
            return new ImportedForm(source.Name, index, matrix);
        }
        return null;
    }

    public void AddFieldWidget(FormFieldElement field, RenderContext context, double width, double height, StructNode? tag)
    {
        var canvas = context.Canvas;
        // The widget box's corners in content space: lower left, lower right, upper right, upper
        // left.
        var corners = new[] { canvas.MapToContentSpace(0, 0), canvas.MapToContentSpace(width, 0), canvas.MapToContentSpace(width, height), canvas.MapToContentSpace(0, height) };
        // Onto the page these were mapped into, for a widget drawn into a page it composes.
        corners = ToPageSpace(corners);
        var rect = new PdfRectangle(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
        // A box thinner than 0.01 either way, or a zero or negative size, records no widget.
        if (rect.Width <= 0.01 || rect.Height <= 0.01 || width <= 0 || height <= 0)
        {
            return; // A widget seen edge on has nothing to draw.
        }

        // An affine widget's appearance is drawn in its own box and carried onto the page by
        // the form's matrix; one under a projection is drawn through the projection instead.
        var affine = canvas.IsProjecting ? null :
            Homography.Affine(new(0, 0), new(width, 0), new(0, height), corners[0], corners[1], corners[3]);
        // Exactly one of affine and projection is set: the affine matrix maps the box onto three
        // of its corners; otherwise the projection maps it onto all four.
        PdfMatrix3D? projection = affine is null ? WidgetQuads.RectangleToQuad(width, height, corners) : null;

        // Toggle buttons carry one normal appearance per state with /V and /AS naming the
        // current one; push buttons carry a down state to show while pressed.
        PdfReference Normal(bool on)
        {
            // Each call draws a fresh appearance on its own canvas, never on the page.
            var drawn = new PdfCanvas(null);
            var widgetResources = new PdfDictionary();
            var appearance = new RenderContext(drawn, context.PageHeight, context.Page, this, widgetResources) { Part = context.Part };
            drawn.LayoutPage = null;
            if (projection is { } quad)
            {
                drawn.Transform3D(quad, _ =>
                    field.DrawAppearance(appearance, width, height, on),
                    new PdfProjectionOptions { Bounds = new PdfRectangle(0, 0, width, height) });
            }
            else
            {
                field.DrawAppearance(appearance, width, height, on);
            }

            // BBox is the widget's own box under the affine matrix, or the page rect for a
            // projected appearance.
            var form = new PdfDictionary
            {
                [PdfName.Type] = PdfName.XObject,
                [PdfName.Subtype] = PdfName.Of("Form"),
                [PdfName.Of("BBox")] = (affine is null ? rect : new PdfRectangle(0, 0, width, height)).ToPdfArray(),
                [PdfName.Resources] = FormResources(drawn, widgetResources),
            };
            // An identity matrix is left out.
            if (affine is { } turn && !turn.Equals(PdfMatrix.Identity))
            {
                form[PdfName.Of("Matrix")] = new PdfArray
                {
                    new PdfReal(turn.A), new PdfReal(turn.B), new PdfReal(turn.C),
                    new PdfReal(turn.D), new PdfReal(turn.E), new PdfReal(turn.F),
                };
            }
            return _table.Add(_writer.CreateStream(form, drawn.Content.Span));
        }
        // State buttons get two appearances keyed by export value and Off; others get a single
        // one.
        var states = new PdfDictionary();
        if (field.Spec.HasStates)
        {
            states[PdfName.Of(field.Spec.ExportValue)] = Normal(true);
            states[OffState] = Normal(false);
        }
        PdfObject normal = field.Spec.HasStates ? states : Normal(false);
        // Only a push button gets a down appearance, drawn in its on state.
        var down = field.Spec.Kind == FormFieldKind.PushButton ? Normal(true) : null;
        // A turned widget names its rotation, in quarter turns.
        var rotation = affine is { } m ? QuarterTurn(m) : 0;
        // Filed under the current page index, with the rect already in page space.
        _fieldWidgets.Add(new(field, _pageIndex, rect, normal, rotation, tag) { Down = down });
    }

    private static int QuarterTurn(PdfMatrix m)
    {
        // The angle to the nearest quarter turn, where the matrix neither shears nor mirrors
        // and lies within a hundredth of a degree of it; zero for anything else.
        var degrees = Math.Atan2(m.B, m.A) * 180 / Math.PI;
        var near = (int)Math.Round(degrees / 90);
        // A=0, B=1, C=-1, D=0 is a 90 degree turn: the columns are perpendicular, the determinant
        // is 1, so it gives 90. With B=-1 and C=1 the angle is -90, which ((near % 4) + 4) % 4
        // maps to 270.
        return Math.Abs(m.A * m.C + m.B * m.D) < 1e-6 * Math.Max(1, Math.Abs(m.Determinant))
            && m.Determinant > 0 && Math.Abs(degrees - near * 90) < 0.01
                ? ((near % 4) + 4) % 4 * 90
                : 0;
    }

    private PdfDictionary FormResources(PdfCanvas canvas, PdfDictionary raw)
    {
        // Same merge as TransparencyGroup: dictionaries are merged key by key, other entries
        // replace.
        var resources = _writer.WriteResources(canvas.Resources);
        foreach (var (name, value) in raw)
        {
            if (value is PdfDictionary dictionary && resources.GetDictionary(name) is { } existing)
            {
                foreach (var (key, entry) in dictionary)
                {
                    existing[key] = entry;
                }
            }
            else
            {
                resources[name] = value;
            }
        }

        return resources;
    }

    private void WriteFields(PdfArray kids, List<PdfDictionary> pages)
    {
        if (_fieldWidgets.Count is 0)
        {
            return;
        }

        // A field with a value must not grow children of its own.
        var names = _fieldWidgets.Select(w => w.Field.Spec.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // For a.b.c this checks a.b, then a; if either is a field name itself, it throws.
            var dot = name.LastIndexOf('.');
            while (dot > 0)
            {
                if (names.Contains(name[..dot]))
                {
                    throw new InvalidOperationException($"'{name[..dot]}' is both a form field and the parent of '{name}'. A field with a value cannot have child fields: rename one of them.");
                }
                dot = name.LastIndexOf('.', dot - 1);
            }
        }

        // One group is one field: widgets sharing a name share a field dictionary, so a
        // radio group is drawn as one group of choices rather than one button per value.
        var roots = new PdfArray();
        var groups = new Dictionary<string, (PdfReference Reference, PdfArray Kids)>(StringComparer.Ordinal);
        // Groups keep the order in which each name's first widget was drawn.
        foreach (var group in _fieldWidgets.GroupBy(w => w.Field.Spec.Name, StringComparer.Ordinal))
        {
            var recorded = group.ToList();
            // A layout may place one name more than once, but the group is one field: its options
            // and value are whatever the first widget said, and every later one must say the same.
            var spec = recorded[0].Field.Spec;
            // Every widget after the first must describe the same field, or the document is
            // refused.
            if (recorded.Skip(1).Select(w => w.Field.Spec).Any(s => !spec.SameField(s)))
            {
                throw new InvalidOperationException(
                    $"Two form fields are named '{spec.Name}' but differ in kind, value or settings. Fields with one name are one field with a widget each, so give them the same settings, or different names.");
            }

            // A group carries one value between its widgets, so two selected buttons have nowhere to go.
            var selected = spec.Kind == FormFieldKind.RadioButton
                ? recorded.Where(w => w.Field.Spec.Checked).Select(w => w.Field.Spec.ExportValue).Distinct(StringComparer.Ordinal).ToList()
                : [];
            // Several widgets checked on the same export value count as one selection; two
            // different values throw.
            if (selected.Count > 1)
            {
                throw new InvalidOperationException($"The radio buttons '{spec.Name}' start with {string.Join(" and ", selected.Select(s => $"'{s}'"))} selected; a radio group has one option on at most.");
            }

            // A dotted name is its own path down the form's field hierarchy.
            var components = spec.Name.Split('.');
            // Walks down the dotted path, making one intermediate node per prefix: a.b.c and a.b.d
            // share nodes a and a.b.
            var siblings = roots;
            PdfReference? parent = null;
            for (var i = 0; i < components.Length - 1; i++)
            {
                var key = string.Join('.', components, 0, i + 1);
                if (!groups.TryGetValue(key, out var intermediate))
                {
                    var node = new PdfDictionary { [PdfName.Of("T")] = new PdfString(components[i]), [PdfName.Kids] = new PdfArray() };
                    if (parent is not null)
                    {
                        node[PdfName.Parent] = parent;
                    }
                    // The node is added to the table at once, and its Kids array is kept so later
                    // fields can append to it.
                    intermediate = (_table.Add(node), node.GetArray(PdfName.Kids)!);
                    groups.Add(key, intermediate);
                    siblings.Add(intermediate.Reference);
                }
                (parent, siblings) = intermediate;
            }

            // The field takes the last component as its partial name; a radio group gets its one
            // selected value or none.
            var field = FieldDictionary(recorded[0].Field, components[^1], selected.Count is 1 ? selected[0] : null);
            if (parent is not null)
            {
                field[PdfName.Parent] = parent;
            }
            // Reserved so child widgets can name it as /Parent before the field is set.
            var reference = _table.Reserve();
            siblings.Add(reference);
            // A single non-radio widget is merged into the field dictionary itself; radio groups
            // and repeated names get one child widget each.
            if (recorded.Count is 1 && spec.Kind is not FormFieldKind.RadioButton)
            {
                AddWidget(field, recorded[0], reference, kids, pages);
            }
            else
            {
                var widgets = new PdfArray();
                field[PdfName.Kids] = widgets;
                foreach (var widget in recorded)
                {
                    var kid = new PdfDictionary { [PdfName.Parent] = reference };
                    var childReference = _table.Add(kid);
                    AddWidget(kid, widget, childReference, kids, pages);
                    widgets.Add(childReference);
                }
            }
            _table.Set(reference, field);
        }
        _fieldRoots = roots;
    }

    /// <summary>The field dictionary shared by a field's widgets.</summary>
    private PdfDictionary FieldDictionary(FormFieldElement element, string partialName, string? radioValue)
    {
        var spec = element.Spec;
        // Field flag bits: 1 read-only, 2 required, 1<<12 multiline text, 3<<14 no-toggle-to-off
        // plus radio, 1<<16 push button, 1<<17 combo, 1<<18 editable combo, 1<<21 multi-select
        // list.
        var flags = (spec.ReadOnly ? 1 : 0) | (spec.Required ? 2 : 0)
                  | spec.Kind switch
                  {
                      FormFieldKind.Text => spec.Multiline ? 1 << 12 : 0,
                      FormFieldKind.RadioButton => 3 << 14, // /NoToggleToOff, /Radio
                      FormFieldKind.PushButton => 1 << 16,
                      FormFieldKind.ComboBox => (1 << 17) | (spec.Editable ? 1 << 18 : 0),
                      FormFieldKind.ListBox => spec.MultiSelect ? 1 << 21 : 0,
                      _ => 0,
                  };
        // FT is text, choice for both list kinds, signature, or button for everything else.
        var field = new PdfDictionary
        {
            [FieldType] = PdfName.Of(spec.Kind switch
            {
                FormFieldKind.Text => "Tx",
                FormFieldKind.ComboBox or FormFieldKind.ListBox => "Ch",
                FormFieldKind.Signature => "Sig",
                _ => "Btn",
            }),
            [PdfName.Of("T")] = new PdfString(partialName),
            [PdfName.Of("TU")] = new PdfString(spec.Description),
        };
        // Every field but a signature gets a /DA naming a standard font; its key is stored for /DR
        // and for any rename.
        if (spec.Kind is not FormFieldKind.Signature)
        {
            // The default appearance a viewer redraws the field's text with, in a standard font.
            var font = element.RegenerationFont;
            var key = FontKey(font);
            // The first font stored under a key stays.
            _fieldFonts.TryAdd(key, font);
            field[PdfName.Of("DA")] = new PdfString(DefaultAppearance(key, element.RegenerationSize, element.Color));
            _fieldAppearances.Add((field, key));
        }
        if (flags is not 0)
        {
            field[FieldFlags] = PdfInteger.Of(flags);
        }
        switch (spec.Kind)
        {
            case FormFieldKind.Text:
                if (spec.Value is { Length: > 0 } value)
                {
                    field[PdfName.Of("V")] = new PdfString(value);
                }
                if (spec.MaxLength > 0)
                {
                    field[PdfName.Of("MaxLen")] = PdfInteger.Of(spec.MaxLength);
                }
                break;
            case FormFieldKind.CheckBox:
                // A checked box's value is its export value as a name; unchecked is Off.
                field[PdfName.Of("V")] = spec.Checked ? PdfName.Of(spec.ExportValue) : OffState;
                break;
            case FormFieldKind.RadioButton:
                field[PdfName.Of("V")] = radioValue is null ? OffState : PdfName.Of(radioValue);
                break;
            case FormFieldKind.ComboBox or FormFieldKind.ListBox:
                // An option whose value and text match is a bare string; otherwise a [value text]
                // pair.
                field[PdfName.Of("Opt")] = new PdfArray(spec.Options.Select(o => o.Value == o.Text
                    ? (PdfObject)new PdfString(o.Value)
                    : new PdfArray([new PdfString(o.Value), new PdfString(o.Text)])));
                // A combo box's selection is its non-empty value; a list box uses its selected
                // list.
                var selection = spec.Kind is FormFieldKind.ComboBox
                    ? spec.Value is { Length: > 0 } v ? new[] { v } : []
                    : spec.Selected;
                // One selection is written as a string, several as an array, none leaves V out.
                if (selection.Count is 1)
                {
                    field[PdfName.Of("V")] = new PdfString(selection[0]);
                }
                else if (selection.Count > 1)
                {
                    field[PdfName.Of("V")] = new PdfArray(selection.Select(s => (PdfObject)new PdfString(s)));
                }
                var indices = new PdfArray();
                for (var i = 0; i < spec.Options.Count; i++)
                {
                    if (selection.Contains(spec.Options[i].Value))
                    {
                        indices.Add(PdfInteger.Of(i));
                    }
                }
                if (indices.Count > 0)
                {
                    field[PdfName.Of("I")] = indices;
                }
                break;
        }
        return field;
    }

    private void AddWidget(PdfDictionary widget, FieldWidget recorded, PdfReference reference, PdfArray kids, List<PdfDictionary> pages)
    {
        var spec = recorded.Field.Spec;
        // Border colour as one grey component, 0.5.
        var characteristics = new PdfDictionary { [PdfName.Of("BC")] = new PdfArray { new PdfReal(0.5) } };
        // Check boxes and radio buttons get their caption character; a push button also gets a 0.9
        // grey background and its caption text, empty if none.
        switch (spec.Kind)
        {
            case FormFieldKind.CheckBox:
                characteristics[PdfName.Of("CA")] = new PdfString("4");
                break;
            case FormFieldKind.RadioButton:
                characteristics[PdfName.Of("CA")] = new PdfString("l");
                break;
            case FormFieldKind.PushButton:
                characteristics[PdfName.Of("BG")] = new PdfArray { new PdfReal(0.9) };
                characteristics[PdfName.Of("CA")] = new PdfString(spec.Caption ?? "");
                break;
        }
        if (recorded.Rotation is not 0)
        {
            characteristics[PdfName.Of("R")] = PdfInteger.Of(recorded.Rotation);
        }
        widget[PdfName.Type] = PdfName.Of("Annot");
        widget[PdfName.Subtype] = PdfName.Of("Widget");
        // Rect is rounded to three decimals.
        widget[PdfName.Of("Rect")] = new PdfRectangle(Math.Round(recorded.Rect.Left, 3), Math.Round(recorded.Rect.Bottom, 3),
                                                       Math.Round(recorded.Rect.Right, 3), Math.Round(recorded.Rect.Top, 3)).ToPdfArray();
        widget[PdfName.Of("F")] = PdfInteger.Of(4); // Print
        // P names the page the widget sits on.
        widget[PdfName.Of("P")] = kids[recorded.Page];
        widget[PdfName.Of("MK")] = characteristics;
        // A solid border one unit wide.
        widget[PdfName.Of("BS")] = new PdfDictionary
        {
            [PdfName.Of("W")] = PdfInteger.Of(1),
            [PdfName.Of("S")] = PdfName.Of("S"),
        };
        widget[PdfName.Of("Contents")] = new PdfString(spec.Description);
        var appearance = new PdfDictionary { [PdfName.N] = recorded.Normal };
        if (recorded.Down is { } down)
        {
            appearance[PdfName.Of("D")] = down;
        }
        widget[PdfName.Of("AP")] = appearance;
        // AS names the current state, one of the two appearance keys.
        if (spec.HasStates)
        {
            widget[PdfName.Of("AS")] = spec.Checked ? PdfName.Of(spec.ExportValue) : OffState;
        }
        if (spec.Kind is FormFieldKind.PushButton)
        {
            // H P shows the down appearance while the button is pressed.
            widget[PdfName.Of("H")] = PdfName.Of("P");
            if (spec.Action is { } action)
            {
                widget[PdfName.Of("A")] = ActionDictionary(action);
            }
        }
        var annots = pages[recorded.Page].GetArray(PdfName.Of("Annots")) ?? [];
        pages[recorded.Page][PdfName.Of("Annots")] = annots;
        annots.Add(reference);
        if (_tags is not null)
        {
            // Artifact tags give no structure parent; a negative result leaves StructParent out.
            var parent = _tags.AddAnnotation(reference, recorded.Page, recorded.Tag is { IsArtifact: false } tag ? tag : null, "Form");
            if (parent >= 0)
            {
                widget[PdfName.Of("StructParent")] = PdfInteger.Of(parent);
            }
        }
    }

    /// <summary>Merges the document's widgets into the AcroForm already in the catalogue, or creates one.</summary>
    private void FinishFields(PdfDictionary catalog)
    {
        // With no widgets written there is nothing to merge.
        if (_fieldRoots is null)
        {
            return;
        }

        var name = PdfName.Of("AcroForm");
        // An AcroForm already in the catalogue, followed through the table, is extended; otherwise
        // a new one is added.
        if (ResolveInTable(catalog[name]) is not PdfDictionary acroForm)
        {
            acroForm = new();
            catalog[name] = _table.Add(acroForm);
        }
        // When imported pages brought fields, their top-level names are gathered, a layout field
        // whose first path component matches one throws, and the layout's roots are appended.
        if (ResolveInTable(acroForm[PdfName.Of("Fields")]) is PdfArray existing)
        {
            var taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in existing)
            {
                if (ResolveInTable(field) is PdfDictionary imported && ResolveInTable(imported[PdfName.Of("T")]) is PdfString title)
                {
                    taken.Add(title.ToText());
                }
            }
            foreach (var spec in _fieldWidgets.Select(w => w.Field.Spec))
            {
                // For a.b.c only a is compared.
                var root = spec.Name.Split('.')[0];
                if (taken.Contains(root))
                {
                    throw new InvalidOperationException($"The form field '{spec.Name}' clashes with the field '{root}' of an imported page. Fields with one name are one field, so give the layout field another name.");
                }
            }
            foreach (var reference in _fieldRoots)
            {
                existing.Add(reference);
            }
        }
        else
        {
            acroForm[PdfName.Of("Fields")] = _fieldRoots;
        }

        // Every font an appearance names is declared under /DR, where a viewer's
        // own field editing looks for it.
        if (ResolveInTable(acroForm[PdfName.Of("DR")]) is not PdfDictionary resources)
        {
            resources = new PdfDictionary();
            acroForm[PdfName.Of("DR")] = resources;
        }
        if (ResolveInTable(resources[PdfName.Font]) is not PdfDictionary fonts)
        {
            fonts = new PdfDictionary();
            resources[PdfName.Font] = fonts;
        }
        // Helv is always declared, since the AcroForm's default appearance below can name it.
        _fieldFonts.TryAdd("Helv", PdfStandardFont.Helvetica); // The default appearance below asks for it.
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, font) in _fieldFonts)
        {
            var chosen = key;
            // While the name holds a font with another BaseFont, tries key_1, key_2 and so on; a
            // name already holding the same font is reused.
            for (var number = 1; ResolveInTable(fonts[PdfName.Of(chosen)]) is PdfDictionary stored && !NamesFont(stored, font); number++)
            {
                // A source with another font under the name is left alone, and the
                // appearance names the font this document declares under another.
                chosen = $"{key}_{number}";
            }
            if (chosen != key)
            {
                renames[key] = chosen;
            }
            var fontName = PdfName.Of(chosen);
            // A font dictionary is added only when the chosen name is free.
            if (fonts[fontName] is null)
            {
                var dictionary = new PdfDictionary
                {
                    [PdfName.Type] = PdfName.Font,
                    [PdfName.Subtype] = PdfName.Of("Type1"),
                    [PdfName.Of("BaseFont")] = PdfName.Of(font.BaseFont),
                };
                // Symbol and ZapfDingbats keep their built-in encoding; the others use WinAnsi.
                if (font.BaseFont is not ("Symbol" or "ZapfDingbats"))
                {
                    dictionary[PdfName.Of("Encoding")] = PdfName.Of("WinAnsiEncoding");
                }
                fonts[fontName] = _table.Add(dictionary);
            }
        }
        foreach (var (field, key) in _fieldAppearances)
        {
            // Replaces the leading /key of the DA: with Helv renamed to Helv_1, /Helv 12 Tf 0 g
            // becomes /Helv_1 12 Tf 0 g.
            if (renames.TryGetValue(key, out var chosen) && field[PdfName.Of("DA")] is PdfString text)
            {
                field[PdfName.Of("DA")] = new PdfString("/" + chosen + text.ToText()[(key.Length + 1)..]);
            }
        }
        // An AcroForm without a DA gets one at size 0, automatic sizing, in black.
        if (acroForm[PdfName.Of("DA")] is null)
        {
            acroForm[PdfName.Of("DA")] = new PdfString("/" + renames.GetValueOrDefault("Helv", "Helv") + " 0 Tf 0 g");
        }
    }

    private static PdfDictionary ActionDictionary(FormButtonAction action)
    {
        // The URL as a PDF string: its host in ASCII form and every other non-ASCII byte percent-encoded.
        PdfString Address() => new(Encoding.ASCII.GetBytes(AsciiUri(action.Url)), false);

        var dictionary = new PdfDictionary { [PdfName.Type] = PdfName.Of("Action") };
        switch (action.Kind)
        {
            case FormButtonActionKind.Open:
                dictionary[PdfName.Of("S")] = PdfName.Of("URI");
                dictionary[PdfName.Of("URI")] = Address();
                break;
            case FormButtonActionKind.Submit:
                dictionary[PdfName.Of("S")] = PdfName.Of("SubmitForm");
                dictionary[PdfName.Of("F")] = new PdfDictionary
                {
                    [PdfName.Of("FS")] = PdfName.Of("URL"),
                    [PdfName.Of("F")] = Address(),
                };
                // Submit flags: 32 sends XFDF, 4 sends HTML form data, 0 sends FDF.
                dictionary[PdfName.Of("Flags")] = PdfInteger.Of(action.Format switch
                {
                    FormSubmitFormat.Xfdf => 32,
                    FormSubmitFormat.Html => 4,
                    _ => 0,
                });
                break;
            // Any other action kind resets the form.
            default:
                dictionary[PdfName.Of("S")] = PdfName.Of("ResetForm");
                break;
        }
        return dictionary;
    }

    /// <summary>
    /// True when the stored BaseFont, followed through the table, equals the font's name.
    /// </summary>
    private bool NamesFont(PdfDictionary dictionary, PdfStandardFont font)
        => ResolveInTable(dictionary[PdfName.Of("BaseFont")]) is PdfName name && name.ToString() == font.BaseFont;

    /// <summary>
    /// Short resource keys for the standard fonts; any name not listed maps to ZaDb.
    /// </summary>
    private static string FontKey(PdfStandardFont font) => font.BaseFont switch
    {
        "Helvetica" => "Helv",
        "Helvetica-Bold" => "HeBo",
        "Helvetica-Oblique" => "HeOb",
        "Helvetica-BoldOblique" => "HeBO",
        "Times-Roman" => "TiRo",
        "Times-Bold" => "TiBo",
        "Times-Italic" => "TiIt",
        "Times-BoldItalic" => "TiBI",
        "Courier" => "Cour",
        "Courier-Bold" => "CoBo",
        "Courier-Oblique" => "CoOb",
        "Courier-BoldOblique" => "CoBO",
        "Symbol" => "Symb",
        _ => "ZaDb",
    };

    /// <summary>A /DA string: a font, its size and a text colour.</summary>
    private static string DefaultAppearance(string font, double size, PdfColor color)
    {
        var doubles = new double[color.ComponentCount];
        color.CopyTo(doubles);
        var values = string.Join(' ', doubles.Select(c => Math.Round(c, 4).ToString(CultureInfo.InvariantCulture)));
        // Device colours use g, rg or k by component count; any other colour space or count falls
        // back to black, 0 g. RGB 1, 0, 0 at size 10 in Helv gives /Helv 10 Tf 1 0 0 rg.
        var operators = color.ColorSpace is DeviceColorSpace
            ? doubles.Length switch { 1 => "g", 3 => "rg", 4 => "k", _ => null }
            : null;
        var paint = operators is null ? "0 g" : $"{values} {operators}";
        return $"/{font} {Math.Round(size, 2).ToString(CultureInfo.InvariantCulture)} Tf {paint}";
    }

    private static readonly PdfName FieldType = PdfName.Of("FT");
    private static readonly PdfName FieldFlags = PdfName.Of("Ff");
    private static readonly PdfName OffState = PdfName.Of("Off");

    /// <summary>
    /// One field widget drawn on a page: its element, page, box on the page, normal
    /// appearance, rotation and tag, and - for a push button - its down appearance.
    /// </summary>
    private sealed record FieldWidget(FormFieldElement Field, int Page, PdfRectangle Rect,
                                      PdfObject Normal, int Rotation, StructNode? Tag)
    {
        /// <summary>
        /// Set only for push buttons.
        /// </summary>
        public PdfObject? Down { get; init; }
    }

    /// <summary>
    /// One outline entry's level, dictionary and reserved number, with its children in order; the
    /// root is level 0.
    /// </summary>
    private sealed class OutlineNode(int Level, PdfDictionary Dictionary, PdfReference Reference)
    {
        public int Level { get; } = Level;
        public PdfDictionary Dictionary { get; } = Dictionary;
        public PdfReference Reference { get; } = Reference;
        public List<OutlineNode> Children { get; } = [];
    }

    /// <summary>A number's value; zero for anything else.</summary>
    internal static double Number(PdfObject value)
        => value switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => 0 };

    /// <summary>
    /// Streams a document as the layout hands over pages: Begin starts WriteSteps over a one-slot
    /// queue, each Write feeds one page and advances exactly one step, and FinishAsync closes the
    /// queue and writes the rest. Calls must come in that order; Write or FinishAsync before Begin
    /// throws.
    /// </summary>
    internal sealed class PageWriter(DocumentSpec spec, ObjectTable.FileWrite write, Action<ObjectTable.FileWrite> send) : IPageSink
    {
        /// <summary>
        /// Holds at most one page at a time; WriteSteps pulls it through the enumerator.
        /// </summary>
        private sealed class PageQueue : IEnumerable<LaidOutPage>
        {
            public LaidOutPage? Next { get; set; }
            public bool Ended { get; set; }

            /// <summary>
            /// One iterator serves the whole document: each pull takes the waiting page; with none
            /// waiting it ends if Ended is set and otherwise throws.
            /// </summary>
            public IEnumerator<LaidOutPage> GetEnumerator()
            {
                while (Next is { } page)
                {
                    Next = null;
                    yield return page;
                }

                if (Ended)
                {
                    yield break;
                }

                throw new InvalidOperationException("The renderer asked for a page the layout has not handed over.");
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private readonly PageQueue _queue = new();
        private Renderer? _renderer;
        private IEnumerator<(PdfReference Catalog, PdfReference? Info)?>? _steps;
        /// <summary>
        /// Cleared for good once any file is imported, as in RenderAsync.
        /// </summary>
        private bool _writeEarly = true;

        /// <summary>How many pages were written ahead of the rest of the document.</summary>
        public int WrittenEarly => write.WrittenEarly;

        /// <summary>Called with the run before the renderer is made for it.</summary>
        public Action<LayoutRun>? Prepare { get; init; }

        /// <summary>Opens a document for the run's pages, with its own empty object table.</summary>
        public void Begin(LayoutRun run)
        {
            Prepare?.Invoke(run);
            // Early mode: part positions and rich link descriptions wait until every page is
            // drawn.
            _renderer = new(run) { _early = true };
            // Steps are pulled one at a time, by Write and then by FinishAsync.
            _steps = _renderer.WriteSteps(spec, _queue).GetEnumerator();
        }

        /// <summary>
        /// Draws, or copies, the page handed over after the last one, then sends whatever is
        /// ready to be written ahead.
        /// </summary>
        public void Write(LaidOutPage page, int index)
        {
            var renderer = _renderer ?? throw new InvalidOperationException("The page writer has not begun.");
            _queue.Next = page;
            // One MoveNext must draw the page, yield a page step, null, and empty the slot;
            // anything else means the page was not drawn.
            if (!_steps!.MoveNext() || _steps.Current is not null || _queue.Next is not null)
            {
                throw new InvalidOperationException($"Page {index + 1} was not drawn.");
            }

            _writeEarly &= renderer._copiers.Count is 0;
            if (_writeEarly && renderer._table.WriteReady(write, renderer._tags?.FirstForm ?? int.MaxValue))
            {
                // Hands the write to the caller's sender whenever the table reports something
                // ready.
                send(write);
            }
        }

        /// <summary>
        /// Writes what the document needs besides its pages: fonts, layers, widgets,
        /// outlines, destinations, links and its catalogue.
        /// </summary>
        public async Task FinishAsync(Stream stream, CancellationToken cancellationToken)
        {
            var renderer = _renderer ?? throw new InvalidOperationException("The page writer has not begun.");
            // Ending the queue lets WriteSteps leave its page loop and run on to the catalogue.
            _queue.Ended = true;
            if (!_steps!.MoveNext() || _steps.Current is not { } result)
            {
                throw new InvalidOperationException("The document was not finished.");
            }

            // The steps are done; disposing them releases the page queue's enumerator.
            _steps.Dispose();
            await renderer._table.WriteAsync(stream, write, result.Catalog, result.Info, cancellationToken).ConfigureAwait(false);
        }
    }
}

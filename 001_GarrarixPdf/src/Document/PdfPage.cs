using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>A page of a document.</summary>
public sealed class PdfPage
{
    /// <summary>
    /// Each is created on first use and kept for the life of this page object.
    /// </summary>
    private PdfAnnotationCollection? annotations;
    private PdfLinkCollection? links;

    /// <summary>The comments on this page.</summary>
    public PdfAnnotationCollection Annotations => annotations ??= new PdfAnnotationCollection(this);

    /// <summary>The web links and in-document jumps on this page.</summary>
    public PdfLinkCollection Links => links ??= new PdfLinkCollection(this);

    /// <summary>The files associated with this page.</summary>
    public PdfAssociatedFiles AssociatedFiles => Document.Attachments.AssociatedWith(Dictionary);

    internal PdfPage(PdfDocument document, PdfDictionary dictionary, PdfReference? reference)
    {
        Document = document;
        Dictionary = dictionary;
        Reference = reference;
    }

    /// <summary>The document the page belongs to.</summary>
    public PdfDocument Document { get; }

    /// <summary>The page object itself.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>Its indirect-object reference, when the page has one.</summary>
    public PdfReference? Reference { get; }

    /// <summary>The zero-based position in reading order.</summary>
    public int Index => Document.Pages.IndexOf(this);

    /// <summary>The media box used when neither the page nor its parents set a usable one.</summary>
    /// <remarks>Letter size.</remarks>
    public static readonly PdfRectangle DefaultMediaBox = new(0, 0, 612, 792);

    /// <summary>The MediaBox, inherited when the page does not set one.</summary>
    /// <remarks><see cref="DefaultMediaBox" /> when neither the page nor its parents do.</remarks>
    public PdfRectangle MediaBox
    {
        // Falls back to the default when no MediaBox entry is found on the page or its parents, or
        // when the entry cannot be read as a rectangle.
        get => Cos.Rectangle(Cos.Inherited(Dictionary, PdfName.MediaBox)) ?? DefaultMediaBox;
        set => Dictionary[PdfName.MediaBox] = Box(value, nameof(MediaBox));
    }

    /// <summary>The CropBox, clipped to the MediaBox as the specification requires.</summary>
    public PdfRectangle CropBox
    {
        // The crop box is inherited and then clipped. An absent crop box equals the media box.
        get => Clip(Cos.Rectangle(Cos.Inherited(Dictionary, DocumentNames.CropBox)), MediaBox);
        set => Dictionary[DocumentNames.CropBox] = Box(value, nameof(CropBox));
    }

    /// <summary>The page's own box, clipped to the crop box.</summary>
    /// <remarks>The crop box when the page sets none or the clipped box is empty.</remarks>
    public PdfRectangle BleedBox
    {
        // Only the page's own entry is read; unlike the crop box, it is not taken from parents.
        get => Clip(Cos.Rectangle(Dictionary.Get(DocumentNames.BleedBox)), CropBox);
        set => Dictionary[DocumentNames.BleedBox] = Box(value, nameof(BleedBox));
    }

    /// <inheritdoc cref="BleedBox" />
    public PdfRectangle TrimBox
    {
        get => Clip(Cos.Rectangle(Dictionary.Get(DocumentNames.TrimBox)), CropBox);
        set => Dictionary[DocumentNames.TrimBox] = Box(value, nameof(TrimBox));
    }

    /// <inheritdoc cref="BleedBox" />
    public PdfRectangle ArtBox
    {
        get => Clip(Cos.Rectangle(Dictionary.Get(DocumentNames.ArtBox)), CropBox);
        set => Dictionary[DocumentNames.ArtBox] = Box(value, nameof(ArtBox));
    }

    private static PdfArray Box(PdfRectangle value, string name)
    {
        // NaN fails every comparison, so the finiteness checks are what reject it.
        if (value.Width <= 0 || value.Height <= 0 || !double.IsFinite(value.Width) || !double.IsFinite(value.Height))
            throw new ArgumentException("A page box must have a positive, finite width and height.", name);
        return value.ToPdfArray();
    }

    private static PdfRectangle Clip(PdfRectangle? box, PdfRectangle bounds)
    {
        if (box is not { } b)
            return bounds;
        var clipped = new PdfRectangle(Math.Max(b.Left, bounds.Left), Math.Max(b.Bottom, bounds.Bottom),
            Math.Min(b.Right, bounds.Right), Math.Min(b.Top, bounds.Top));
        // An empty intersection falls back to the bounds. For example, a box from x 700 to 800 on
        // a 612-wide media box has a negative width, so the media box is returned.
        return clipped.Width <= 0 || clipped.Height <= 0 ? bounds : clipped;
    }

    /// <summary>The clockwise turn a viewer applies, a multiple of 90 degrees.</summary>
    /// <remarks>Inherited, so a page may follow a rotated ancestor without setting the entry.</remarks>
    public int Rotation
    {
        // Rounds to the nearest quarter turn, away from zero on a tie, then folds any sign into
        // 0..3 quarters. For example, 135 gives 1.5, which rounds to 2, so 180; -90 gives -1,
        // which folds to 3, so 270. A missing or non-finite entry reads as 0.
        get => Cos.TryNumber(Cos.Inherited(Dictionary, DocumentNames.Rotate), out var degrees) && double.IsFinite(degrees)
            ? (int)((((long)Math.Round(degrees / 90, MidpointRounding.AwayFromZero) % 4) + 4) % 4 * 90)
            : 0;
        set
        {
            if (value % 90 != 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "The rotation of a page must be a multiple of 90 degrees.");
            // Stores a value in 0..359 whatever the sign. For example, -90 becomes 270 and -450
            // also becomes 270.
            Dictionary[DocumentNames.Rotate] = PdfInteger.Of(((value % 360) + 360) % 360);
        }
    }

    /// <summary>The width a viewer shows: the crop box width, exchanged with its height by a quarter turn.</summary>
    public double Width => Rotation is 90 or 270 ? CropBox.Height : CropBox.Width;

    /// <inheritdoc cref="Width" />
    public double Height => Rotation is 90 or 270 ? CropBox.Width : CropBox.Height;

    /// <summary>The matrix that maps a point on the page as displayed, measured from its lower-left corner, to user space; its inverse turns the page upright.</summary>
    public PdfMatrix DisplayMatrix
    {
        get
        {
            var cropBox = CropBox;
            // The getter only yields 0, 90, 180 or 270, so the default arm covers 0.
            PdfMatrix rotate = Rotation switch
            {
                90 => new PdfMatrix(0, 1, -1, 0, cropBox.Width, 0),
                180 => new PdfMatrix(-1, 0, 0, -1, cropBox.Width, cropBox.Height),
                270 => new PdfMatrix(0, -1, 1, 0, 0, cropBox.Height),
                _ => PdfMatrix.Identity,
            };
            return rotate * PdfMatrix.Translation(cropBox.Left, cropBox.Bottom);
        }
    }

    /// <summary>Turns the page further.</summary>
    public PdfPage Rotate(int degrees)
    {
        if (degrees % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degrees), degrees, "Pages turn in steps of 90 degrees.");
        // Reducing first keeps the sum between -270 and 540, so it cannot overflow; the setter
        // then folds it back. For example, 270 turned by 180 stores 450, which becomes 90.
        Rotation += degrees % 360;
        return this;
    }

    /// <summary>The page's own resource dictionary, written into the page when it is inherited or absent.</summary>
    public PdfDictionary GetResources()
    {
        // Get resolves references, so own may be a shared object. When it is, a copy is written
        // into the page so that changes do not reach other pages.
        if (Dictionary.Get(PdfName.Resources) is PdfDictionary own)
        {
            if (Dictionary[PdfName.Resources] is PdfReference)
            {
                var written = ShallowCopy(own);
                Dictionary[PdfName.Resources] = written;
                return written;
            }
            return own;
        }
        // The inherited dictionary is copied rather than edited, so adding resources changes this
        // page only.
        var inherited = Cos.Inherited(Dictionary, PdfName.Resources)?.Resolve() as PdfDictionary;
        var copy = inherited is null ? new PdfDictionary() : ShallowCopy(inherited);
        Dictionary[PdfName.Resources] = copy;
        return copy;
    }

    /// <summary>Draws over the page content, on top of what is already there.</summary>
    public PdfPage Overlay(Action<PdfCanvas> draw) => Draw(draw, behind: false);

    /// <summary>Draws beneath the page content. Used for watermarks and backgrounds.</summary>
    public PdfPage Underlay(Action<PdfCanvas> draw) => Draw(draw, behind: true);

    /// <summary>Draws a text stamp behind or over the page, within its layer when it has one.</summary>
    public PdfPage Stamp(PdfTextStamp stamp)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        return Draw(stamp.Draw(this), stamp.Behind, stamp.Layer);
    }

    /// <summary>Draws <paramref name="page" /> over this one, placed by <paramref name="transform" /> when one is given.</summary>
    public PdfPage OverlayPage(PdfPage page, PdfMatrix? transform = default)
        => PlacePage(page, transform, behind: false);

    /// <summary>Draws <paramref name="page" /> beneath this one, placed by <paramref name="transform" /> when one is given.</summary>
    public PdfPage UnderlayPage(PdfPage page, PdfMatrix? transform = default)
        => PlacePage(page, transform, behind: true);

    /// <summary>Writes <paramref name="page" /> as a form XObject and returns its reference, for writing on several pages or into a separate drawing.</summary>
    public PdfReference ImportAsForm(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The import goes through the importer for the source document, which may be this document
        // itself.
        return Document.ImporterFor(page.Document).ImportAsForm(page);
    }

    /// <inheritdoc />
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"Page {Index + 1} ({Width:0.##} x {Height:0.##} pt)");

    private PdfPage PlacePage(PdfPage page, PdfMatrix? transform, bool behind, PdfOptionalContent? layer = null)
    {
        var resources = GetResources();
        // The tag is needed as text here because the content is built as a string. It precedes q,
        // and EMC follows Q, so the marked content encloses the whole placement.
        var tag = layer is null ? null : Encoding.ASCII.GetString(LayerTag(resources, layer));
        var form = ImportAsForm(page);
        // A referenced XObject dictionary may be shared, so the page gets its own copy.
        var xObjects = resources.GetDictionary(PdfName.XObject);
        if (xObjects is null || resources[PdfName.XObject] is PdfReference)
        {
            xObjects = xObjects is null ? new PdfDictionary() : ShallowCopy(xObjects);
            resources[PdfName.XObject] = xObjects;
        }
        // The first free number wins. For example, if AwzPg1 is taken, AwzPg2 is used.
        var name = UniqueName(xObjects, "AwzPg");
        xObjects[name] = form;
        // With no transform the placed page is drawn in this page's default coordinates.
        var m = transform ?? PdfMatrix.Identity;
        var content = string.Create(CultureInfo.InvariantCulture,
            $"{tag}q {Number(m.A)} {Number(m.B)} {Number(m.C)} {Number(m.D)} {Number(m.E)} {Number(m.F)} cm /{name} Do Q\n{(tag is null ? null : "EMC\n")}");
        AddContent(Document.File.Objects.Add(Document.ResourceWriter.CreateStream(new PdfDictionary(), Encoding.ASCII.GetBytes(content))), behind);
        return this;
    }

    /// <summary>A name no existing entry uses.</summary>
    private static PdfName UniqueName(PdfDictionary dictionary, string prefix)
    {
        // This always ends, because a dictionary has finitely many keys.
        for (var n = 1; ; n++)
        {
            var candidate = PdfName.Of(prefix + n.ToString(CultureInfo.InvariantCulture));
            if (!dictionary.ContainsKey(candidate))
                return candidate;
        }
    }

    /// <summary>Numbers with no exponent notation, which a content stream operand may not use.</summary>
    private static string Number(double value) => Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Copies entries one level deep so a page can be changed without changing a shared resource dictionary.</summary>
    internal static PdfDictionary ShallowCopy(PdfDictionary source)
    {
        // Nested direct dictionaries are copied in turn. References and all other values stay
        // shared with the source.
        var copy = new PdfDictionary();
        foreach (var (key, value) in source)
            copy[key] = value is PdfDictionary nested ? ShallowCopy(nested) : value;
        return copy;
    }

    /// <summary>Adds a content stream behind or over the existing content, separated from it by a q/Q pair.</summary>
    internal void AddContent(PdfReference content, bool behind)
    {
        // The q/Q pair stops state left over by one side, such as a transform or colour, from
        // reaching the other side. The save and restore streams are only added to the file when
        // there is existing content to separate.
        var writer = Document.ResourceWriter;
        var save = writer.CreateStream(new PdfDictionary(), "q\n"u8);
        var restore = writer.CreateStream(new PdfDictionary(), "Q\n"u8);
        var objects = Document.File.Objects;
        var existing = new List<PdfObject>();
        switch (Dictionary.Get(PdfName.Contents))
        {
            // A referenced array is read through its elements only, so the new direct array leaves
            // the shared one unchanged. Any other kind of Contents value counts as no content.
            case PdfArray array: existing.AddRange(array); break;
            // The raw entry is kept, so a referenced stream stays a reference rather than being
            // inlined.
            case PdfStream: existing.Add(Dictionary[PdfName.Contents]!); break;
        }
        var streams = new PdfArray();
        // A page with no content gets the new stream alone, with nothing to separate it from.
        if (existing.Count == 0)
            streams.Add(content);
        else if (behind)
        {
            streams.Add(objects.Add(save));
            streams.Add(content);
            streams.Add(objects.Add(restore));
            foreach (var item in existing)
                streams.Add(item);
        }
        else
        {
            streams.Add(objects.Add(save));
            foreach (var item in existing)
                streams.Add(item);
            streams.Add(objects.Add(restore));
            streams.Add(content);
        }
        Dictionary[PdfName.Contents] = streams;
    }

    private PdfPage Draw(Action<PdfCanvas> draw, bool behind, PdfOptionalContent? layer = null)
    {
        ArgumentNullException.ThrowIfNull(draw);
        var resources = GetResources();
        var tag = layer is null ? null : LayerTag(resources, layer);
        var canvas = new PdfCanvas(resources);
        // Before the state is saved, so the marked content encloses the whole drawing.
        if (tag is not null)
            canvas.Raw(tag);
        // The drawing callback runs inside its own q/Q, so state it leaves behind cannot leak past
        // the EMC or into the content that follows.
        canvas.SaveState();
        draw(canvas);
        canvas.RestoreState();
        if (tag is not null)
            canvas.Raw("EMC\n"u8);
        var writer = Document.ResourceWriter;
        var content = writer.WriteContent(canvas);
        // The canvas's resources are merged into the page's after the content is written; an added
        // name replaces an existing one of the same name.
        MergeResources(resources, writer.WriteResources(canvas.Resources));
        AddContent(content, behind);
        return this;
    }

    /// <summary>
    /// The <c>BDC</c> sequence that puts content under a layer, using the name the layer's group already has in
    /// the resources' Properties or a new one.
    /// </summary>
    private byte[] LayerTag(PdfDictionary resources, PdfOptionalContent layer)
    {
        layer.CheckDocument(Document, nameof(layer));
        return LayerTag(resources, layer.Reference);
    }

    internal static byte[] LayerTag(PdfDictionary resources, PdfReference layer)
    {
        var properties = resources.GetDictionary(DocumentNames.Properties);
        // Properties is copied when referenced, for the same reason as the XObject dictionary.
        if (properties is null || resources[DocumentNames.Properties] is PdfReference)
        {
            properties = properties is null ? new PdfDictionary() : ShallowCopy(properties);
            resources[DocumentNames.Properties] = properties;
        }
        PdfName? name = null;
        // The same group always gets the same name on a page, so repeated layered drawings do not
        // add duplicate entries.
        foreach (var (existing, value) in properties)
            if (value is PdfReference reference && reference.Equals(layer))
            {
                name = existing;
                break;
            }
        name ??= UniqueName(properties, "AwzOC");
        properties[name] = layer;
        return Encoding.ASCII.GetBytes($"/OC /{name} BDC\n");
    }

    /// <summary>F, the annotation flags.</summary>
    private static readonly PdfName FlagsKey = PdfName.Of("F");

    /// <summary>Contents, the annotation's readable text.</summary>
    private static readonly PdfName ContentsKey = PdfName.Of("Contents");

    /// <summary>AP, the appearance dictionary.</summary>
    private static readonly PdfName AppearanceKey = PdfName.Of("AP");

    /// <summary>C, the annotation's colour.</summary>
    private static readonly PdfName ColorKey = PdfName.Of("C");

    /// <summary>M, the modification date, written as a PDF date string.</summary>
    private static readonly PdfName ModifiedKey = PdfName.Of("M");

    /// <summary>Embeds <paramref name="attachment" /> and shows it as a file attachment annotation in <paramref name="rectangle" />.</summary>
    public PdfAttachment AddFileAttachment(
        PdfRectangle rectangle, Attachment attachment, PdfFileAttachmentIcon icon = PdfFileAttachmentIcon.PushPin)
    {
        CheckRectangle(rectangle);
        var specification = AttachmentWriter.Write(Document, attachment);
        AttachmentWriter.Guard(Document, specification);
        var file = Document.Attachments.Create(null, specification);
        AddAnnotation(rectangle, file, icon);
        return file;
    }

    private static readonly PdfName RectKey = PdfName.Of("Rect");

    /// <summary>
    /// Shows a file already in this document, whose specification is an indirect object, as a file attachment
    /// annotation in <paramref name="rectangle" />, and returns the annotation's reference.
    /// </summary>
    public PdfReference AddFileAttachment(
        PdfRectangle rectangle, PdfAttachment attachment,
        PdfFileAttachmentIcon icon = PdfFileAttachmentIcon.PushPin)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        CheckRectangle(rectangle);
        // The annotation's FS entry holds the specification's reference, so a file without one, or
        // from another document, cannot be shown.
        if (!ReferenceEquals(attachment.Document, Document) || attachment.Reference is null)
            throw new ArgumentException(
                "Only a file of this document whose specification is an indirect object can be shown.",
                nameof(attachment));
        return AddAnnotation(rectangle, attachment, icon);
    }

    private static void CheckRectangle(PdfRectangle rectangle)
    {
        if (rectangle.Width <= 0 || rectangle.Height <= 0
            || !double.IsFinite(rectangle.Width) || !double.IsFinite(rectangle.Height))
            throw new ArgumentException("The rectangle must have a positive, finite width and height.",
                nameof(rectangle));
    }

    /// <summary>
    /// Enum values outside the named ones fall back to PushPin, as IconPath does, so the name and
    /// the drawing always agree.
    /// </summary>
    private static string IconName(PdfFileAttachmentIcon icon) => icon switch
    {
        PdfFileAttachmentIcon.Paperclip => "Paperclip",
        PdfFileAttachmentIcon.Graph => "Graph",
        PdfFileAttachmentIcon.Tag => "Tag",
        _ => "PushPin",
    };

    /// <summary>The drawing of an icon by its name, on a 20 by 20 grid; a push pin for an unknown name.</summary>
    internal static string IconPath(string name) => name switch
    {
        "Paperclip" => IconPath(PdfFileAttachmentIcon.Paperclip),
        "Graph" => IconPath(PdfFileAttachmentIcon.Graph),
        "Tag" => IconPath(PdfFileAttachmentIcon.Tag),
        _ => IconPath(PdfFileAttachmentIcon.PushPin),
    };

    /// <summary>
    /// Every path uses coordinates within 0..20, the grid the appearance stream scales.
    /// </summary>
    private static string IconPath(PdfFileAttachmentIcon icon) => icon switch
    {
        PdfFileAttachmentIcon.Paperclip =>
            "0.2 0.2 0.2 RG 1.6 w 1 J 1 j 7 5 m 7 15 l 7 18.5 13 18.5 13 15 c 13 4.5 l 13 1.5 9.5 1.5 9.5 4.5"
            + " c 9.5 14 l S",
        PdfFileAttachmentIcon.Graph =>
            "0.2 0.2 0.2 RG 1 w 2 18 m 2 2 l 18 2 l S 0.16 0.42 0.74 rg 4 2 3 7 re f 9 2 3 12 re f 14 2 3 9 re f",
        PdfFileAttachmentIcon.Tag =>
            "0.96 0.8 0.3 rg 0.2 0.2 0.2 RG 1 w 2 10 m 8 18 l 18 18 l 18 2 l 8 2 l h B 1 1 1 rg 7 10 m 7 11.1 7.9"
            + " 12 9 12 c 10.1 12 11 11.1 11 10 c 11 8.9 10.1 8 9 8 c 7.9 8 7 8.9 7 10 c f",
        _ => "0.2 0.2 0.2 RG 1.2 w 1 J 10 9 m 10 1 l S 0.85 0.15 0.15 rg 6 9 m 14 9 l 12 12 l 12 16 l 14 18 l 6 18"
            + " l 8 16 l 8 12 l h B",
    };

    private PdfReference AddAnnotation(PdfRectangle rectangle, PdfAttachment file, PdfFileAttachmentIcon icon)
    {
        var objects = Document.File.Objects;
        var width = rectangle.Width;
        var height = rectangle.Height;
        // The icon is drawn on a 20 by 20 grid and scaled to the rectangle. For example, 40 by 30
        // gives factors 2 and 1.5.
        var content = string.Create(CultureInfo.InvariantCulture,
            $"q {width / 20d:0.####} 0 0 {height / 20d:0.####} 0 0 cm {IconPath(icon)} Q\n");
        var appearance = Document.ResourceWriter.CreateStream(
            new PdfDictionary
            {
                [PdfName.Type] = AttachmentNames.XObject,
                [PdfName.Subtype] = DocumentNames.Form,
                [DocumentNames.BBox] = new PdfRectangle(0, 0, width, height).ToPdfArray(),
                [PdfName.Resources] = new PdfDictionary(),
            },
            Encoding.ASCII.GetBytes(content));
        var annotation = new PdfDictionary
        {
            [PdfName.Type] = DocumentNames.Annot,
            [PdfName.Subtype] = AttachmentNames.FileAttachment,
            [RectKey] = rectangle.ToPdfArray(),
            [AttachmentNames.FS] = file.Reference,
            [DocumentNames.Name] = PdfName.Of(IconName(icon)),
            [ContentsKey] = new PdfString(file.Description ?? file.Name),
            [FlagsKey] = PdfInteger.Of(4),
            [DocumentNames.P] = Reference,
            [ColorKey] = new PdfArray(new PdfObject[] { new PdfReal(0.16), new PdfReal(0.42), new PdfReal(0.74) }),
            [AppearanceKey] = new PdfDictionary { [AttachmentNames.N] = objects.Add(appearance) },
        };
        if (file.Modified is { } modified)
            annotation[ModifiedKey] = PdfDates.ToPdfString(modified);
        // The file is listed as associated only when the guard requires associated files.
        if (Document.AttachmentGuard?.RequiresAssociatedFiles == true)
            annotation[AttachmentNames.AF] = new PdfArray(new PdfObject[] { file.Reference! });
        var reference = objects.Add(annotation);
        OwnAnnotations().Add(reference);
        return reference;
    }

    /// <summary>This page's own Annots array, written into the page when it is inherited or absent.</summary>
    internal PdfArray OwnAnnotations()
    {
        // The raw entry is read. A direct array is changed in place; a referenced array is copied
        // element by element into a direct one, so the shared array stays unchanged. An absent
        // entry gets an empty array.
        var annotations = Dictionary[DocumentNames.Annots];
        if (annotations is PdfArray own)
            return own;
        var copy = new PdfArray();
        if (annotations?.Resolve() is PdfArray inherited)
            foreach (var item in inherited)
                copy.Add(item);
        Dictionary[DocumentNames.Annots] = copy;
        return copy;
    }

    /// <summary>
    /// Merges the added resources into the target category by category, copying a referenced category
    /// dictionary before changing it; an added entry replaces one of the same name.
    /// </summary>
    private static void MergeResources(PdfDictionary target, PdfDictionary added)
    {
        foreach (var (name, entry) in added)
        {
            // A category that is not a dictionary replaces the target entry outright.
            if (entry.Resolve() is not PdfDictionary dictionary)
            {
                target[name] = entry;
                continue;
            }
            var existing = target.Get(name) as PdfDictionary;
            // A referenced or absent category is replaced by a direct dictionary before entries
            // are added, so a shared category is never changed.
            if (existing is null || target[name] is PdfReference)
            {
                existing = existing is null ? new PdfDictionary() : ShallowCopy(existing);
                target[name] = existing;
            }
            foreach (var (key, value) in dictionary)
                existing[key] = value;
        }
    }


    /// <summary>The transition shown when this page is entered in a presentation.</summary>
    public PdfPageTransition? Transition
    {
        get => PdfPageTransition.FromDictionary(Dictionary.GetDictionary(ViewerNames.Trans));
        set => Dictionary[ViewerNames.Trans] = value?.ToDictionary();
    }

    /// <summary>The time the page is shown before a presentation advances to the next one.</summary>
    public double? AutoAdvanceSeconds
    {
        // A stored value that is zero, negative or not finite reads as no auto-advance.
        get => Cos.TryNumber(Dictionary.Get(ViewerNames.Dur), out var duration) && duration > 0 && double.IsFinite(duration)
            ? duration : null;
        set
        {
            // Null is accepted and means no auto-advance; only a present value is range-checked.
            if (value is { } seconds && (seconds <= 0 || !double.IsFinite(seconds)))
                throw new ArgumentOutOfRangeException(nameof(value), value, "The display time must be positive.");
            Dictionary[ViewerNames.Dur] = value is { } v ? PdfPageTransition.Number(v) : null;
        }
    }

    /// <summary>
    /// Draws over the page content, within an optional content group, so the drawing is toggled with it
    /// rather than always shown. A drawing not under any layer is the ordinary <see cref="Overlay(Action{PdfCanvas})" />.
    /// </summary>
    public PdfPage Overlay(PdfOptionalContent layer, Action<PdfCanvas> draw)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // The layer must belong to this document; LayerTag checks this before anything is written.
        return Draw(draw, behind: false, layer);
    }

    /// <inheritdoc cref="Overlay(PdfOptionalContent,Action{PdfCanvas})" />
    public PdfPage Underlay(PdfOptionalContent layer, Action<PdfCanvas> draw)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return Draw(draw, behind: true, layer);
    }

    /// <inheritdoc cref="OverlayPage(PdfPage,PdfMatrix?)" />
    public PdfPage OverlayPage(PdfPage page, PdfOptionalContent layer, PdfMatrix? transform = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return PlacePage(page, transform, behind: false, layer);
    }

    /// <inheritdoc cref="UnderlayPage(PdfPage,PdfMatrix?)" />
    public PdfPage UnderlayPage(PdfPage page, PdfOptionalContent layer, PdfMatrix? transform = default)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return PlacePage(page, transform, behind: true, layer);
    }
}

/*
 * Manages a document's annotation comments: it lists and filters them page by page, removes or
 * flattens them together with their reply threads, and converts them to and from XFDF. Every query
 * goes through Enumerate, which walks each page's annotation list afresh on every call and wraps
 * each annotation that maps to a comment type and carries no state model. Before anything is
 * removed, reply threads are rebuilt per page from /IRT links by AnswersOn and walked
 * breadth-first by CollectAnswers. Export names all annotations on a page before writing any of
 * them, so /IRT can point forward. Import builds a dictionary per XFDF element and merges or
 * inserts it, then links replies and draws missing appearances in two later passes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using static System.Globalization.CultureInfo;

namespace Garrarix.Pdf.Review;

/// <summary>
/// The annotation comments of a document: notes, highlights and the rest of the
/// set that forms the Comments panel. Get it through <see cref="Of(PdfDocument)"/>.
/// </summary>
/// <remarks>
/// A comment is nothing more than an annotation directory; a reply is one
/// whose <c>IRT</c> names its parent. Listing is fresh on every call: a
/// comment added afterwards is there the next time it is asked for.
/// </remarks>
public sealed partial class PdfComments
{
    /// <summary>
    /// Every element the export writes is in this namespace; import matches elements by local name
    /// only, so it does not check the namespace.
    /// </summary>
    private const string XfdfNamespace = "http://ns.adobe.com/xfdf/";

    /// <summary>Which document's comments these are.</summary>
    public PdfDocument Document { get; }

    /// <summary>
    /// Private: the only way to get an instance is Of, which keeps one per document.
    /// </summary>
    private PdfComments(PdfDocument document) => Document = document;

    /// <summary>
    /// Keyed weakly on the document: Of returns the same instance for the same document, and the
    /// table entry does not keep the document alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PdfDocument, PdfComments> Instances = [];

    /// <summary>The comments of <paramref name="document"/>.</summary>
    public static PdfComments Of(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The static lambda captures nothing; GetValue only runs it when the document has no
        // instance yet.
        return Instances.GetValue(document, static d => new PdfComments(d));
    }

    /// <summary>
    /// Every comment of the document, in page order.
    /// </summary>
    public IReadOnlyList<PdfComment> All => [.. Enumerate()];

    public bool AddPopups { get; set; }

    /// <summary>How many comments the document has.</summary>
    public int Count => Enumerate().Count();

    /// <summary>
    /// The <i>top-level</i> comments, optionally of one author, in page order.
    /// </summary>
    public IReadOnlyList<PdfComment> Threads(string? author = null) =>
        [.. Enumerate().Where(c => !c.IsReply && (author == null || c.Author == author))];

    /// <summary>
    /// The comments the filter keeps, in the same order as <see cref="All"/>.
    /// </summary>
    /// <param name="type">Only comments of this kind.</param>
    /// <param name="author">Only comments of this author.</param>
    /// <param name="pageIndex">Only comments on this page.</param>
    public IReadOnlyList<PdfComment> Find(
        PdfCommentType? type = null, string? author = null, int? pageIndex = null) =>
        [.. Enumerate(pageIndex).Where(c => (type == null || c.Type == type)
            && (author == null || c.Author == author))];

    /// <summary>
    /// The comment with this <c>NM</c> handle, or <c>null</c>.
    /// </summary>
    public PdfComment? FindByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        return Enumerate().FirstOrDefault(c => c.Name == name);
    }

    /// <summary>
    /// Burns comments of the given types into their pages, and removes their
    /// replies.
    /// </summary>
    /// <param name="types">Which types to flatten; none for all of them.</param>
    /// <returns>The number of comments flattened (not counting replies).</returns>
    public int Flatten(IEnumerable<PdfCommentType>? types = null)
    {
        // An empty set is treated like null by the predicate below, so Flatten([]) flattens every
        // type, while Flatten([Highlight]) flattens highlights only.
        HashSet<PdfCommentType>? chosen = types?.ToHashSet();

        // Replies are excluded from flattening by the predicate overload itself, whatever types
        // are chosen here.
        return Flatten(c => chosen == null || chosen.Count == 0 || chosen.Contains(c.Type));
    }

    /// <summary>
    /// Burns in the top-level comments the predicate selects, and removes their
    /// replies as <see cref="Remove(Func{PdfComment, bool})"/> does.
    /// </summary>
    /// <param name="select">Whether a comment goes in.</param>
    /// <returns>The number of comments flattened (not counting replies).</returns>
    public int Flatten(Func<PdfComment, bool> select)
    {
        // Pages are handled one at a time: picking, reply collection and removal all stay within
        // the current page.
        ArgumentNullException.ThrowIfNull(select);

        var count = 0;

        foreach (var page in Document.Pages)
        {
            // Only top-level comments are candidates, and the list is materialized because the
            // page's annotations change below. A reply is never burnt in on its own; it only goes
            // away when its parent is picked.
            List<PdfComment> picked = [.. Enumerate(page.Index).Where(c => !c.IsReply && select(c))];

            // A page with nothing picked is left untouched, including its replies.
            if (picked.Count == 0) continue;

            // Sets and maps here compare directories by identity, so two annotations with equal
            // contents stay distinct.
            var dropped = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // The reply map is built from the page's full list before anything is flattened or
            // removed, so every reply is still reachable.
            Dictionary<PdfDictionary, List<PdfDictionary>> answers = AnswersOn(page);

            foreach (PdfComment comment in picked)
            {
                // A comment without an appearance gets one generated first, so there is something
                // to burn into the page.
                if (!comment.Annotation.HasAppearance) comment.UpdateAppearance();

                // Only the replies go into dropped; the picked comment itself is handed to the
                // page's Flatten call below instead.
                CollectAnswers(comment.Dictionary, answers, dropped);
            }

            // The same identity comparer is used so that the predicate passed to Flatten matches
            // exactly the picked directories.
            HashSet<object> drawn = picked.Select(r => r.Dictionary).ToHashSet<object>(ReferenceEqualityComparer.Instance);

            page.Annotations.Flatten(a => drawn.Contains(a.Dictionary));

            // Replies are removed after flattening, by identity, from the same page.
            RemoveAnnotations(page, dropped);

            // Only the picked top-level comments are counted; removed replies add nothing.
            count += picked.Count;
        }

        return count;
    }

    /// <summary>
    /// Removes comments, and their replies with them.
    /// </summary>
    /// <param name="types">Which types to remove; none for all of them.</param>
    /// <returns>The number of comments removed (not counting replies).</returns>
    public int Remove(IEnumerable<PdfCommentType>? types = null)
    {
        // As in Flatten: an empty set means every type.
        HashSet<PdfCommentType>? chosen = types?.ToHashSet();

        return Remove(c => chosen == null || chosen.Count == 0 || chosen.Contains(c.Type));
    }

    /// <summary>
    /// Removes the comments the predicate selects, replies included.
    /// </summary>
    /// <param name="select">Whether a comment goes.</param>
    /// <returns>The number of comments removed (not counting replies).</returns>
    public int Remove(Func<PdfComment, bool> select)
    {
        // Same per-page shape as Flatten, but without the appearance and burn-in steps.
        ArgumentNullException.ThrowIfNull(select);

        var count = 0;

        foreach (var page in Document.Pages)
        {
            // Replies are not excluded here. A reply the predicate selects is removed together
            // with its own subtree and is counted in the result.
            List<PdfComment> picked = [.. Enumerate(page.Index).Where(select)];

            if (picked.Count == 0) continue;

            // Dropped holds both the picked comments and every reply below them.
            var dropped = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Built before removal so that replies of replies are still found through the map.
            Dictionary<PdfDictionary, List<PdfDictionary>> answers = AnswersOn(page);

            foreach (PdfComment comment in picked)
            {
                // The comment itself goes into dropped here, since there is no flattening step to
                // take it off the page.
                dropped.Add(comment.Dictionary);
                CollectAnswers(comment.Dictionary, answers, dropped);
            }

            // One pass over the page removes everything collected, comments and replies alike.
            RemoveAnnotations(page, dropped);

            // Counts picked entries, so a picked reply whose parent is also picked is counted as
            // well.
            count += picked.Count;
        }

        return count;
    }

    // An annotation as a comment; review states are not comments of their own.
    internal static PdfComment? Wrap(PdfAnnotation annotation) =>
        CommentKinds.FromSubtype(annotation.Subtype) is { } type
        && annotation.Dictionary.Get(ReviewNames.StateModel) == null
            ? new PdfComment(annotation, type)
            : null;

    // The comment a directory belongs to: looked up on its /P page first, then
    // everywhere.
    internal PdfComment? Find(PdfDictionary dictionary)
    {
        // Fast path: this applies only when /P is an indirect reference to one of the document's
        // pages and the directory is in that page's list. If Wrap then rejects the annotation, for
        // example a review state, null is returned without a full scan.
        if (dictionary[ReviewNames.P] is PdfReference pageReference
            && Document.Pages.FirstOrDefault(p => p.Reference.Equals(pageReference)) is { } page
            && page.Annotations.FirstOrDefault(a => ReferenceEquals(a.Dictionary, dictionary)) is { } annotation)
            return Wrap(annotation);

        // Full scan fallback; it yields only wrappable annotations, so a state-model directory
        // also gives null here.
        return Enumerate().FirstOrDefault(c => ReferenceEquals(c.Dictionary, dictionary));
    }

    // A comment and every reply below it.
    internal static void RemoveThread(PdfComment comment)
    {
        // The comment is seeded into the set; CollectAnswers never adds the root itself.
        var dropped = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { comment.Dictionary };

        // Only the comment's own page is searched, so a reply placed on another page is not
        // removed.
        CollectAnswers(comment.Dictionary, AnswersOn(comment.Page), dropped);
        RemoveAnnotations(comment.Page, dropped);
    }

    /// <summary>
    /// Matching goes through the set's identity comparer, so an equal-looking but separate
    /// directory stays on the page.
    /// </summary>
    private static void RemoveAnnotations(PdfPage page, HashSet<PdfDictionary> dictionaries) =>
        page.Annotations.RemoveAll(a => dictionaries.Contains(a.Dictionary));

    // The replies on a page, by the directory their /IRT names.
    private static Dictionary<PdfDictionary, List<PdfDictionary>> AnswersOn(PdfPage page)
    {
        // Maps a parent directory to its direct replies in page order. With A, B answering A and C
        // answering B, the result is {A: [B], B: [C]}.
        var answers = new Dictionary<PdfDictionary, List<PdfDictionary>>(ReferenceEqualityComparer.Instance);

        foreach (PdfAnnotation annotation in page.Annotations)
        {
            // Annotations without /IRT, or whose /IRT does not give a dictionary, are not replies
            // and are skipped.
            if (annotation.Dictionary.GetDictionary(ReviewNames.IRT) is not { } parent) continue;

            // A parent's list is created on its first reply; the parent need not be on this page
            // to become a key.
            if (!answers.TryGetValue(parent, out List<PdfDictionary>? list))
                answers[parent] = list = [];

            list.Add(annotation.Dictionary);
        }

        return answers;
    }

    // Every reply below root, at any depth.
    private static void CollectAnswers(PdfDictionary root,
        Dictionary<PdfDictionary, List<PdfDictionary>> answers, HashSet<PdfDictionary> into)
    {
        // Breadth-first walk over the reply map. Starting from A with {A: [B], B: [C]}, B and then
        // C are added to into.
        var queue = new Queue<PdfDictionary>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            // A directory with no replies simply drops out of the queue.
            if (!answers.TryGetValue(queue.Dequeue(), out List<PdfDictionary>? replies)) continue;

            // A reply that is already in the set, or that is the root, is not queued again, so an
            // /IRT cycle such as B answering C and C answering B still terminates.
            foreach (PdfDictionary reply in replies)
                if (!ReferenceEquals(reply, root) && into.Add(reply))
                    queue.Enqueue(reply);
        }
    }

    /// <summary>
    /// Every comment of the document, or of one page, in page order.
    /// </summary>
    private IEnumerable<PdfComment> Enumerate(int? pageIndex = null)
    {
        // An index outside the page range yields an empty list rather than an exception, so
        // Find(pageIndex: 99) on a three-page document returns nothing.
        List<PdfPage> pages = pageIndex is { } i
            ? i >= 0 && i < Document.Pages.Count ? [Document.Pages[i]] : []
            : [.. Document.Pages];

        // Lazy: the page list is taken when enumeration starts, but each page's annotations are
        // read live. Callers that change pages materialize the sequence first.
        foreach (PdfPage page in pages)
            foreach (PdfAnnotation annotation in page.Annotations)
                if (Wrap(annotation) is { } comment) yield return comment;
    }

    /// <summary>
    /// Writes the comments out as XFDF, the exchange format of Acrobat's Comments
    /// panel. Addresses annotations by the <c>NM</c> handle.
    /// </summary>
    /// <param name="output">Where the document is written.</param>
    /// <param name="href">The file to write back over, if known.</param>
    public void ExportXfdf(Stream output, string? href = null) =>
        ExportXfdf(output, new PdfXfdfExportOptions { Href = href });

    /// <summary>
    /// Writes the comments out as XFDF.
    /// </summary>
    /// <param name="output">Where the document is written.</param>
    /// <param name="options">What to write.</param>
    public void ExportXfdf(Stream output, PdfXfdfExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);

        var href = options.Href;
        // UTF-8 without a byte order mark, indented for readability.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };

        // Disposing the writer flushes it into output; with the default settings the output stream
        // itself stays open.
        using var xml = XmlWriter.Create(output, settings);

        xml.WriteStartDocument();
        xml.WriteStartElement("xfdf", XfdfNamespace);
        // Declares xml:space="preserve" on the root, so consumers keep the whitespace inside
        // contents.
        xml.WriteAttributeString("xml", "space", null, "preserve");

        // All annotations from every page go into this single annots element.
        xml.WriteStartElement("annots", XfdfNamespace);

        // Every name on a page before any is written: /IRT may point forward, or
        // to an annotation with no /NM, and a reply must find its parent again.
        foreach (PdfPage page in Document.Pages)
        {
            // A snapshot of the page list; the position i feeds ExportName for annotations that
            // have neither /NM nor an object reference.
            List<PdfAnnotation> annotations = [.. page.Annotations];
            // Names cover every annotation on the page, not only comments, so an /IRT naming a
            // popup or another non-comment still resolves.
            var names = new Dictionary<PdfDictionary, string>(
                annotations.Count, ReferenceEqualityComparer.Instance);

            // TryAdd keeps the first name if the same directory appears twice in the page list.
            for (var i = 0; i < annotations.Count; i++)
                names.TryAdd(annotations[i].Dictionary, ExportName(annotations[i], i));

            foreach (PdfAnnotation annotation in annotations)
            {
                // Non-comment subtypes and sounds are skipped. Unlike Wrap, annotations with a
                // state model are not skipped here, so review states are exported with their
                // statemodel and state attributes.
                if (CommentKinds.FromSubtype(annotation.Subtype) is not { } type
                    || type == PdfCommentType.Sound)
                    continue;

                WriteAnnotation(xml, annotation, type, names, options.IncludeAppearances);
            }
        }

        // Closes annots; the optional f element comes after it, as a sibling.
        xml.WriteEndElement();

        // Without an href, no f element is written at all.
        if (href != null)
        {
            xml.WriteStartElement("f", XfdfNamespace);
            xml.WriteAttributeString("href", href);
            xml.WriteEndElement();
        }

        xml.WriteEndElement();
        xml.WriteEndDocument();
    }

    /// <summary>Writes the comments out as an XFDF document.</summary>
    /// <inheritdoc cref="ExportXfdf(Stream,string?)" />
    public string ExportXfdf(string? href = null) =>
        ExportXfdf(new PdfXfdfExportOptions { Href = href });

    /// <summary>Writes the comments out as an XFDF document.</summary>
    public string ExportXfdf(PdfXfdfExportOptions options)
    {
        // The export writes into memory first; the bytes are then decoded as UTF-8.
        using var stream = new MemoryStream();

        ExportXfdf(stream, options);

        // The writer was set up without a byte order mark, so the string does not start with one.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    // The wire's name for an annotation: its handle, or one made up for the
    // export alone; a document is never modified by exporting.
    private static string ExportName(PdfAnnotation annotation, int index) =>
        annotation.Name ?? (annotation.Reference is { } reference
            ? string.Create(InvariantCulture, $"awz-obj-{reference.Id.Number}")
            : string.Create(InvariantCulture, $"awz-p{annotation.Page.Index}-{index}"));

    /// <summary>
    /// Writes one annotation as an XFDF element. All attributes are written before the first child
    /// element, because an XmlWriter cannot add attributes once content has started. The children
    /// follow in a fixed order: contents, contents-richtext, popup, data, then the type-specific
    /// elements, and finally the appearance.
    /// </summary>
    private static void WriteAnnotation(XmlWriter xml, PdfAnnotation annotation,
        PdfCommentType type, Dictionary<PdfDictionary, string> names, bool appearances)
    {
        PdfDictionary d = annotation.Dictionary;
        // Set only for file attachments in the first switch and written out later by WriteData,
        // after the popup.
        PdfAttachment? file = null;

        xml.WriteStartElement(CommentKinds.Xfdf(type), XfdfNamespace);

        // Zero-based page index, which is the same index ImportXfdf reads back.
        Attribute(xml, "page", annotation.Page.Index.ToString(InvariantCulture));
        PdfRectangle rect = annotation.Rectangle;
        // Left, bottom, right, top, comma-separated; a 100 by 20 box at (10, 20) becomes
        // "10,20,110,40".
        Attribute(xml, "rect",
            Join(rect.Left, rect.Bottom, rect.Right, rect.Top));

        // The key is always present, because the annotation comes from the same page list the
        // names were built from.
        Attribute(xml, "name", names[annotation.Dictionary]);
        Attribute(xml, "title", annotation.Author);                   // /T
        Attribute(xml, "subject", Text(d.Get(ReviewNames.Subj)));
        Attribute(xml, "date", Text(d.Get(M)));                     // /M
        Attribute(xml, "creationdate", Text(d.Get(CreationDate)));
        Attribute(xml, "color", annotation.Color is { } c ? Hex(c) : null);   // /C
                                                                    // Opaque is the default, and is not written.
        if (CommentAppearance.Number(d.Get(ReviewNames.CA), out var opacity) && opacity < 1)
            Attribute(xml, "opacity", N(opacity));                    // /CA
        // Flags gives null when no known bit is set, so the attribute is left out. Import reads a
        // missing flags attribute as Print, so a flagless annotation comes back with Print set.
        Attribute(xml, "flags", Flags(annotation.Flags));             // /F

        // The parent's name is taken from this page's map first, then from the parent's own /NM.
        // If neither exists, for example a parent on another page with no /NM, inreplyto is not
        // written.
        if (d.GetDictionary(ReviewNames.IRT) is { } quested)          // /IRT
        {
            Attribute(xml, "inreplyto", names.TryGetValue(quested, out var been)
                ? been : Text(quested.Get(NM)));
            // replyType is written only for the group reply type; any other /RT value is omitted.
            if (ReviewNames.Group.Equals(d.GetName(ReviewNames.RT))) Attribute(xml, "replyType", "group");
        }

        // Each of these three is left out when the entry is missing or of the wrong kind.
        Attribute(xml, "statemodel", Text(d.Get(ReviewNames.StateModel)));
        Attribute(xml, "state", Text(d.Get(ReviewNames.State)));
        Attribute(xml, "intent", d.GetName(ReviewNames.IT)?.ToString());

        // A width is written only when /BS is a dictionary whose /W is numeric.
        if (d.GetDictionary(ReviewNames.BS)?.Get(ReviewNames.W) is { } border
            && CommentAppearance.Number(border, out var width))
            Attribute(xml, "width", N(width));

        switch (type)
        {
            case PdfCommentType.Note:
            case PdfCommentType.Stamp:
                // Notes and stamps carry their icon name from /Name.
                Attribute(xml, "icon", d.GetName(ReviewNames.Name)?.ToString());
                break;
            case PdfCommentType.FileAttachment:
                Attribute(xml, "icon", d.GetName(ReviewNames.Name)?.ToString());
                // /FS is turned into a PdfAttachment whose Name and MimeType fill the attributes
                // below, and whose bytes WriteData writes later.
                file = d.Get(ReviewNames.FS) is { } fs ? annotation.Page.Document.Attachments.Create(null, fs, null) : null;
                Attribute(xml, "file", file?.Name);
                Attribute(xml, "mimetype", file?.MimeType);
                break;
            // Every numeric entry of /QuadPoints, joined by commas; non-numeric entries are
            // skipped rather than failing the attribute.
            case PdfCommentType.Highlight or PdfCommentType.Underline
                or PdfCommentType.StrikeOut or PdfCommentType.Squiggly:
                Attribute(xml, "coords", Numbers(d.GetArray(ReviewNames.QuadPoints)));
                break;
            case PdfCommentType.Line:
                // start and end are written only when /L gives exactly two points; /LE is read
                // only when /L exists and has exactly two names.
                if (d.GetArray(ReviewNames.L) is { } lLine)
                {
                    List<(double x, double y)> endpoints = CommentAppearance.PointList(lLine);

                    if (endpoints.Count == 2)
                    {
                        Attribute(
                            xml,
                            "start",
                            Join(endpoints[0].x, endpoints[0].y)
                        );
                        Attribute(
                            xml,
                            "end",
                            Join(endpoints[1].x, endpoints[1].y)
                        );
                    }
                    if (d.GetArray(ReviewNames.LE) is { Count: 2 } styles)                 // /LE
                    {
                        Attribute(xml, "head", (styles.Get(0) as PdfName)?.ToString());
                        Attribute(xml, "tail", (styles.Get(1) as PdfName)?.ToString());
                    }
                }
                break;
        }

        // /IC with 1, 3 or 4 numeric components becomes an RGB hex colour; any other shape is left
        // out.
        if (d.GetArray(ReviewNames.IC) is { Count: > 0 } ic && PdfAnnotationColor(ic) is { } interior)        // /IC
            Attribute(xml, "interior-color", Hex(interior));

        // Plain text goes in a contents child whenever /Contents is present, even if it is empty.
        if (annotation.Contents is { } contents)
            xml.WriteElementString("contents", XfdfNamespace, contents);

        // When the rich text parses, its nodes are written as real child XML rather than as
        // escaped text.
        if (RichText.Parse(PdfComment.ReadRichText(d)) is { } body)
        {
            xml.WriteStartElement("contents-richtext", XfdfNamespace);
            xml.WriteString(string.Empty);
            foreach (XNode node in body) node.WriteTo(xml);
            xml.WriteEndElement();
        }

        // The popup is anchored at the comment's page index, whatever its own /P says.
        if (d.GetDictionary(ReviewNames.Popup) is { } popup) WritePopup(xml, annotation.Page.Index, popup);
        // Written only for file attachments whose /FS produced a PdfAttachment.
        if (file != null) WriteData(xml, file);

        switch (type)
        {
            // For FreeText, each of /DA and /DS is written only when it holds a string.
            case PdfCommentType.FreeText:                       // /DA, /DS
                if (Text(d.Get(ReviewNames.DA)) is { } appearance) xml.WriteElementString("defaultappearance", XfdfNamespace, appearance);
                if (Text(d.Get(ReviewNames.DS)) is { } style) xml.WriteElementString("defaultstyle", XfdfNamespace, style);
                break;
            case PdfCommentType.Polygon or PdfCommentType.PolyLine:
                // Vertices are written as x,y pairs separated by semicolons; [(1,2),(3,4.5)]
                // becomes "1,2;3,4.5".
                xml.WriteElementString("vertices", XfdfNamespace,
                    Path(CommentAppearance.PointList(d.GetArray(ReviewNames.Vertices))));
                break;
            case PdfCommentType.Ink:
                if (d.GetArray(ReviewNames.InkList) is { } ink)                // /InkList
                {
                    xml.WriteStartElement("inklist", XfdfNamespace);

                    // Each stroke is resolved, since an InkList entry may be an indirect
                    // reference.
                    foreach (PdfObject stroke in ink)
                        xml.WriteElementString("gesture",
                            XfdfNamespace,
                            Path(CommentAppearance.PointList(stroke.Resolve() as PdfArray)));

                    xml.WriteEndElement();
                }

                break;
        }

        // An appearance is written only when the options ask for it, /AP is a dictionary, and
        // XfdfAppearance.Write produces text.
        if (appearances && d.GetDictionary(ReviewNames.AP) is { } ap
            && XfdfAppearance.Write(ap, out _) is { } fancy)
            xml.WriteElementString("appearance", XfdfNamespace, fancy);

        xml.WriteEndElement();
    }

    // Its popup, anchored at the comment's page.
    private static void WritePopup(XmlWriter xml, int page, PdfDictionary popup)
    {
        // The popup element is written as a child of its comment.
        xml.WriteStartElement("popup", XfdfNamespace);
        Attribute(xml, "page", page.ToString(InvariantCulture));

        // The rectangle is normalized; a popup whose /Rect is not four numbers gets no rect
        // attribute.
        if (ParseRectangle(popup.GetArray(Rect)) is { } r)
            Attribute(xml, "rect", Join(r.Left, r.Bottom, r.Right, r.Top));

        // "yes" only for a boolean true; a missing or non-boolean /Open is written as "no", so the
        // open attribute is always present.
        Attribute(xml, "open",
            popup.Get(PdfCommentPopup.Open)?.Resolve() is PdfBoolean { Value: true } ? "yes" : "no");
        // Flags are written only when /F resolves to an integer; Flags may still return null and
        // omit the attribute.
        if (popup.Get(PdfName.F)?.Resolve() is PdfInteger flags) Attribute(xml, "flags", Flags((PdfAnnotationFlags)(int)flags.Value));

        xml.WriteEndElement();
    }

    // The file itself, hex-encoded.
    private static void WriteData(XmlWriter xml, PdfAttachment file)
    {
        // Nothing is written for a file that is not embedded.
        if (!file.IsEmbedded) return; // nothing to carry — not even the empty element

        var bytes = file.ReadAllBytes();

        xml.WriteStartElement("data", XfdfNamespace);
        xml.WriteAttributeString("MODE", "raw");
        xml.WriteAttributeString("encoding", "hex");
        // length is the count of raw bytes, that is half the length of the hex text.
        xml.WriteAttributeString("length", bytes.Length.ToString(InvariantCulture));
        // Upper-case hex with no separators, so bytes 0x0A and 0xFF become "0AFF"; import accepts
        // either case.
        xml.WriteString(Convert.ToHexString(bytes));
        xml.WriteEndElement();
    }

    private static PdfRectangle? ParseRectangle(PdfArray? array)
    {
        // Only a four-entry array with all entries numeric gives a rectangle.
        if (array == null || array.Count != 4) return null;

        Span<double> n = stackalloc double[4];

        for (var i = 0; i < 4; i++)
            if (!CommentAppearance.Number(array.Get(i), out n[i])) return null;

        // Corners may come in any order: [100, 50, 10, 5] gives left 10, bottom 5, right 100, top
        // 50.
        return new PdfRectangle(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]),
            Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
    }

    /// <summary>Reads an XFDF document in, into its pages.</summary>
    /// <param name="xfdf">An XFDF document; the root element must be <c>xfdf</c>.</param>
    public PdfXfdfImportResult ImportXfdf(Stream xfdf) =>
        ImportXfdf(xfdf, PdfXfdfImportOptions.Default);

    /// <summary>
    /// Reads an XFDF document in, into its pages.
    /// </summary>
    /// <param name="xfdf">An XFDF document; the root element must be <c>xfdf</c>.</param>
    /// <param name="options">What to read.</param>
    /// <remarks>
    /// An annotation already carrying the <c>name</c> of an imported one on the
    /// same page is changed in place; one not on that page is replaced.
    /// </remarks>
    public PdfXfdfImportResult ImportXfdf(Stream xfdf, PdfXfdfImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(xfdf);
        ArgumentNullException.ThrowIfNull(options);

        // DTDs are prohibited and no resolver is set, so a document with a DTD is rejected and no
        // external resources are fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
        };

        // The document is read twice: copied out when its stream won't seek.
        using var copy = xfdf.CanSeek ? null : new MemoryStream();

        // A non-seekable input is copied to memory in full, because the document has to be read
        // twice.
        if (copy != null)
        {
            xfdf.CopyTo(copy);
            copy.Position = 0;
        }

        Stream source = copy ?? xfdf;
        // The starting position is remembered because the input may not be at 0, and the probe
        // read below moves it.
        long mark = source.Position;

        try
        {
            // The first pass only checks nesting depth, so a document nested too deeply is refused
            // before any tree is built. The probe reader leaves the stream open when it is
            // disposed.
            using (XmlReader probe = XmlReader.Create(source, settings))
                if (RichText.IsTooDeep(probe))
                    throw new XmlException("The XFDF nests elements deeper than 256 levels.");
        }
        catch (ArgumentOutOfRangeException overflow)
        {
            // An ArgumentOutOfRangeException raised while probing is passed through
            // MalformedXml.AsXmlException, and the result is thrown in its place.
            throw MalformedXml.AsXmlException(overflow);
        }
        // Rewinds for the second, real read.
        source.Position = mark;

        using var reader = XmlReader.Create(source, settings);
        // Whitespace is preserved so that text inside contents keeps its spacing; Build drops
        // whitespace-only nodes between rich-text elements itself.
        XElement? root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;

        // Only the local name is checked, so an xfdf root in any namespace is accepted.
        if (root == null || root.Name.LocalName != "xfdf")
            throw new XmlException("The document is not XFDF: its root element is not <xfdf>.");

        return Import(root, options);
    }

    /// <summary>Reads an XFDF document in, into its pages.</summary>
    /// <param name="xfdf">An XFDF document as text.</param>
    public PdfXfdfImportResult ImportXfdf(string xfdf) =>
        ImportXfdf(xfdf, PdfXfdfImportOptions.Default);

    /// <summary>Reads an XFDF document in, into its pages.</summary>
    /// <param name="xfdf">An XFDF document as text.</param>
    /// <param name="options">What to read.</param>
    public PdfXfdfImportResult ImportXfdf(string xfdf, PdfXfdfImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(xfdf);

        // The text is encoded as UTF-8 bytes so it can go through the stream path, including the
        // depth check.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xfdf));

        return ImportXfdf(stream, options);
    }

    /// <summary>
    /// Imports in three passes: elements are built and placed in document order, then inreplyto
    /// links are resolved once every handle is known, and finally appearances are drawn for
    /// comments that brought none. Linking comes before drawing because whether a comment is a
    /// reply is read from its /IRT.
    /// </summary>
    private PdfXfdfImportResult Import(XElement root, PdfXfdfImportOptions options)
    {
        // Reasons for skipped elements and for replies that could not be linked; warnings only
        // collect appearance problems.
        List<string> unimported = [];
        List<string> warnings = [];
        // Comments that came with an appearance of their own, which is kept.
        var settled = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // New insertions go into imported; in-place merges and replacements go into changed.
        var imported = 0;
        var changed = 0;
        // Handles are compared ordinally, so names differing only in case are different handles.
        var named = new Dictionary<string, PdfAnnotation>(StringComparer.Ordinal);

        // Seeded with the comments already in the document; when a handle appears twice, only the
        // first annotation in page order can be addressed by it.
        foreach (PdfPage page in Document.Pages)
            foreach (PdfAnnotation annotation in page.Annotations)
                if (annotation.Name is { } handle
                    && CommentKinds.FromSubtype(annotation.Subtype) is { })
                    named.TryAdd(handle, annotation);

        // Replies are tied to their parents once every annotation is in: a
        // reply may come before the comment it answers.
        List<(PdfAnnotation, string?)> pending = [];

        // Only the first annots element is read; without one, nothing is imported and the result
        // is empty.
        foreach (XElement element in root.Elements().FirstOrDefault(e => e.Name.LocalName == "annots")
            ?.Elements() ?? System.Array.Empty<XElement>())
        {
            var subtype = element.Name.LocalName;
            // The suffix locates an element in messages and is empty when the element carries no
            // line information.
            var where = ((IXmlLineInfo)element).HasLineInfo() ? $" (line {((IXmlLineInfo)element).LineNumber})" : string.Empty;

            // Top-level popups are skipped silently; popups are read as children of their comment
            // further down.
            if (subtype == "popup") continue;

            // Unknown elements and sounds are reported and skipped.
            if (CommentKinds.FromXfdf(subtype) is not { } type || type == PdfCommentType.Sound)
            {
                unimported.Add($"<{subtype}>{where}: this annotation type is not imported.");
                continue;
            }

            // A missing or non-integer page attribute means page 0, so page="abc" imports onto the
            // first page, while page="7" in a three-page document is reported.
            var pageIndex = int.TryParse((string?)element.Attribute("page"),
                NumberStyles.Integer, InvariantCulture, out var index) ? index : 0;
            if (pageIndex < 0 || pageIndex >= Document.Pages.Count)
            {
                unimported.Add($"<{subtype}>{where}: page {pageIndex} is not in the document.");
                continue;
            }

            // ParseNumbers rejects anything that is not a finite number, so NaN or infinity in
            // rect fails this check too.
            List<double>? numbers = ParseNumbers((string?)element.Attribute("rect"));

            if (numbers is not { Count: 4 })
            {
                unimported.Add($"<{subtype}>{where}: " + "the rect attribute is missing or not four numbers.");
                continue;
            }

            PdfPage page = Document.Pages[pageIndex];
            // The rectangle is normalized: "200,50,100,10" becomes left 100, bottom 10, right 200,
            // top 50.
            PdfDictionary d = Build(element, type, new PdfRectangle(
                Math.Min(numbers[0], numbers[2]), Math.Min(numbers[1], numbers[3]),
                Math.Max(numbers[0], numbers[2]), Math.Max(numbers[1], numbers[3])));

            // A file attachment without usable data is reported and never inserted.
            if (type == PdfCommentType.FileAttachment && !EmbedData(element, d, out var fileWhy))
            {
                unimported.Add($"<{subtype}>{where}: {fileWhy}");
                continue;
            }

            var wanted = (string?)element.Attribute("name");
            // A missing or empty name gets a fresh handle from NewName.
            var handle = wanted is { Length: > 0 } ? wanted : PdfPageComments.NewName();
            // Stored as /NM, so later lookups and exports see the same handle.
            d[NM] = new PdfString(handle);

            // When reading the supplied appearance fails, a warning is recorded and /AP stays
            // unset, so the appearance pass draws one instead.
            if (options.UseImportedAppearances
                && element.Elements().FirstOrDefault(e => e.Name.LocalName == "appearance")
                    is { } shown)
            {
                if (XfdfAppearance.Read(shown.Value,
                    Document.File.Objects.Add, out var why) is { } keeping)
                    d[ReviewNames.AP] = keeping;
                else
                    warnings.Add($"<{subtype}>{where} \"{handle}\": {why + " An appearance was drawn instead."}");
            }

            // named also holds comments imported earlier in this same run, so a later element with
            // the same name updates that one.
            PdfAnnotation? existing = named.TryGetValue(handle, out var had) ? had : null;
            PdfAnnotation comment;

            // Same page: the directory is updated in place, so its identity, and every /IRT
            // pointing to it, survive. /P, /Popup and /Type are kept; every other key is replaced
            // by the new dictionary's entries.
            if (existing != null && existing.Page == page)
            {
                foreach (PdfName stale in existing.Dictionary.Keys.ToList())
                    if (!stale.Equals(ReviewNames.P)
                        && !stale.Equals(ReviewNames.Popup)
                        && !stale.Equals(PdfName.Type))
                        existing.Dictionary.Remove(stale);

                foreach ((PdfName given, PdfObject value) in d)
                    existing.Dictionary[given] = value;

                comment = existing;
                changed++;
            }
            else
            {
                // Different page, or a new name: replies to the old annotation are gathered before
                // it is removed, so they can be repointed at the replacement.
                List<PdfDictionary> answers = existing == null ? [] : AnswersTo(existing.Dictionary);

                if (existing != null)
                {
                    // A replacement is counted as changed, not imported.
                    existing.Page.Annotations.Remove(existing);
                    changed++;
                }
                else imported++;

                // Insert places the dictionary on the target page and returns its annotation,
                // whose Reference the replies are pointed at.
                comment = PdfPageComments.Insert(page, d);

                // The replies to the replaced annotation follow it to its new place.
                foreach (PdfDictionary answer in answers)
                    answer[ReviewNames.IRT] = comment.Reference;
            }

            // Later elements with the same handle find this annotation rather than the one it
            // replaced.
            named[handle] = comment;

            // Tracks only the latest import of a directory: re-importing a name without an
            // appearance clears an earlier entry, so that comment gets drawn.
            if (d.ContainsKey(ReviewNames.AP)) settled.Add(comment.Dictionary);
            else settled.Remove(comment.Dictionary);

            // inreplyto is deferred, because the parent may come later in the document.
            pending.Add((comment, (string?)element.Attribute("inreplyto")));

            // A popup child is read only when the annotation wraps as a comment, which excludes
            // state-model annotations.
            if (element.Elements().FirstOrDefault(e => e.Name.LocalName == "popup") is { } popup
                && Wrap(comment) is { } wrapped)
                ImportPopup(wrapped, popup);
        }

        // Linking pass, run once every element is in place.
        foreach ((PdfAnnotation comment, var answering) in pending)
        {
            if (answering == null) continue;

            // The parent must be known by handle, have an indirect reference and be on the same
            // page. Otherwise the reply keeps no /IRT, since Build never sets one, and stands as a
            // top-level comment.
            if (named.TryGetValue(answering, out PdfAnnotation? parent) && parent.Reference is { } id
                && parent.Page == comment.Page)
                comment.Dictionary[ReviewNames.IRT] = id;
            else
                unimported.Add($"Reply \"{comment.Name}\" answers \"{answering}\", which is not" +
                              $" on its page; it was kept as a comment of its own.");
        }

        // Runs after linking, because IsReply is read from /IRT.
        foreach ((PdfAnnotation comment, _) in pending)
        {
            // Comments that kept an imported appearance are not redrawn.
            if (settled.Contains(comment.Dictionary)) continue;
            if (Wrap(comment) is { } settling)
            {
                // Top-level file attachments go through CommentAppearance.Update with its flag
                // set; every other comment, replies included, goes through UpdateAppearance.
                if (settling.Type == PdfCommentType.FileAttachment && !settling.IsReply)
                {
                    CommentAppearance.Update(settling, true);
                }
                else
                {
                    settling.UpdateAppearance();
                }
            }
        }

        // Warnings are set separately from the constructor's counts and reasons.
        return new PdfXfdfImportResult(imported, changed, unimported)
        {
            Warnings = warnings,
        };
    }

    // A comment's popup: /Rect, /Open, /F.
    private static void ImportPopup(PdfComment comment, XElement element)
    {
        // The rectangle is null when missing, not four numbers, or of zero width or height, so
        // "10,10,10,50" gives null.
        PdfRectangle? rect;
        var numbers = ParseNumbers((string?)element.Attribute("rect"));
        if (numbers is not { Count: 4 }
            || Math.Abs(numbers[2] - numbers[0]) <= 0 || Math.Abs(numbers[3] - numbers[1]) <= 0)
            rect = null;
        else
            rect = new PdfRectangle(Math.Min(numbers[0], numbers[2]), Math.Min(numbers[1], numbers[3]),
                Math.Max(numbers[0], numbers[2]), Math.Max(numbers[1], numbers[3]));
        // Open accepts yes or true in any case, or "1"; any other value, or no attribute at all,
        // means closed.
        var word = (string?)element.Attribute("open");
        var open = word is { } s
            && (s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
        PdfCommentPopup popup = comment.AddPopup(rect, open);

        // Flags are applied only when the attribute exists; an empty value parses to no flags.
        if ((string?)element.Attribute("flags") is { } flags) popup.Annotation.Flags = ParseFlags(flags);
    }

    // A file attachment's <data>, the way WriteData writes it (hex, and inflated first when its
    // filter says FlateDecode), embedded in the document and hung off the comment's directory.
    private bool EmbedData(XElement element, PdfDictionary d, out string? why)
    {
        // Local helper so that attributes of both the comment and its data element read the same
        // way.
        string? Attr(XElement e, string name) => (string?)e.Attribute(name);
        XElement? data = element.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
        // A file attachment needs a data child; its absence becomes the reason reported.
        if (data is null)
        {
            why = "the file attachment carries no <data> element.";
            return false;
        }
        // A missing encoding attribute is accepted and read as hex.
        if (Attr(data, "encoding") is { } encoding && !encoding.Equals("hex", StringComparison.OrdinalIgnoreCase))
        {
            why = $"the data encoding \"{encoding}\" is not read; only hex is.";
            return false;
        }

        // The document's attachment limit bounds the decoded size on both paths below.
        long limit = Document.File.Limits.MaxAttachmentBytes;
        try
        {
            // Whitespace is removed before decoding, so hex wrapped over several lines still
            // reads; invalid hex throws a FormatException, which is caught below.
            byte[] bytes = Convert.FromHexString(string.Concat(data.Value.Where(c => !char.IsWhiteSpace(c))));
            // FlateDecode data is inflated with the limit enforced while reading; otherwise the
            // raw length is checked against the same limit.
            if (Attr(data, "filter") is { } filter && filter.Equals("FlateDecode", StringComparison.OrdinalIgnoreCase))
                bytes = Inflate(bytes, limit);
            else if (bytes.Length > limit)
                throw new FormatException("the file is larger than the attachment limit.");

            // An empty or missing file name becomes "attachment", and an empty MIME type is left
            // unset.
            var file = new Attachment
            {
                Name = Attr(element, "file") is { Length: > 0 } name ? name : "attachment",
                Content = AttachmentContent.FromBytes(bytes),
                MimeType = Attr(element, "mimetype") is { Length: > 0 } mime ? mime : null,
            };
            // The file is embedded in the document first; its specification is then hung off the
            // comment's directory with the given icon, or PushPin.
            PdfReference specification = PdfPageComments.EmbedFile(Document, file);
            PdfPageComments.AttachFile(Document, d, specification,
                Attr(element, "icon") is { Length: > 0 } icon ? icon : nameof(PdfFileAttachmentIcon.PushPin));
        }
        catch (Exception failed) when (failed is FormatException or ArgumentException or InvalidDataException)
        {
            // The exception message becomes the reason reported for the element.
            why = failed.Message;
            return false;
        }
        why = null;
        return true;
    }

    // Inflates compressed data, refusing to go past the limit.
    private static byte[] Inflate(byte[] compressed, long limit)
    {
        using Stream inflate = FlateFilter.Instance.Decode(new MemoryStream(compressed), null);
        using MemoryStream output = new();
        // Data is decompressed in 81920-byte blocks, so the limit is checked after every block
        // rather than once at the end.
        var block = new byte[81920];

        for (int read; (read = inflate.Read(block)) > 0;)
        {
            // The check runs before each write, so output never grows past the limit. With a limit
            // of 100000, a second 81920-byte block would make 163840 and throws instead.
            if (output.Length + read > limit) throw new FormatException("the file is larger than the attachment limit."); // Decompression bomb
            output.Write(block, 0, read);
        }

        // Returns a copy of the decompressed bytes, which lie within the limit.
        return output.ToArray();
    }

    // Replies pointing at the annotation whose directory is about to be replaced.
    private List<PdfDictionary> AnswersTo(PdfDictionary old) =>
        [..Document.Pages.SelectMany(p => p.Annotations).Select(a => a.Dictionary)
            .Where(d => ReferenceEquals(d.GetDictionary(ReviewNames.IRT), old))];

    // One element of the wire, onto one dictionary: its page and handle are
    // dealt with by the caller.
    private static PdfDictionary Build(XElement element, PdfCommentType type, PdfRectangle rect)
    {
        // Both helpers look at the element's own attributes and direct children only.
        string? Attr(string name) => (string?)element.Attribute(name);
        string? ChildText(string name) => element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        // The rich text is serialized and parsed again through RichText, so only what it accepts
        // ends up in /RC.
        XElement? html = element.Elements().FirstOrDefault(e => e.Name.LocalName == "contents-richtext");
        List<XNode>? body = html is null ? null : RichText.Parse(RichText.Serialize(html.Nodes()));

        // Plain contents come from contents when present, otherwise from the rich text's plain
        // form, otherwise none.
        var contents = ChildText("contents") ?? (body is null ? null : RichText.ToPlainText(body));
        PdfDictionary d = PdfPageComments.Create(
            CommentKinds.Subtype(type), rect,
            contents, Attr("title"), ParseColor(Attr("color")));

        // /RC is written only when rich text was supplied and parsed.
        if (body is not null)
            d[ReviewNames.RC] = new PdfString(RichText.Serialize(
                // Whitespace-only text between elements is insignificant.
                body.Where(n => n is not XText text || !string.IsNullOrWhiteSpace(text.Value))));

        // /F is always set; a missing flags attribute becomes Print.
        d[PdfName.F] = PdfInteger.Of((int)ParseFlags(Attr("flags")));

        // A subject is kept even when empty, whereas empty dates are dropped.
        if (Attr("subject") is { } subject) d[ReviewNames.Subj] = new PdfString(subject);
        if (Attr("date") is { Length: > 0 } date) d[M] = new PdfString(date);
        if (Attr("creationdate") is { Length: > 0 } born) d[CreationDate] = new PdfString(born);
        // Only opacities from 0 up to, but not including, 1 are stored, matching export, which
        // leaves an opacity of 1 out; NaN fails the comparison.
        if (double.TryParse(Attr("opacity"), NumberStyles.Float, InvariantCulture,
                out var opacity) && opacity >= 0 && opacity < 1)
            d[ReviewNames.CA] = new PdfReal(opacity);
        // Only the group reply type is recognized, in any case.
        if (Attr("replyType") is { } rt
            && rt.Equals("group", StringComparison.OrdinalIgnoreCase)) d[ReviewNames.RT] = ReviewNames.Group;
        if (Attr("statemodel") is { Length: > 0 } statemodel) d[ReviewNames.StateModel] = new PdfString(statemodel);
        if (Attr("state") is { Length: > 0 } state) d[ReviewNames.State] = new PdfString(state);
        if (Attr("intent") is { Length: > 0 } intent) d[ReviewNames.IT] = PdfName.Of(intent);
        // Only a finite, non-negative width produces a /BS border.
        if (double.TryParse(Attr("width"), NumberStyles.Float, InvariantCulture,
                out var width) && width >= 0 && double.IsFinite(width)) d[ReviewNames.BS] = PdfPageComments.Border(width);
        // An interior colour that is not #RRGGBB is ignored.
        if (ParseColor(Attr("interior-color")) is { } interior) d[ReviewNames.IC] = PdfPageComments.ColorArray(interior);

        switch (type)
        {
            case PdfCommentType.Note:
                // Notes default to the Note icon when none is given.
                d[ReviewNames.Name] = PdfName.Of(Attr("icon") is { Length: > 0 } note ? note : "Note");
                break;
            case PdfCommentType.Stamp:
                // Stamps default to Draft when no icon is given.
                d[ReviewNames.Name] = PdfName.Of(Attr("icon") is { Length: > 0 } stamp ? stamp : "Draft");
                break;
            // coords are used only when their count is a whole number of quads, a multiple of
            // eight. Otherwise one quad is made from the rect, in upper-left, upper-right,
            // lower-left, lower-right order: (10,20,110,40) gives [10,40,110,40,10,20,110,20].
            case PdfCommentType.Highlight or PdfCommentType.Underline
                or PdfCommentType.StrikeOut or PdfCommentType.Squiggly:
                if (ParseNumbers(Attr("coords")) is { Count: > 0 } coords && coords.Count % 8 == 0)
                    d[ReviewNames.QuadPoints] = Array(coords);
                else
                    d[ReviewNames.QuadPoints] = Array([
                        rect.Left, rect.Top, rect.Right, rect.Top,
                        rect.Left, rect.Bottom, rect.Right, rect.Bottom]);
                break;
            case PdfCommentType.Line:
                // Each endpoint must be exactly two numbers.
                List<double>? start = ParseNumbers(Attr("start"));
                List<double>? end = ParseNumbers(Attr("end"));

                // Without both endpoints, the line runs from the rect's lower-left to its
                // upper-right corner.
                d[ReviewNames.L] = start is { Count: 2 } && end is { Count: 2 }
                    ? Array([start[0], start[1], end[0], end[1]])
                    : Array([rect.Left, rect.Bottom,
                        rect.Right, rect.Top]);
                // /LE is written only when head or tail is given, and the missing side becomes
                // None.
                if (!string.IsNullOrEmpty(Attr("head"))
                    || !string.IsNullOrEmpty(Attr("tail")))
                {
                    d[ReviewNames.LE] = new PdfArray([
                        PdfName.Of(Attr("head") is { Length: > 0 } head ? head : "None"),
                        PdfName.Of(Attr("tail") is { Length: > 0 } tail ? tail : "None")]);
                }

                break;
            case PdfCommentType.Polygon or PdfCommentType.PolyLine:
                // Malformed or odd-length vertices give an empty /Vertices array rather than a
                // skipped element.
                d[ReviewNames.Vertices] = Array(
                    ParsePath(ChildText("vertices")));
                break;
            case PdfCommentType.Ink:
                // Gestures from every inklist child are collected into one /InkList, one array per
                // gesture; a bad gesture becomes an empty stroke.
                PdfArray strokes = [];

                foreach (XElement each in element.Elements().Where(
                             e => e.Name.LocalName == "inklist")
                                                 .SelectMany(e => e.Elements())
                                                 .Where(e => e.Name.LocalName == "gesture"))
                    strokes.Add(
                               Array(ParsePath(each.Value)));

                d[ReviewNames.InkList] = strokes;
                break;
            case PdfCommentType.FreeText:
                // This default appearance string is used when the element has no defaultappearance
                // child.
                d[ReviewNames.DA] = new PdfString(
                ChildText("defaultappearance") ?? "/Helv 12 Tf 0 g");

                // /DS is set only when a defaultstyle child exists.
                if (ChildText("defaultstyle") is { } style) d[ReviewNames.DS] = new PdfString(style);
                break;
        }

        return d;
    }

    /// <summary>
    /// Every number is stored as a real, integers included.
    /// </summary>
    private static PdfArray Array(IEnumerable<double> numbers) =>
        new(numbers.Select(n => (PdfObject)new PdfReal(n)));

    /// <summary>
    /// Returns null for empty or whitespace input.
    /// </summary>
    private static List<double>? ParseNumbers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var numbers = new List<double>();

        // Comma, semicolon and space all separate numbers, so "1,2;3 4" gives [1, 2, 3, 4].
        foreach (var part in text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // One bad or non-finite part rejects the whole list: "1,x" gives null, not [1].
            if (!double.TryParse(part, NumberStyles.Float, InvariantCulture, out var n) || !double.IsFinite(n)) return null;

            numbers.Add(n);
        }

        return numbers;
    }

    // A reader's path: the pairs it gave, and nothing when it gave an odd
    // one.
    private static List<double> ParsePath(string? text)
    {
        List<double>? coords = ParseNumbers(text);

        // A path needs an even count of numbers; an odd one, such as "1,2,3", gives an empty list.
        return coords == null || coords.Count % 2 != 0 ? [] : coords;
    }

    /// <summary>
    /// A missing attribute means Print only; a present but empty one means no flags.
    /// </summary>
    private static PdfAnnotationFlags ParseFlags(string? text)
    {
        if (text == null) return PdfAnnotationFlags.Print;

        PdfAnnotationFlags flags = PdfAnnotationFlags.None;

        // Words are split on commas and trimmed, so "print, locked" reads like "print,locked".
        foreach (var word in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lower-cased before lookup, so matching is case-insensitive; an unknown word is
            // ignored.
            var slot = System.Array.IndexOf(FlagNames, word.ToLowerInvariant());
            // The position in FlagNames is the bit number: "print,locked" gives 4 | 128 = 132.
            if (slot >= 0) flags |= (PdfAnnotationFlags)(1 << slot);
        }

        return flags;
    }

    /// <summary>
    /// The reverse of ParseFlags: 132 gives "print,locked". Bits beyond the named ones are not
    /// written.
    /// </summary>
    private static string? Flags(PdfAnnotationFlags flags)
    {
        List<string> words = [];

        for (var i = 0; i < FlagNames.Length; i++)
            if (((int)flags & (1 << i)) != 0) words.Add(FlagNames[i]);

        // Null lets Attribute omit the flags attribute entirely.
        return words.Count == 0 ? null : string.Join(',', words);
    }

    // An HTML colour, #RRGGBB.
    private static PdfColor? ParseColor(string? text)
        => text != null && text.Length == 7 && text[0] == '#' &&
           int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, InvariantCulture, out int rgb)
            ? DeviceRgb.FromBytes((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
            : null;

    // A /C or /IC of 1, 3 or 4 components to a colour.
    private static PdfColor? PdfAnnotationColor(PdfArray array)
    {
        // Fixed four slots, as no colour here uses more than four components.
        Span<double> n = stackalloc double[4];

        // At most four entries are read, and any non-numeric entry gives no colour.
        for (var i = 0; i < array.Count && i < 4; i++)
            if (!CommentAppearance.Number(array.Get(i), out n[i])) return null;

        // Components are clamped to 0..1; two components, or more than four, give no colour.
        return array.Count switch
        {
            1 => DeviceGray.Of(Math.Clamp(n[0], 0, 1)),
            3 => DeviceRgb.Of(Math.Clamp(n[0], 0, 1), Math.Clamp(n[1], 0, 1), Math.Clamp(n[2], 0, 1)),
            4 => DeviceCmyk.Of(Math.Clamp(n[0], 0, 1), Math.Clamp(n[1], 0, 1),
                Math.Clamp(n[2], 0, 1), Math.Clamp(n[3], 0, 1)),
            _ => null,
        };
    }

    // A device colour as #RRGGBB; gray and CMYK are converted to RGB.
    private static string Hex(PdfColor color)
    {
        // Clamps, scales to 0..255 and rounds, so 0.5 gives 128.
        static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

        double r, g, b;

        // Converts by component count: one is gray, four is CMYK, anything else takes the first
        // three as RGB.
        switch (color.ComponentCount)
        {
            case 1:
                // Gray puts the same value into all three channels.
                r = g = b = color[0];
                break;
            case 4:
                // CMYK is taken to RGB as (1 - ink) * (1 - K): C 0, M 0.5, Y 1, K 0.2 gives 0.8,
                // 0.4, 0, that is #CC6600.
                r = (1 - color[0]) * (1 - color[3]);
                g = (1 - color[1]) * (1 - color[3]);
                b = (1 - color[2]) * (1 - color[3]);
                break;
            default:
                r = color[0]; g = color[1]; b = color[2];
                break;
        }

        // Two upper-case hex digits per channel.
        return string.Create(CultureInfo.InvariantCulture, $"#{Byte(r):X2}{Byte(g):X2}{Byte(b):X2}");
    }

    // The text a string entry holds.
    private static string? Text(PdfObject? value) =>
        (value?.Resolve() as PdfString)?.ToText();

    // Attributes without a value are left out.
    private static void Attribute(XmlWriter xml, string name, string? value)
    {
        // Only null is skipped; an empty string is still written as an empty attribute.
        if (value != null) xml.WriteAttributeString(name, value);
    }

    private static string? Numbers(PdfArray? array)
    {
        // A missing array omits the attribute; an empty one produces an empty value.
        if (array == null) return null;

        var numbers = new List<double>(array.Count);

        foreach (PdfObject value in array)
            if (CommentAppearance.Number(value, out var n)) numbers.Add(n);

        return Join([.. numbers]);
    }

    /// <summary>
    /// Points are comma pairs separated by semicolons; ParsePath reads this form back.
    /// </summary>
    private static string Path(List<(double x, double y)> points) =>
        string.Join(';', points.Select(p => Join(p.x, p.y)));

    /// <summary>
    /// Comma-joined, for example (10, 20.5) gives "10,20.5".
    /// </summary>
    private static string Join(params ReadOnlySpan<double> values)
    {
        var sb = new StringBuilder();

        foreach (var v in values)
        {
            if (sb.Length > 0) sb.Append(',');

            sb.Append(N(v));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Up to four decimals without trailing zeros, in the invariant culture: 1.23456 gives "1.2346"
    /// and 2.0 gives "2".
    /// </summary>
    private static string N(double value) => value.ToString("0.####", InvariantCulture);

    private static readonly PdfName Contents = PdfName.Of("Contents");
    /// <summary>
    /// Name keys for the entries this class reads and writes itself.
    /// </summary>
    private static readonly PdfName Rect = PdfName.Of("Rect");
    private static readonly PdfName T = PdfName.Of("T");
    private static readonly PdfName M = PdfName.Of("M");
    private static readonly PdfName CreationDate = PdfName.Of("CreationDate");
    private static readonly PdfName NM = PdfName.Of("NM");

    /// <summary>
    /// The index of each word is its bit number, in the order of the PDF annotation flag bits,
    /// starting with invisible at bit 0 (value 1). Reordering the list would change every flag
    /// value parsed or written.
    /// </summary>
    private static readonly string[] FlagNames =
    [
        "invisible", "hidden", "print", "nozoom", "norotate", "noview",
        "readonly", "locked", "togglenoview", "lockedcontents",
    ];
}

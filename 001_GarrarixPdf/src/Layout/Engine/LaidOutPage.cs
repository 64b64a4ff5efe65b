using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// one page as the engine lays it out, before writing: its box the live size (rotated when the spec
/// asks), with every item it carries wherever it lands
internal sealed class LaidOutPage
{
    /// <summary>
    /// Label starts empty rather than null and stays so until the page is numbered.
    /// </summary>
    public LaidOutPage(PageSize size, string master)
    { Size = size; Master = master; Label = string.Empty; }

    /// <summary>
    /// Size and Master are fixed at construction: a page of another size is a new LaidOutPage,
    /// since everything laid on this one is positioned for this box.
    /// </summary>
    public PageSize Size { get; }
    public string Master { get; }
    /// the grid for positions on this page — set only when the block with letter-spaced text is for this page
    public LetterGuideSet? LetterGuides { get; set; }
    /// this page is where its numbering section begins: that is the page a word-named reference points at
    public bool FirstOfSection { get; set; }
    /// <summary>
    /// Set once the page is numbered; FieldPage passes it through as it stands.
    /// </summary>
    public PageInfo Info { get; set; }
    /// which layout this page belongs to: a return to an earlier column group is a second part, and a page
    /// reads as that part's part.page forever after — writing deals in bare logical pages, so until this
    /// was carried here the part names died where layout knew them
    public int Part { get; set; }
    /// 1-based index of this page in its part — restarts at 1 wherever the part does. The part.page field
    /// reads it: 'committee only' stays 'committee.1' whatever layout's running index had reached, because
    /// counting a part from the whole layout is what broke it
    public int SectionPage { get; set; }
    /// 1-based count of this page across the whole document
    public int LogicalNumber { get; set; }
    /// <summary>
    /// Holds the enum's default value until the page is numbered.
    /// </summary>
    public NumberStyle NumberStyle { get; set; }
    /// <summary>
    /// Already includes LabelPrefix when one is set, so the prefix must not be prepended again.
    /// </summary>
    public string Label { get; set; }
    /// <summary>
    /// Null both when the numbering has no prefix and when no numbering spec applies to the page.
    /// </summary>
    public string? LabelPrefix { get; set; }
    /// notes reserved from this page's flow for theirs — reserved for theirs, whatever is laid on them: a
    /// continuation or a carried-over page holds its notes' backing just as its own do
    public HashSet<FieldSpec> ReservedNotes { get; } = new(ReferenceEqualityComparer.Instance);
    /// the page a break runs is known only at its end: the break's direction is fixed while its head
    /// is still being laid, so the head is re-anchored once the page is done — and where a page's foot
    /// has to track per page rather than backwards from the bottom (a figure hung low at a page's end),
    /// this holds where the content did stop, until the band is re-anchored next to it
    public double FlowBottom { get; set; } = double.NaN;
    public bool Flows { get; set; }
    public NoteSplit? NoteContinues { get; set; }
    public NoteSplit? NoteContinued { get; set; }
    /// notes a full page could not reserve, waiting for the next page that has room — kept on the page
    /// they were laid out for so nothing is laid on the deferring page's empty reserve in the meantime
    public List<FieldSpec>? NotesDeferred { get; set; }
    /// where this page's own notes were placed, and the nearest reserve above each: what has to be cleared
    /// of a note that page drew later. A note is only known once the page that draws it has been resolved
    /// — and keeping its reserve costs nothing, since nothing is laid on this page's empty area — so
    /// refusing a note that plainly fits would have pushed the only copy of its text to a following page
    /// solely in case something later made it not fit: disturbing laid-out content on the gamble that the
    /// gamble is won. Notes that draw where none of this was kept still defer
    public List<FieldSpec>? NotesStarting { get; set; }
    /// <summary>
    /// A list, so order and repeats are kept; SplitAreas below is a set and holds equal areas once.
    /// </summary>
    public List<Rect> NoteAreas { get; } = new();
    public HashSet<Rect> SplitAreas { get; } = new();

    /// the page-scoped view fields evaluate against — built the same way wherever a page is evaluated,
    /// so a field's value there never depends on which part of layout asked
    public FieldPage FieldPage(int index) =>
        new(index, Info, Label, LogicalNumber, NumberStyle, Part, SectionPage);
    public PdfColor? Background { get; set; }

    /// <summary>
    /// Kept apart from Decoration, Body and Over so backgrounds and watermarks can be drawn beneath
    /// all of them.
    /// </summary>
    public List<Drawn> Under { get; } = new();       // backgrounds and watermarks
    /// frame decorations and grids — over the page, under everything it is asked to say, so a fill or
    /// image on the page is never hidden behind a border the author drew on purpose
    public List<Drawn> Decoration { get; } = new();
    /// <summary>
    /// OwnBody counts entries of this list, so it must stay between zero and Body.Count; items laid
    /// over the page by its header, footer or margins sit here too.
    /// </summary>
    public List<Drawn> Body { get; } = new();         // the normal flow
    /// leaf items placed by escape rather than the cursor — from the start of the body, so layout's
    /// overflow pages and See again all see them exactly where the live page did, and kept whole
    public List<Drawn> Absolute { get; } = new();
    /// how many of this page's body are its own rather than laid over it by its header, footer or margins
    /// — those regions reserve their room before their items are placed any more, so `Body` is no longer
    /// only this page's own text, and writing a page also writes what is laid over it; a tagged structure
    /// needs the two apart, since each belongs to a different part of the page's content stream
    public int OwnBody { get; set; }
    /// <summary>
    /// Kept separate from Body so what is added here lands on top of the flow rather than among it.
    /// </summary>
    public List<Drawn> Over { get; } = new();         // drawn after the body (balloons connect here)
    /// text placed on a page rather than in its flow, already positioned
    public List<Drawn> Placed { get; } = new();

    /// a page carried in from a PDF verbatim — its recorded subtype decides what is tagged whole
    public PdfDictionary? Imported { get; set; }

    /// where a paragraph belonging to layout spoke — for plain text a Tj run per live paragraph
    /// ([P]), for a presentation page the BT block whose first member is the page's [P], inside
    /// the non-structural group when the owning paragraph is
    public ImportSource? ImportSource { get; set; }
    /// the recipe's page filters, brought to the block's writing time — the recipe outlived options
    public Garrarix.Pdf.Document.PdfImportOptions? ImportOptions { get; set; }
    /// the structure assigned to a page laid around the source's own block at write time — unlike a
    /// verbatim page there is no element tree to resume, so the engine writes the pair itself
    public ImportTagging? ImportTagging { get; set; }

    /// the page's main area — page minus margins, as set — every region reserved off it has to have come
    /// from this: deriving the reserve from the *flow* (its rectangle, or its columns' widths) rounds the
    /// shift, and a page with enough regions drifts the lot off the body they were meant to sit beside
    public Rect ContentArea { get; set; }

    /// the area the body has left to place things in, reserves already laid off the page's own area —
    /// written down when the body drains, because layout hands back one flattened page and the per-page
    /// numbers inside it go with it; a caller overlaying something for a band has to read the band beside
    /// the body, not the page's full area, or what it places collides with whatever the header and footer
    /// put around the body (or makes a frame taller than the body has ever measured). Populated every page
    /// — one with no reserves is just its page's own area, which is what such callers always asked for
    public Rect BodyArea { get; set; }

    /// where the writer will put the page's header and footer text, for layout to keep the body clear of
    /// them — set only for a region whose text stayed within its band; one that grew downward is already
    /// in Placed and is measured from the text itself instead
    public Rect? HeaderArea { get; set; }
    /// <summary>
    /// Null under the same rule as HeaderArea: a footer that grew is measured from its text in
    /// Placed instead.
    /// </summary>
    public Rect? FooterArea { get; set; }
    /// zones drawn on this page after their owners — a lead annotation, laid on the margin before the
    /// writer learns the page is also a fold and shifts the whole opening clear of the cut, holds the
    /// widest thing in its column against that line and pops out. Recorded here so the shift can bring
    /// it where the text already went
    public List<(string Name, Rect Rect)> Zones { get; } = new();

    /// what the spec says to print around this page's content — resolved when it is laid out, because
    /// the offset it reports is for this page alone and was lost by the writer's flat list before
    public PrintMarksSpec? Marks { get; set; }
    /// the text block this page shows outside its margins — built from the recipe at layout time, which
    /// is the only place that knows the page's own number; a slug built at write time would be left on
    /// page one telling a reader to ignore everything else. Drawn where it renders, under the page's own
    /// text, in the slug's own colour — same arrangement as the lead's printer's marks
    public ComposedLine? Slug { get; set; }
    /// where this page is folded — the same rule that picks what the page can show, so the cue and the
    /// text are placed by one thing and cannot disagree
    public FoldSpec? Fold { get; set; }
    /// the page's guideline as the recipe asked for it
    public double ShownGrid { get; set; }
    /// how far apart the recipe puts the page's guide lines
    public double GridStep { get; set; }
    public SpreadCut? Spread { get; set; }
}

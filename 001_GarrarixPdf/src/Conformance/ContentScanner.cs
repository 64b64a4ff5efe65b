using System.Buffers;
using System.Text;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Walks the content streams of every page, following the Form XObjects, annotation appearances, tiling patterns, soft-mask
/// groups and Type 3 glyph procedures a page paints with, and recording what the clauses of ISO 19005-4 §6.1–§6.4 forbid.
/// One pass also collects the Group dictionaries, images, shadings, fonts and the device colour spaces in use, which are
/// checked elsewhere. A form or font is walked once per (resources, page, graphics state); what a walk found is recorded
/// and replayed at later uses in the same state, and repeated work is budgeted by <see cref="MaxRescanBytes"/>, past
/// which the scan stops reading again and the facts say so.
/// </summary>
internal sealed class ContentScanner
{
    /// <summary>What a recorded finding is about.</summary>
    private enum FactKind : byte
    {
        DeepNesting,
        UndefinedOperator,
        RenderingIntent,
        InlineImage,
        WhiteOverprint,
        CmykOverprintModeOne,
        DeviceNComponents,
        FontPage,
        PrivateUseCode,
        Form,
        Glyphs,
    }

    /// <summary>The font, text rendering mode, device colours and ink a form or glyph procedure is painted under.</summary>
    private readonly record struct GraphicsState(PdfDictionary? Font, int Mode, DeviceColor Fill, DeviceColor Stroke, InkState Ink)
    {
        /// <summary>
        /// The initial graphics state fills and strokes in DeviceGray, so painting before any
        /// colour operator is a use of DeviceGray.
        /// </summary>
        public static readonly GraphicsState Initial = new(null, 0, DeviceColor.Gray, DeviceColor.Gray, InkState.Initial);
        /// <summary>
        /// Used for walks not tied to a drawing operator: None colours note no device space when
        /// painted.
        /// </summary>
        public static readonly GraphicsState Unknown = new(null, 0, DeviceColor.None, DeviceColor.None, InkState.Unknown);
    }

    /// <summary>One (form or font, resources, graphics state) walked before, the key its recording is kept under.</summary>
    private readonly record struct Recorded(PdfObject Target, PdfDictionary? Resources, GraphicsState State);

    /// <summary>One thing a walk found, in the coordinates of the form it was walked in: <see cref="Value"/> is the depth below the recording form, or the code a showing assigned, or the DeviceN component count.</summary>
    private readonly record struct PageFact(
        FactKind Kind,
        int Value = 0,
        object? Target = null,
        string? Text = null,
        PdfObjectId? Id = null,
        PdfDictionary? Resources = null,
        GraphicsState State = default,
        bool ActualText = false,
        bool Alt = false,
        int Mcid = -1);

    /// <summary>One form XObject, tiling pattern or Type 3 font walked with its resources, page and graphics state.</summary>
    private readonly record struct Visit(PdfObject Target, PdfDictionary? Resources, int Page, GraphicsState State);

    /// <summary>What one walk of a form or Type 3 font found, to report again at later uses in the same state.</summary>
    private sealed class Recording(int marksBase, int depth)
    {
        /// <summary>What was reached, in reading order.</summary>
        public List<PageFact> Facts { get; } = [];

        /// <summary>The distinct facts of <see cref="Facts"/>, so repeated findings are not kept twice.</summary>
        public HashSet<PageFact> Seen { get; } = [];

        /// <summary>
        /// MarksBase is the count of marks open when the walk began; Depth is the depth it began
        /// at, from which recorded calls are measured.
        /// </summary>
        public int MarksBase { get; } = marksBase;
        public int Depth { get; } = depth;

        /// <summary>Too many facts: the form is read again at each use instead of replayed.</summary>
        public bool Abandoned { get; set; }
    }

    /// <summary>One decoded operand: a number, a name, a string, or an array; dictionaries are ignored.</summary>
    private readonly struct Operand
    {
        /// <summary>
        /// One shared value stands for any array operand; its contents are not kept.
        /// </summary>
        public static readonly Operand Array = new(true);

        public Operand(double number) => Number = number;
        public Operand(PdfName name) => Name = name;
        public Operand(byte[] bytes) => Bytes = bytes;
        private Operand(bool array) => IsArray = array;

        public double? Number { get; }
        public PdfName? Name { get; }
        public byte[]? Bytes { get; }
        public bool IsArray { get; }
    }

    /// <summary>The operators the specification defines, by their bytes.</summary>
    private static readonly HashSet<int> DefinedOperators = BuildOperators();

    /// <summary>The names PDF defines for <c>ri</c>.</summary>
    private static readonly HashSet<string> RenderingIntentNames =
        new(StringComparer.Ordinal) { "RelativeColorimetric", "AbsoluteColorimetric", "Perceptual", "Saturation" };

    /// <summary>The most repeated work, in bytes, a run does before it stops reading forms and fonts again.</summary>
    internal const long MaxRescanBytes = 64L << 20;

    /// <summary>The deepest walk of forms, fonts and colour spaces, and the deepest q nesting allowed.</summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// Counts q levels within one content stream, apart from MaxDepth.
    /// </summary>
    private const int MaxNesting = 28;

    /// <summary>The most facts a form records before the recording is abandoned; bounds the memory a hostile file asks for.</summary>
    private const int MaxRecordedFacts = 1 << 14;

    /// <summary>A replayed form's work is charged at its fact count times this.</summary>
    private const int ReplayCostPerFact = 16;

    /// <summary>The most distinct character codes kept for the one check that reports them.</summary>
    private const int MaxCodesWithoutActualText = 4096;

    private readonly ValidationRun _run;
    private readonly ContentFacts _facts = new();

    /// <summary>Everything walked already, so a shared object is noted once.</summary>
    private readonly HashSet<object> _visited = new(ReferenceEqualityComparer.Instance);

    /// <summary>Every (target, resources, page, state) already walked, so each is walked once.</summary>
    private readonly HashSet<Visit> _scanned = [];

    /// <summary>Every form or font already read through at least once; a second reading is charged against <see cref="MaxRescanBytes"/>.</summary>
    private readonly HashSet<object> _scannedOnce = new(ReferenceEqualityComparer.Instance);

    /// <summary>What each walked form or Type 3 font found, per (target, resources, state), to replay at later uses.</summary>
    private readonly Dictionary<Recorded, Recording> _recordings = [];

    /// <summary>Default colour spaces already noted, so a shared one is walked once.</summary>
    private readonly HashSet<object> _defaultsNoted = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Keyed by reference, so each font dictionary's decoder is built once per run.
    /// </summary>
    private readonly Dictionary<PdfDictionary, PdfFontDecoder> _decoders =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>The ActualText and Alt declarations and MCIDs of the open marked content, innermost last.</summary>
    private readonly List<(bool ActualText, bool Alt, int Mcid)> _marks = [];

    /// <summary>
    /// The numbers of open marks with ActualText and with Alt; kept by PushMark and PopMark alone.
    /// </summary>
    private int _actualTextMarks;
    private int _altMarks;
    /// <summary>
    /// Bytes of repeated reading plus charged replays; it never decreases.
    /// </summary>
    private long _rescanned;
    private int _page;

    /// <summary>The recording of the form or font being walked; null when none is open or it is suspended.</summary>
    private Recording? _recording;

    private ContentScanner(ValidationRun run) => _run = run;

    /// <summary>Walks every page's content, with what the clauses of ISO 19005-4 §6.1–§6.4 forbid found in it.</summary>
    public static ContentFacts Scan(ValidationRun run)
    {
        // A new scanner per run, so every set and recording lives for that run only, across all
        // its pages.
        var scanner = new ContentScanner(run);
        foreach (var page in run.Pages) scanner.ScanPage(page);
        return scanner._facts;
    }

    /// <summary>The operators the specification defines, by their bytes, looked up by integer key with no allocation per token.</summary>
    private static HashSet<int> BuildOperators()
    {
        var keys = new HashSet<int>();
        foreach (var op in "b B b* B* BDC BI BMC BT BX c cm CS cs d d0 d1 Do DP EI EMC ET EX f F f* G g gs h i ID j J K k l m M MP n q Q re RG rg ri s S SC sc SCN scn sh T* Tc Td TD Tf TJ Tj TL Tm Tr Ts Tw Tz v w W W* y ' \"".Split(' '))
            keys.Add(Key(Encoding.ASCII.GetBytes(op)));

        return keys;
    }

    /// <summary>
    /// Packs up to three operator bytes into one int, first byte lowest: "Tj" gives 0x54 | 0x6A
    /// &lt;&lt; 8 = 0x6A54. Every defined operator is at most three bytes long, so a longer keyword
    /// maps to -1, which is never in the set, and is reported as undefined.
    /// </summary>
    private static int Key(ReadOnlySpan<byte> op) => op.Length switch
    {
        1 => op[0],
        2 => op[0] | (op[1] << 8),
        3 => op[0] | (op[1] << 8) | (op[2] << 16),
        _ => -1
    };

    private static PdfDictionary? InheritedResources(PdfDictionary page)
    {
        PdfDictionary? node = page;
        // The page's own Resources win, otherwise the nearest ancestor's, through at most 32
        // dictionaries, so a looping page tree ends.
        for (int depth = 0; node != null && depth < MaxDepth; depth++)
        {
            if (node.GetDictionary(PdfName.Resources) is { } resources)
                return resources;

            node = node.GetDictionary(Cos.Parent);
        }

        return null;
    }

    private static PdfDictionary? Sub(PdfDictionary? resources, PdfName key)
        => resources?.GetDictionary(key);

    /// <summary>Decodes and scans one page's content streams, walking every annotation appearance and following tiling patterns and blend form-groups through the scan.</summary>
    private void ScanPage(PageEntry page)
    {
        var resources = InheritedResources(page.Dictionary);
        byte[]? rented = null;
        ReadOnlySpan<byte> joined = default;
        switch (ValidationRun.SafeResolve(page.Dictionary[PdfName.Contents]))
        {
            case PdfStream stream:
                joined = _run.Decode(stream);
                break;

            case PdfArray streams:
                // Decoded separately and joined through one pooled buffer rather than each through a concatenation of the array so far.
                var parts = new List<byte[]>(streams.Count);
                long length = 0;
                foreach (var entry in streams)
                    if (ValidationRun.SafeResolve(entry) is PdfStream part)
                    {
                        var decoded = _run.Decode(part);
                        parts.Add(decoded);
                        // One byte per part is counted for the newline written after it, so a
                        // token ending one stream cannot run into the first token of the next;
                        // parts of 10 and 20 bytes need 32.
                        length += decoded.Length + 1;
                    }

                // Past Array.MaxLength no single array can hold the join. Each part then starts
                // from the initial graphics state, and joined stays empty, so the scan below
                // returns at once.
                if (length > Array.MaxLength)
                {
                    // Too long to join: each part is scanned on its own.
                    foreach (var decoded in parts)
                        ScanContent(decoded, resources, page.Number, 0, GraphicsState.Initial);
                }
                else
                {
                    // Rent may hand back a longer array; only the first written bytes are sliced
                    // into joined, and the array goes back to the pool in the finally below, after
                    // the span's last use.
                    rented = ArrayPool<byte>.Shared.Rent((int)length);
                    int written = 0;
                    foreach (var decoded in parts)
                    {
                        decoded.CopyTo(rented, written);
                        written += decoded.Length;
                        rented[written++] = (byte)'\n';
                    }

                    joined = rented.AsSpan(0, written);
                }
                break;
        }

        // A page group is a transparency group exactly like a blend group; clause 6.4 checks its colour space.
        if (page.Dictionary.GetDictionary(Cos.Group) is { } pageGroup)
        {
            _facts.Groups.Add(new Found(pageGroup, null, page.Number));
            NoteColorSpace(pageGroup[Cos.ColorSpace], resources, page.Number);
        }

        VisitResources(resources, page.Number);

        try
        {
            ScanContent(joined, resources, page.Number, 0, GraphicsState.Initial);
        }
        finally
        {
            if (rented != null)
                ArrayPool<byte>.Shared.Return(rented);
        }

        if (page.Dictionary.GetArray(Cos.Annots) is { } annots)
            foreach (var entry in annots)
                if (ValidationRun.SafeResolve(entry) is PdfDictionary annot)
                {
                    _facts.Annotations.Add(new Found(annot, Cos.IdOf(entry), page.Number));
                    ScanAppearances(annot, page.Number);
                }
    }

    private void ScanAppearances(PdfDictionary annotation, int page)
    {
        if (annotation.GetDictionary(Cos.AP) is not { } appearances)
            return;

        foreach (var (_, value) in appearances)
            switch (ValidationRun.SafeResolve(value))
            {
                case PdfStream appearance:
                    // Appearance streams are walked without parent resources, from depth 1 and the
                    // initial state.
                    ScanForm(appearance, Cos.IdOf(value), null, page, 1, GraphicsState.Initial);
                    break;

                case PdfDictionary states:
                    foreach (var (_, state) in states)
                        if (ValidationRun.SafeResolve(state) is PdfStream stateAppearance)
                            ScanForm(stateAppearance, Cos.IdOf(state), null, page, 1, GraphicsState.Initial);
                    break;
            }
    }

    /// <summary>Scans one Form XObject or tiling pattern at most once per (form, resources, page, graphics state); the recursion is the single point where the depth bound is held.</summary>
    private void ScanForm(PdfStream form, PdfObjectId? id, PdfDictionary? parentResources, int page, int depth, GraphicsState state)
    {
        // Checked before the visit is added, so a form first met too deep is still walked if it is
        // met again at a shallower depth.
        if (depth > MaxDepth)
        {
            _run.NoteTooDeep(id);
            return;
        }

        var resources = form.Dictionary.GetDictionary(PdfName.Resources) ?? parentResources;
        // The visit key includes the page, so a form shared by two pages passes this check on
        // each; the second time it is normally answered by replay rather than by a new reading.
        if (!_scanned.Add(new Visit(form, resources, page, state)))
            return;

        var group = form.Dictionary.GetDictionary(Cos.Group);
        if (_visited.Add(form))
        {
            _facts.Forms.Add(new Found(form.Dictionary, id, page, form));
            if (group != null)
                _facts.Groups.Add(new Found(group, id, page));
        }

        // Replay comes only after the per-page visit is found new, so one page never reports a
        // form's facts twice for the same resources and state.
        if (TryReplay(form, resources, page, depth, state))
            return;

        var saved = _recording;
        // MarksBase is the number of marks open before the form starts; only the marks opened
        // inside the form, at or above that index, belong to the recording.
        var recording = new Recording(_marks.Count, depth);
        _recording = recording;
        var recorded = false;

        try
        {
            if (group != null)
                NoteColorSpace(group[Cos.ColorSpace], resources, page, depth);

            VisitResources(resources, page, depth);

            var data = _run.Decode(form);
            if (MayScan(form, data.Length))
            {
                recorded = true;
                // Counted only for a reading the budget allows.
                _facts.FormReads++;
                ScanContent(data, resources, page, depth, state);
            }
        }
        finally
        {
            _recording = saved;
            // A recording is kept only when the content was actually read and stayed within
            // MaxRecordedFacts. When MayScan refused, nothing is kept, so a later use asks the
            // budget again.
            if (recorded && !recording.Abandoned)
                _recordings.TryAdd(new Recorded(form, resources, state), recording);
        }
    }

    /// <summary>Reports a form's recorded facts at a new use, or declines when there is no recording and the form is read again.</summary>
    private bool TryReplay(PdfObject target, PdfDictionary? resources, int page, int depth, GraphicsState state)
    {
        if (!_recordings.TryGetValue(new Recorded(target, resources, state), out var recording))
            return false;

        // A replay is charged against the same budget as a reading, so a page of a million references stops at the same place.
        _rescanned += Math.Max(1, recording.Facts.Count) * ReplayCostPerFact;
        if (_rescanned > MaxRescanBytes)
        {
            _facts.RescanBudgetSpent = true;
            // Returning true while spending nothing keeps the caller from falling back to a fresh
            // reading once the budget is gone.
            return true;
        }

        _facts.FormReplays++;

        var saved = _recording;
        // The nested uses replayed below are already in any outer recording as Form or Glyphs
        // facts, so recording them again here would count them twice.
        _recording = null;
        try
        {
            foreach (var fact in recording.Facts)
                Replay(fact, page, depth);
        }
        finally
        {
            _recording = saved;
        }

        return true;
    }

    /// <summary>Reports one recorded fact as though the form had just been scanned on this page, under the marks open at this use.</summary>
    private void Replay(in PageFact fact, int page, int depth)
    {
        switch (fact.Kind)
        {
            case FactKind.DeepNesting:
                _facts.DeepNesting.Add(page);
                return;

            case FactKind.UndefinedOperator:
                _facts.UndefinedOperators.Add((page, fact.Text!));
                return;

            case FactKind.RenderingIntent:
                _facts.RenderingIntents.Add((page, fact.Text!));
                return;

            case FactKind.InlineImage:
                _facts.InlineImages.Add((page, fact.Text!));
                return;

            case FactKind.WhiteOverprint:
                _facts.WhiteOverprint.Add((page, (OverprintPaint)fact.Value));
                return;

            case FactKind.CmykOverprintModeOne:
                _facts.CmykOverprintModeOne.Add(page);
                return;

            case FactKind.DeviceNComponents:
                _facts.DeviceNComponents.Add((page, fact.Value));
                return;

            case FactKind.FontPage:
                ((FontUse)fact.Target!).Pages.Add(page);
                return;

            case FactKind.PrivateUseCode:
                // fact.ActualText and fact.Alt cover the marks the form opened itself;
                // _actualTextMarks and _altMarks cover the marks open at this use, so a code is
                // reported only when neither replaces it.
                if (!fact.ActualText && _actualTextMarks == 0
                                     && ((FontUse)fact.Target!).CodesWithoutActualText.Count < MaxCodesWithoutActualText)
                    ((FontUse)fact.Target!).CodesWithoutActualText.Add(
                        (fact.Value, page, fact.Mcid >= 0 ? fact.Mcid : InnermostMcid(0), fact.Alt || _altMarks > 0));
                return;

            case FactKind.Form:
                // The marks the recording form opened around the use; the marks of this walk are still open around the replay.
                PushMark((fact.ActualText, fact.Alt, fact.Mcid));
                try
                {
                    ScanForm((PdfStream)fact.Target!, fact.Id, fact.Resources, page, depth + fact.Value, fact.State);
                }
                finally
                {
                    PopMark();
                }
                return;

            default: // Glyphs
                PushMark((fact.ActualText, fact.Alt, fact.Mcid));
                try
                {
                    ScanGlyphs((PdfDictionary)fact.Target!, page, depth + fact.Value, fact.State);
                }
                finally
                {
                    PopMark();
                }
                return;
        }
    }

    /// <summary>Adds one finding to the open recording, which is then reported again at every later use.</summary>
    private void Record(in PageFact fact)
    {
        var recording = _recording;
        if (recording == null || recording.Abandoned)
            return;

        // These five kinds are kept on every occurrence, repeats included, so a replay adds to
        // their lists as often as the reading did. The other kinds are kept once per distinct
        // value, compared by record equality over every field.
        if (fact.Kind is FactKind.DeepNesting or FactKind.UndefinedOperator or FactKind.RenderingIntent
                or FactKind.InlineImage or FactKind.DeviceNComponents
            || recording.Seen.Add(fact))
            recording.Facts.Add(fact);

        // The limit is passed by the 16385th fact. Clearing both collections frees their memory at
        // once, and Abandoned keeps further facts from being gathered for the rest of the walk.
        if (recording.Facts.Count > MaxRecordedFacts)
        {
            // Too many findings to keep: the form is read again at each use instead.
            recording.Abandoned = true;
            recording.Facts.Clear();
            recording.Seen.Clear();
        }
    }

    /// <summary>Records one use of a form or Type 3 font to the open recording, together with the marks opened beneath the recording form.</summary>
    private void RecordCall(FactKind kind, PdfObject target, PdfObjectId? id, PdfDictionary? resources, int depth, GraphicsState state)
    {
        if (_recording == null || _recording.Abandoned)
            return;

        var (actual, alt, mcid) = InnerMarks(_recording);
        // Value is the depth below the recording form: a form recorded at depth 2 that draws one
        // at depth 3 stores 1, and a replay at depth 5 then walks the drawn form at depth 6.
        Record(new PageFact(kind, depth - _recording.Depth, target, null, id, resources, state, actual, alt, mcid));
    }

    /// <summary>What the marked content opened since the recording began has declared, and its innermost MCID.</summary>
    private (bool ActualText, bool Alt, int Mcid) InnerMarks(Recording recording)
    {
        bool actual = false, alt = false;
        // Only marks opened since the recording began are folded in; the marks outside it differ
        // from use to use and are applied at replay time.
        for (int index = recording.MarksBase; index < _marks.Count; index++)
        {
            actual |= _marks[index].ActualText;
            alt |= _marks[index].Alt;
        }

        return (actual, alt, InnermostMcid(recording.MarksBase));
    }

    /// <summary>The MCID of the innermost marked content at or above <paramref name="from"/> that has one.</summary>
    private int InnermostMcid(int from)
    {
        // Searches innermost first and stops at index from, so InnermostMcid(0) looks through
        // every open mark; -1 stands for no MCID.
        for (int index = _marks.Count - 1; index >= from; index--)
            if (_marks[index].Mcid >= 0)
                return _marks[index].Mcid;

        return -1;
    }

    /// <summary>Suspends recording: a finding inside belongs to this use, and is not the form's.</summary>
    private Recording? Suspend()
    {
        var saved = _recording;
        _recording = null;
        return saved;
    }

    /// <summary>May this form be read again, or has repeated work spent the budget? The first reading is free.</summary>
    private bool MayScan(object target, long bytes)
    {
        // The first reading of each target is never charged. A set of its own is needed because
        // NoteFont adds a font to _visited before its glyphs are read. _rescanned only grows, so
        // once it passes MaxRescanBytes every later re-reading in the run is refused.
        if (_scannedOnce.Add(target))
            return true;

        _rescanned += bytes;
        if (_rescanned <= MaxRescanBytes)
            return true;

        _facts.RescanBudgetSpent = true;
        return false;
    }

    /// <summary>Finds everything in one resources dictionary a content stream can paint with: its fonts (and their glyph procedures), images with their soft masks, shadings, form XObjects, tiling patterns with their shadings, and extended graphics states.</summary>
    private void VisitResources(PdfDictionary? resources, int page, int depth = 0)
    {
        // Each resources dictionary is visited once per run, on the first page that reaches it;
        // later pages reach their fonts through Tf and their forms through Do.
        if (resources == null || depth > MaxDepth || !_visited.Add(resources))
            return;

        // Recording is suspended because this visit happens only once: what it finds belongs to
        // the first use and would otherwise be replayed at every later one.
        var saved = Suspend();
        try
        {
            VisitResourcesOnce(resources, page, depth);
        }
        finally
        {
            _recording = saved;
        }
    }

    private void VisitResourcesOnce(PdfDictionary resources, int page, int depth)
    {
        if (Sub(resources, PdfName.Font) is { } fonts)
            foreach (var (_, value) in fonts)
                if (ValidationRun.SafeResolve(value) is PdfDictionary font)
                    NoteFont(font, Cos.IdOf(value), page, depth);

        if (Sub(resources, PdfName.XObject) is { } xobjects)
            foreach (var (_, value) in xobjects)
                NoteXObject(value, resources, page, depth, GraphicsState.Unknown);

        if (Sub(resources, Cos.ExtGState) is { } states)
            foreach (var (_, value) in states)
                if (ValidationRun.SafeResolve(value) is PdfDictionary state && _visited.Add(state))
                {
                    _facts.GraphicsStates.Add(new Found(state, Cos.IdOf(value), page));
                    if (state.GetDictionary(Cos.SMask) is { } mask
                        && ValidationRun.SafeResolve(mask[Cos.G]) is PdfStream group)
                        ScanForm(group, Cos.IdOf(mask[Cos.G]), resources, page, depth + 1, GraphicsState.Initial);
                }

        if (Sub(resources, Cos.Shading) is { } shadings)
            foreach (var (_, value) in shadings)
                NoteShading(value, resources, page, depth);

        if (Sub(resources, Cos.Pattern) is { } patterns)
            foreach (var (_, value) in patterns)
            {
                var pattern = ValidationRun.SafeResolve(value);
                switch (pattern)
                {
                    // A pattern given as a stream is a tiling pattern and is walked as a form; one
                    // given as a dictionary is a shading pattern, whose shading is noted.
                    case PdfStream tiling:
                        ScanForm(tiling, Cos.IdOf(value), resources, page, depth + 1, GraphicsState.Initial);
                        break;
                    case PdfDictionary shading:
                        NoteShading(shading[Cos.Shading], resources, page, depth);
                        break;
                }
            }
    }

    /// <summary>Notes a font's use on a page and scans its glyph procedures the first time it is met.</summary>
    private void NoteFont(PdfDictionary font, PdfObjectId? id, int page, int depth)
    {
        if (!_facts.Fonts.TryGetValue(font, out var use))
        {
            use = new FontUse(font, id, page);
            _facts.Fonts[font] = use;
        }
        else
        {
            use.Id ??= id;
        }

        use.Pages.Add(page);
        // Recorded so that a replay on another page adds that page to the font's pages too.
        Record(new PageFact(FactKind.FontPage, Target: use));

        // _visited keeps this first glyph walk to one per font for the run; glyph walks tied to a
        // showing go through ShowGlyphs instead.
        if (_visited.Add(font))
        {
            // A Type3 earns its facts in the walk that shows text with it; see ScanGlyphs.
            var saved = Suspend();
            try
            {
                ScanGlyphs(font, page, depth, GraphicsState.Unknown);
            }
            finally
            {
                _recording = saved;
            }
        }
    }

    /// <summary>Scans a Type 3 font's glyph procedures, once per (font, resources, page, graphics state); the state matters because an uncoloured procedure paints with what the text ran it under.</summary>
    private void ScanGlyphs(PdfDictionary font, int page, int depth, GraphicsState state)
    {
        // Greater-or-equal here, not greater as in ScanForm, because the procedures are read one
        // level deeper, so depth + 1 never exceeds MaxDepth.
        if (depth >= MaxDepth || !Cos.Type3.Equals(font.GetName(PdfName.Subtype)) || font.GetDictionary(Cos.CharProcs) is not { } procs)
            return;

        // A procedure may bring its own resources; otherwise it inherits none.
        var resources = font.GetDictionary(PdfName.Resources);
        // The visit is keyed by the font's own Resources, which may be null, never by the
        // resources of the stream that shows text with it.
        if (!_scanned.Add(new Visit(font, resources, page, state)))
            return;

        if (TryReplay(font, resources, page, depth, state))
            return;

        var saved = _recording;
        var recording = new Recording(_marks.Count, depth);
        _recording = recording;
        var recorded = false;
        try
        {
            VisitResources(resources, page, depth + 1);

            var streams = new List<byte[]>(procs.Count);
            long length = 0;
            foreach (var (_, proc) in procs)
                if (ValidationRun.SafeResolve(proc) is PdfStream charProc)
                {
                    var data = _run.Decode(charProc);
                    streams.Add(data);
                    // No separator byte is counted since each procedure is scanned on its own
                    // below; the sum is only what a repeated reading costs.
                    length += data.Length;
                }

            // Returning here leaves recorded false, so the finally stores nothing and a later use
            // asks the budget again.
            if (!MayScan(font, length))
                return;

            recorded = true;
            // Counted after the budget check, so a font met after the budget is spent does not count itself again.
            _facts.FormReads++;
            foreach (var data in streams)
                ScanContent(data, resources, page, depth + 1, state);
        }
        finally
        {
            _recording = saved;
            if (recorded && !recording.Abandoned)
                _recordings.TryAdd(new Recorded(font, resources, state), recording);
        }
    }

    private void NoteXObject(PdfObject value, PdfDictionary? resources, int page, int depth, GraphicsState state)
    {
        if (ValidationRun.SafeResolve(value) is not PdfStream xobject)
            return;

        switch (Cos.Text(xobject.Dictionary.Get(PdfName.Subtype)))
        {
            case "Form":
                // The call is recorded before the form is walked, so the enclosing recording holds
                // it even when the walk below ends in a replay or is refused.
                RecordCall(FactKind.Form, xobject, Cos.IdOf(value), resources, depth + 1, state);
                ScanForm(xobject, Cos.IdOf(value), resources, page, depth + 1, state);
                break;

            // Each image is noted once per run, on its first use; a later Do only paints with it.
            case "Image" when _visited.Add(xobject):
                _facts.Images.Add(new Found(xobject.Dictionary, Cos.IdOf(value), page, xobject));
                // An image mask has no colour space; it paints with the fill colour, which is
                // noted at its Do.
                if (xobject.Dictionary.Get(Cos.ImageMask) is not PdfBoolean { Value: true })
                    {
                        // Suspended because the image is noted only at its first use in the run,
                        // so its colour spaces are not a fact of the recording form.
                        var saved = Suspend();
                        try
                        {
                            NoteColorSpace(xobject.Dictionary[Cos.ColorSpace], resources, page, depth);
                        }
                        finally
                        {
                            _recording = saved;
                        }
                    }

                // A soft mask is an image of its own and is added to the images with its own id.
                if (ValidationRun.SafeResolve(xobject.Dictionary[Cos.SMask]) is PdfStream mask && _visited.Add(mask))
                    _facts.Images.Add(new Found(mask.Dictionary, Cos.IdOf(xobject.Dictionary[Cos.SMask]), page, mask));
                break;

            case "PS" when _visited.Add(xobject):
                // Deprecated since PDF 1.3, removed entirely from PDF 2.0.
                _facts.PostScript.Add(new Found(xobject.Dictionary, Cos.IdOf(value), page, xobject));
                break;
        }
    }

    private void NoteShading(PdfObject value, PdfDictionary? resources, int page, int depth)
    {
        PdfDictionary? dictionary = ValidationRun.SafeResolve(value) switch
        {
            PdfDictionary shading => shading,
            PdfStream stream => stream.Dictionary, // A type 4-7 mesh is a stream.
            _ => null
        };

        if (dictionary != null && _visited.Add(dictionary))
        {
            _facts.Shadings.Add(new Found(dictionary, Cos.IdOf(value), page));
            var saved = Suspend();
            try
            {
                NoteColorSpace(dictionary[Cos.ColorSpace], resources, page, depth);
            }
            finally
            {
                _recording = saved;
            }
        }
    }

    /// <summary>Records the colour spaces a value denotes: a device space by name, an ICCBased profile, or every space nested in Indexed, Pattern, Separation or NChannel/DeviceN, and the Separation colorants a DeviceN's attributes name.</summary>
    private void NoteColorSpace(PdfObject value, PdfDictionary? resources, int page, int depth = 0)
    {
        // Bounds colour spaces that lead to one another through names, such as an Indexed whose
        // base is a named space that resolves back to it.
        if (depth > MaxDepth)
            return;

        var resolved = ValidationRun.SafeResolve(value);
        if (resolved is not PdfArray array)
        {
            if (resolved is PdfName name)
                NoteColorName(name.ToString(), resources, page, depth);
            return;
        }

        if (array.Count == 0)
            return;

        var family = Cos.Text(array.Get(0));
        switch (family)
        {
            case "ICCBased":
                if (array.Count > 1 && ValidationRun.SafeResolve(array[1]) is PdfStream profile)
                {
                    if (_visited.Add(profile))
                        _facts.IccProfiles.Add(new Found(profile.Dictionary, Cos.IdOf(array[1]), page, profile));
                    return;
                }
                break;

            case "Indexed" or "I":
                if (array.Count > 1)
                {
                    NoteColorSpace(array[1], resources, page, depth + 1);
                    return;
                }
                break;

            case "Pattern":
                if (array.Count > 1)
                {
                    NoteColorSpace(array[1], resources, page, depth + 1);
                    return;
                }
                break;

            case "Separation":
                if (array.Count > 2)
                {
                    NoteSeparation(array, page);
                    NoteColorSpace(array[2], resources, page, depth + 1);
                    return;
                }
                break;

            case "NChannel" or "DeviceN":
                if (array.Count > 2)
                {
                    if (ValidationRun.SafeResolve(array[1]) is PdfArray components)
                    {
                        // Counted on every use, not only the first, so each page the space is used
                        // on gets its own entry; only the space itself and its colorants are noted
                        // once.
                        _facts.DeviceNComponents.Add((page, components.Count));
                        Record(new PageFact(FactKind.DeviceNComponents, Value: components.Count));
                    }

                    if (_visited.Add(array))
                    {
                        _facts.DeviceNSpaces.Add((array, page));

                        // /Colorants holds colour spaces of their own; the Separation ones are noted.
                        var attributes = array.Count > 4 ? ValidationRun.SafeResolve(array[4]) as PdfDictionary : null;
                        if (attributes?.GetDictionary(Cos.Colorants) is { } colorants)
                            foreach (var (_, colorant) in colorants)
                                if (ValidationRun.SafeResolve(colorant) is PdfArray colorantSpace
                                    && colorantSpace.Count > 2
                                    && Cos.Text(colorantSpace.Get(0)) == "Separation")
                                    NoteSeparation(colorantSpace, page);
                    }

                    // The alternate space at index 2 is walked on every use, so the device spaces
                    // it reaches are noted from this page.
                    NoteColorSpace(array[2], resources, page, depth + 1);
                    return;
                }
                break;
        }

        // A single-element device name is as much a use of it as a name selected by an operator.
        if (family != null && array.Count == 1)
            NoteColorName(family, resources, page, depth);
    }

    /// <summary>Records a <c>Separation</c> colorant with its alternate space and tint transform, once per array.</summary>
    private void NoteSeparation(PdfArray separation, int page)
    {
        if (!_visited.Add(separation))
            return; // A shared Separation array is noted once.

        if (Cos.Text(separation.Get(1)) is { } colorant)
            _facts.Separations.Add((colorant, separation[2], separation.Count > 3 ? separation[3] : null, page));
    }

    /// <summary>Records a colour space given by name: a device family, or a name looked up in the resources' ColorSpace dictionary.</summary>
    private void NoteColorName(string name, PdfDictionary? resources, int page, int depth)
    {
        switch (name)
        {
            case "DeviceGray" or "G":
                NoteDevice(DeviceColor.Gray, page, resources, "DefaultGray");
                return;

            case "DeviceRGB" or "RGB":
                NoteDevice(DeviceColor.Rgb, page, resources, "DefaultRGB");
                return;

            case "DeviceCMYK" or "CMYK":
                NoteDevice(DeviceColor.Cmyk, page, resources, "DefaultCMYK");
                return;

            case "Pattern":
                return;

            default:
                // A named space is walked one level deeper, so a name that resolves back to itself
                // stops at MaxDepth.
                if (Sub(resources, Cos.ColorSpace)?[PdfName.Of(name)] is { } named)
                    NoteColorSpace(named, resources, page, depth + 1);
                return;
        }
    }

    /// <summary>Records a device colour space in use, unless the resources replace it with a default colour space, which is noted instead.</summary>
    private void NoteDevice(DeviceColor color, int page, PdfDictionary? resources, string defaultName)
    {
        // A Default space in the resources takes the place of the device space it names, so the
        // device space itself is then not counted as in use.
        var customised = Sub(resources, Cos.ColorSpace)?[PdfName.Of(defaultName)];
        if (customised != null)
        {
            if (ValidationRun.SafeResolve(customised) is PdfArray space && _defaultsNoted.Add(space))
            {
                var saved = Suspend();
                try
                {
                    // Walked once per Default array for the run, with no resources and from depth
                    // 1.
                    NoteColorSpace(space, null, page, 1);
                }
                finally
                {
                    _recording = saved;
                }
            }

            return;
        }

        // TryAdd keeps the first page each device space was met on.
        _facts.DeviceColors.TryAdd(color, page);
    }

    /// <summary>The device colour space a name denotes, or None: the full device family names stand for themselves, every other name goes through the resources' ColorSpace dictionary.</summary>
    private static DeviceColor DeviceOf(string name, PdfDictionary? resources)
    {
        // An abbreviated name such as G counts only when a ColorSpace resource resolves to it;
        // given directly as the name, it is looked up as a resource like any other.
        var family = name is "DeviceGray" or "DeviceRGB" or "DeviceCMYK"
            ? name
            : ValidationRun.SafeResolve(Sub(resources, Cos.ColorSpace)?[PdfName.Of(name)]) switch
            {
                PdfName n => n.ToString(),
                PdfArray { Count: 1 } a => Cos.Text(a.Get(0)) ?? string.Empty,
                _ => string.Empty
            };

        return family switch
        {
            "DeviceGray" or "G" => DeviceColor.Gray,
            "DeviceRGB" or "RGB" => DeviceColor.Rgb,
            "DeviceCMYK" or "CMYK" => DeviceColor.Cmyk,
            _ => DeviceColor.None
        };
    }

    /// <summary>Scans one content stream's operators: painting under device colour spaces, the two overprint facts, rendering intents, undefined operators, inline images, text shown, and marked content carrying ActualText or Alt.</summary>
    private void ScanContent(ReadOnlySpan<byte> data, PdfDictionary? resources, int page, int depth, GraphicsState initial)
    {
        if (data.Length == 0)
            return;

        var operands = new List<Operand>(8);
        var stringOperands = new List<byte[]>();
        var stack = new Stack<GraphicsState>(); // q/Q save the whole graphics state, not just its colours.
        (PdfDictionary? Font, int Mode, DeviceColor Fill, DeviceColor Stroke, InkState Ink) current =
            (initial.Font, initial.Mode, initial.Fill, initial.Stroke, initial.Ink);
        int nesting = 0;
        bool overflowed = false;
        var lexer = new PdfLexer(data);
        int arrayDepth = 0;
        int dictionaryDepth = 0;
        // Marks open before this stream belong to the enclosing form or page; EMC and the end of
        // input never pop below this index.
        int markedBase = _marks.Count;
        // ShowText records codes under this page, so it is set before any text operator is read.
        _page = page;

        // The keys of an inline BDC properties dictionary, read as its tokens go by.
        var inline = new InlineProperties();

        while (true)
        {
            var token = lexer.Next();
            // Read is given each token before the depths are updated, so the opening << never
            // reaches it and the closing >> does but matches no case.
            if (dictionaryDepth == 1 && arrayDepth == 0)
                inline.Read(token, ref lexer);

            switch (token)
            {
                // Only the outermost array clears the strings, so a TJ array collects every string
                // in it, nested or not.
                case PdfTokenKind.ArrayStart: if (arrayDepth++ == 0) stringOperands.Clear(); continue;
                case PdfTokenKind.ArrayEnd:
                    // A closed array is one operand only at the top level; one closing a value
                    // inside the BDC dictionary ends that value instead.
                    if (arrayDepth > 0 && --arrayDepth == 0 && dictionaryDepth == 0)
                        operands.Add(Operand.Array);
                    else if (arrayDepth == 0 && dictionaryDepth == 1)
                        inline.ValueEnded();
                    continue;

                case PdfTokenKind.DictionaryStart: if (dictionaryDepth++ == 0 && arrayDepth == 0) inline.Reset(); continue;
                case PdfTokenKind.DictionaryEnd:
                    // Set only for the outermost dictionary closing outside any array; Reset after
                    // the next operator clears it, so it applies to that operator alone.
                    if (dictionaryDepth > 0 && --dictionaryDepth == 0 && arrayDepth == 0)
                        inline.Complete = true; // The dictionary operand of a BDC.
                    else if (arrayDepth == 0 && dictionaryDepth == 1)
                        inline.ValueEnded();
                    continue;

                case PdfTokenKind.ProcedureStart:
                case PdfTokenKind.ProcedureEnd:
                    continue;

                case PdfTokenKind.EndOfInput:
                    // An unbalanced BMC must not mark what follows it.
                    while (_marks.Count > markedBase)
                        PopMark();
                    return;

                // Numbers, names and strings inside arrays or dictionaries are not operands; a
                // whole array stands as one Operand.Array.
                case PdfTokenKind.Integer when arrayDepth == 0 && dictionaryDepth == 0:
                    operands.Add(new Operand(lexer.IntegerValue));
                    continue;

                case PdfTokenKind.Real when arrayDepth == 0 && dictionaryDepth == 0:
                    operands.Add(new Operand(lexer.RealValue));
                    continue;

                case PdfTokenKind.Name when arrayDepth == 0 && dictionaryDepth == 0:
                    operands.Add(new Operand(lexer.NameValue));
                    continue;

                case PdfTokenKind.LiteralString or PdfTokenKind.HexString when arrayDepth > 0:
                    stringOperands.Add(lexer.DecodeString());
                    continue;

                case PdfTokenKind.LiteralString or PdfTokenKind.HexString when arrayDepth == 0 && dictionaryDepth == 0:
                    operands.Add(new Operand(lexer.DecodeString()));
                    continue;

                case PdfTokenKind.Keyword when arrayDepth > 0 || dictionaryDepth > 0:
                    continue; // true/false/null nested in an array.

                case PdfTokenKind.Keyword:
                    var op = lexer.TokenBytes;
                    if (op.SequenceEqual("true"u8) || op.SequenceEqual("false"u8) || op.SequenceEqual("null"u8))
                    {
                        // A value with no number, name or bytes; it still stops Numbers from
                        // reaching the operands before it.
                        operands.Add(new Operand());
                        continue;
                    }

                    // A keyword that is no operator the specification defines.
                    if (!DefinedOperators.Contains(Key(op)))
                    {
                        // The operands are dropped so the next operator does not take them as its
                        // own.
                        NoteUndefinedOperator(page, Encoding.Latin1.GetString(op));
                        operands.Clear();
                        inline.Reset();
                        continue;
                    }

                    if (op.Length == 3 && op[1] == (byte)'M' && op[2] == (byte)'C' && op[0] == (byte)'B')
                        PushMark((false, false, -1));
                    else if (op.Length == 3 && op.SequenceEqual("BDC"u8))
                    {
                        var (actual, alt, mcid) = MarkProperties(operands, inline, resources);
                        // Only an inline dictionary supplies Lang; a named Properties resource is
                        // not read for it.
                        if (inline.Complete && inline.Language is { Length: > 0 } language)
                            NoteLanguage(language, page);

                        PushMark((actual, alt, mcid));
                    }
                    else if (op.Length == 3 && op.SequenceEqual("EMC"u8) && _marks.Count > markedBase)
                        PopMark();

                    // Operators longer than one byte map to char 0 and match no case here.
                    switch ((char)(op.Length == 1 ? op[0] : 0))
                    {
                        case 'q':
                            stack.Push(new GraphicsState(current.Font, current.Mode, current.Fill, current.Stroke, current.Ink));
                            // Reported at most once per content stream, on the 29th open q; Q
                            // lowers the count but does not reset overflowed.
                            if (++nesting > MaxNesting && !overflowed)
                            {
                                overflowed = true;
                                _facts.DeepNesting.Add(page);
                                Record(new PageFact(FactKind.DeepNesting));
                            }
                            break;

                        case 'Q':
                            // A Q with nothing saved leaves the state as it is, and nesting never
                            // drops below 0.
                            if (stack.Count > 0)
                            {
                                var restored = stack.Pop();
                                current = (restored.Font, restored.Mode, restored.Fill, restored.Stroke, restored.Ink);
                            }
                            nesting = Math.Max(0, nesting - 1);
                            break;
                        case 'g':
                            // Set notes the device space as soon as the colour is chosen, whether
                            // or not anything is painted with it.
                            current.Fill = Set(DeviceColor.Gray, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: false, 1, Numbers(operands));
                            break;
                        case 'G':
                            current.Stroke = Set(DeviceColor.Gray, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: true, 1, Numbers(operands));
                            break;
                        case 'k':
                            current.Fill = Set(DeviceColor.Cmyk, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: false, 4, Numbers(operands));
                            break;
                        case 'K':
                            current.Stroke = Set(DeviceColor.Cmyk, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: true, 4, Numbers(operands));
                            break;
                        // f, F, S, s, B and b are the single-byte painting operators; the starred
                        // forms are handled with the two-byte operators below.
                        case 'F' or 'f': // Plain fill.
                            Paint(current.Fill, page, resources);
                            PaintInk(current.Ink, page, fills: true, strokes: false, text: false);
                            break;
                        case 'S' or 's': // Stroke.
                            Paint(current.Stroke, page, resources);
                            PaintInk(current.Ink, page, fills: false, strokes: true, text: false);
                            break;
                        case 'B' or 'b': // Fill and stroke.
                            Paint(current.Fill, page, resources);
                            Paint(current.Stroke, page, resources);
                            PaintInk(current.Ink, page, fills: true, strokes: true, text: false);
                            break;
                        case '"' or '\'':
                            // For both operators the string is the last operand, after the spacing
                            // numbers of ".
                            ShowText(current.Font, current.Mode, operands.Count > 0 ? operands[^1].Bytes : null);
                            PaintText(current.Mode, current.Fill, current.Stroke, page, resources);
                            // Modes 0, 2, 4 and 6 fill the glyphs and 1, 2, 5 and 6 stroke them;
                            // modes 3 and 7 paint neither.
                            PaintInk(current.Ink, page,
                                fills: current.Mode is 0 or 2 or 4 or 6,
                                strokes: current.Mode is 1 or 2 or 5 or 6,
                                text: true);
                            ShowGlyphs(current.Font, current.Mode, current.Fill, current.Stroke, current.Ink, page, depth);
                            break;
                    }

                    if (op.Length == 2)
                    {
                        if (op.SequenceEqual("rg"u8))
                        {
                            current.Fill = Set(DeviceColor.Rgb, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: false, 3, Numbers(operands));
                        }
                        else if (op.SequenceEqual("RG"u8))
                        {
                            current.Stroke = Set(DeviceColor.Rgb, page, resources);
                            current.Ink = current.Ink.WithDevice(stroke: true, 3, Numbers(operands));
                        }
                        else if (op.SequenceEqual("gs"u8))
                        {
                            // The operand names the ExtGState the following painting is drawn with.
                            if (operands.Count > 0 && operands[^1].Name is { } graphicsState)
                                current.Ink = current.Ink.With(
                                    ValidationRun.SafeResolve(Sub(resources, Cos.ExtGState)?[graphicsState]) as PdfDictionary);
                        }
                        else if (op.SequenceEqual("sc"u8) || op.SequenceEqual("SC"u8))
                        {
                            // sc sets the fill components, SC the stroke ones.
                            current.Ink = current.Ink.WithComponents(stroke: op[0] == (byte)'S', Numbers(operands));
                        }
                        else if (op.SequenceEqual("cs"u8) || op.SequenceEqual("CS"u8))
                        {
                            if (operands.Count > 0 && operands[^1].Name is { } space)
                            {
                                NoteColorName(space.ToString(), resources, page, depth);
                                var device = DeviceOf(space.ToString(), resources);
                                current.Ink = current.Ink.WithColor(stroke: op[0] == (byte)'C', InkColor.OfSpace(space.ToString(), resources));
                                // A lower-case c sets the fill side, upper-case C the stroke side;
                                // DeviceOf gives None for any space that is not a device one, so
                                // later painting notes nothing.
                                if (op[0] == (byte)'c') current.Fill = device; else current.Stroke = device;
                            }
                        }
                        else if (op.SequenceEqual("f*"u8))
                        {
                            Paint(current.Fill, page, resources);
                            PaintInk(current.Ink, page, fills: true, strokes: false, text: false);
                        }
                        else if (op.SequenceEqual("B*"u8) || op.SequenceEqual("b*"u8))
                        {
                            Paint(current.Fill, page, resources);
                            Paint(current.Stroke, page, resources);
                            PaintInk(current.Ink, page, fills: true, strokes: true, text: false);
                        }
                        else if (op.SequenceEqual("Tf"u8))
                        {
                            if (operands.Count >= 2 && operands[^2].Name is { } font)
                            {
                                var value = Sub(resources, PdfName.Font)?[font];
                                current.Font = ValidationRun.SafeResolve(value) as PdfDictionary;
                                if (current.Font != null)
                                    NoteFont(current.Font, Cos.IdOf(value), page, depth);
                            }
                        }
                        else if (op.SequenceEqual("Tr"u8))
                        {
                            // The mode is bounded to [0,7]; a non-numeric operand leaves it as it was.
                            if (operands.Count > 0 && operands[^1].Number is { } mode)
                                current.Mode = (int)Math.Clamp(mode, 0, 7);
                        }
                        else if (op.SequenceEqual("Tj"u8))
                        {
                            ShowText(current.Font, current.Mode, operands.Count > 0 ? operands[^1].Bytes : null);
                            PaintText(current.Mode, current.Fill, current.Stroke, page, resources);
                            PaintInk(current.Ink, page,
                                fills: current.Mode is 0 or 2 or 4 or 6,
                                strokes: current.Mode is 1 or 2 or 5 or 6,
                                text: true);
                            ShowGlyphs(current.Font, current.Mode, current.Fill, current.Stroke, current.Ink, page, depth);
                        }
                        else if (op.SequenceEqual("TJ"u8))
                        {
                            foreach (var shown in stringOperands)
                                ShowText(current.Font, current.Mode, shown);
                            // An empty TJ array still marks the font as shown.
                            if (stringOperands.Count == 0)
                                ShowText(current.Font, current.Mode, Array.Empty<byte>());
                            PaintText(current.Mode, current.Fill, current.Stroke, page, resources);
                            PaintInk(current.Ink, page,
                                fills: current.Mode is 0 or 2 or 4 or 6,
                                strokes: current.Mode is 1 or 2 or 5 or 6,
                                text: true);
                            ShowGlyphs(current.Font, current.Mode, current.Fill, current.Stroke, current.Ink, page, depth);
                        }
                        else if (op.SequenceEqual("Do"u8))
                        {
                            if (operands.Count > 0 && operands[^1].Name is { } drawn)
                            {
                                var value = Sub(resources, PdfName.XObject)?[drawn];
                                if (value != null)
                                {
                                    // The form is walked under the state at this Do, so the
                                    // colours it inherits are those of this use.
                                    NoteXObject(value, resources, page, depth, new GraphicsState(current.Font, current.Mode, current.Fill, current.Stroke, current.Ink));
                                    // An image mask paints its fill colour.
                                    if (ValidationRun.SafeResolve(value) is PdfStream image
                                        && image.Dictionary.Get(Cos.ImageMask) is PdfBoolean { Value: true })
                                    {
                                        Paint(current.Fill, page, resources);
                                        PaintInk(current.Ink, page, fills: true, strokes: false, text: false);
                                    }
                                }
                            }
                        }
                        else if (op.SequenceEqual("sh"u8))
                        {
                            if (operands.Count > 0 && operands[^1].Name is { } shadingName)
                            {
                                var value = Sub(resources, Cos.Shading)?[shadingName];
                                if (value != null)
                                    NoteShading(value, resources, page, depth);
                            }
                        }
                        else if (op.SequenceEqual("ri"u8))
                        {
                            // A name outside RelativeColorimetric, AbsoluteColorimetric, Perceptual, Saturation is not a defined intent.
                            if (operands.Count > 0 && operands[^1].Name is { } intent && !RenderingIntentNames.Contains(intent.ToString()))
                            {
                                _facts.RenderingIntents.Add((page, intent.ToString()));
                                Record(new PageFact(FactKind.RenderingIntent, Text: intent.ToString()));
                            }
                        }
                        else if (op.SequenceEqual("BI"u8) && ReadInlineImage(ref lexer, resources, page, depth))
                        {
                            // An inline image mask paints its fill colour.
                            Paint(current.Fill, page, resources);
                            PaintInk(current.Ink, page, fills: true, strokes: false, text: false);
                        }
                    }

                    if (op.Length == 3 && (op.SequenceEqual("scn"u8) || op.SequenceEqual("SCN"u8)))
                        // A pattern name as the last operand is not a number: only the numbers before it are components.
                        current.Ink = current.Ink.WithComponents(stroke: op[0] == (byte)'S', Numbers(operands));

                    // Cleared after every operator, so operands never carry over to the next one.
                    operands.Clear();
                    inline.Reset();
                    continue;
            }
        }
    }

    /// <summary>Scans the glyph procedures of the font a text operator shows with, under the graphics state the text runs in.</summary>
    private void ShowGlyphs(PdfDictionary? font, int mode, DeviceColor fill, DeviceColor stroke, InkState ink, int page, int depth)
    {
        if (font == null)
            return;

        var state = new GraphicsState(font, mode, fill, stroke, ink);
        // Recorded with no id and no resources; ScanGlyphs uses the font's own Resources.
        RecordCall(FactKind.Glyphs, font, null, null, depth, state);
        ScanGlyphs(font, page, depth, state);
    }

    /// <summary>Records a Lang value of marked content that is not a valid language tag, keeping a bounded number of them.</summary>
    private void NoteLanguage(string language, int page)
    {
        var languages = _facts.InvalidLanguages;
        // At most 64 distinct invalid values; ContainsKey first spares validating a value already
        // kept.
        if (languages.Count < 64 && !languages.ContainsKey(language) && !PdfARules.IsLanguageTag(language))
            languages.Add(language, page);
    }

    /// <summary>Records a content-stream operator the specification does not define.</summary>
    private void NoteUndefinedOperator(int page, string op)
    {
        _facts.UndefinedOperators.Add((page, op));
        Record(new PageFact(FactKind.UndefinedOperator, Text: op));
    }

    /// <summary>Records a finding about an inline image.</summary>
    private void NoteInlineImage(int page, string problem)
    {
        _facts.InlineImages.Add((page, problem));
        Record(new PageFact(FactKind.InlineImage, Text: problem));
    }

    private void PushMark((bool ActualText, bool Alt, int Mcid) mark)
    {
        // Marks are pushed and popped only here, so the two counters always equal the number of
        // open marks with ActualText and with Alt.
        _marks.Add(mark);
        if (mark.ActualText)
            _actualTextMarks++;
        if (mark.Alt)
            _altMarks++;
    }

    private void PopMark()
    {
        var mark = _marks[^1];
        if (mark.ActualText)
            _actualTextMarks--;
        if (mark.Alt)
            _altMarks--;
        _marks.RemoveAt(_marks.Count - 1);
    }

    /// <summary>Binds marked-content properties to BDC: ActualText replaces the content it covers, Alt describes it. The dictionary is either inline or a named properties resource.</summary>
    private static (bool ActualText, bool Alt, int Mcid) MarkProperties(List<Operand> operands, InlineProperties inline, PdfDictionary? resources)
    {
        // An inline dictionary takes precedence over a name operand.
        if (inline.Complete)
            return (inline.ActualText, inline.Alt, inline.Mcid);

        if (operands.Count > 0
            && operands[^1].Name is { } properties
            && ValidationRun.SafeResolve(Sub(resources, Cos.Properties)?[properties]) is PdfDictionary dictionary)
        {
            // A negative MCID becomes -1, meaning none; one past int.MaxValue is clamped to it.
            int mcid = dictionary.Get(Cos.MCID) is PdfInteger id ? (int)Math.Clamp(id.Value, -1, int.MaxValue) : -1;
            return (dictionary.ContainsKey(Cos.ActualText), dictionary.ContainsKey(Cos.Alt), mcid);
        }

        return (false, false, -1);
    }

    private DeviceColor Set(DeviceColor color, int page, PdfDictionary? resources)
    {
        Paint(color, page, resources);
        return color;
    }

    private void Paint(DeviceColor color, int page, PdfDictionary? resources)
    {
        switch (color)
        {
            case DeviceColor.Gray: NoteDevice(color, page, resources, "DefaultGray"); break;
            case DeviceColor.Rgb: NoteDevice(color, page, resources, "DefaultRGB"); break;
            case DeviceColor.Cmyk: NoteDevice(color, page, resources, "DefaultCMYK"); break;
        }
    }

    /// <summary>Applies an operator's fills and strokes to the ink state for the overprint facts.</summary>
    private void PaintInk(InkState ink, int page, bool fills, bool strokes, bool text)
    {
        bool whiteFill = fills && ink.FillVanishes, whiteStroke = strokes && ink.StrokeVanishes;
        if (whiteFill || whiteStroke)
        {
            // Text takes precedence over fill, and a white fill and stroke together are reported
            // once, as a fill.
            var paint = text ? OverprintPaint.WhiteText : whiteFill ? OverprintPaint.WhiteFill : OverprintPaint.WhiteStroke;
            _facts.WhiteOverprint.Add((page, paint));
            Record(new PageFact(FactKind.WhiteOverprint, Value: (int)paint));
        }

        if ((fills && ink.FillModeOne) || (strokes && ink.StrokeModeOne))
        {
            // Overprint mode one with a CMYK colour.
            _facts.CmykOverprintModeOne.Add(page);
            Record(new PageFact(FactKind.CmykOverprintModeOne));
        }
    }

    /// <summary>The numeric operands immediately preceding an operator, in order.</summary>
    private static double[] Numbers(List<Operand> operands)
    {
        int count = 0;
        // Counts only the numbers at the very end: "1 0 0 rg" gives [1, 0, 0], while a name,
        // string, array or keyword value in last place gives an empty array.
        while (count < operands.Count && operands[^(1 + count)].Number is not null)
            count++;

        var values = new double[count];
        for (int k = 0; k < count; k++)
            values[k] = operands[^(count - k)].Number!.Value;
        return values;
    }

    /// <summary>Fills paint under the current mode, strokes stroke under it, mode 3 paints neither.</summary>
    private void PaintText(int mode, DeviceColor fill, DeviceColor stroke, int page, PdfDictionary? resources)
    {
        if (mode is 0 or 2 or 4 or 6) Paint(fill, page, resources);
        if (mode is 1 or 2 or 5 or 6) Paint(stroke, page, resources);
    }

    /// <summary>Remembers what a font shows: that it is shown and visible, its codes, and private-use codes not covered by ActualText.</summary>
    private void ShowText(PdfDictionary? font, int mode, byte[]? shown)
    {
        if (font == null || shown == null || !_facts.Fonts.TryGetValue(font, out var use))
            return;

        use.Shown = true;
        if (mode != 3)
            use.Visible = true;

        if (shown.Length == 0)
            return;

        var decoder = Decoder(font);
        // The MCID open at the showing, taken once for the whole string.
        int under = InnermostMcid(0);
        for (int index = 0; index < shown.Length;)
        {
            int code = decoder.ReadCode(shown, index, out int width);
            // A code's text is looked up only the first time the font shows it; PrivateUseCodes
            // answers every later occurrence.
            if (use.Codes.Add(code) && PdfARules.IsPrivateUse(decoder.GetText(code)))
                use.PrivateUseCodes.Add(code);

            if (use.PrivateUseCodes.Contains(code))
            {
                // Each occurrence is offered to the recording; equal facts are kept once by
                // Record.
                if (_recording is { Abandoned: false } recording)
                {
                    var (actual, alt, mcid) = InnerMarks(recording);
                    Record(new PageFact(FactKind.PrivateUseCode, code, use, null, null, null, default, actual, alt, mcid));
                }

                // Recorded only when no open marked content replaces the text.
                if (_actualTextMarks == 0 && use.CodesWithoutActualText.Count < MaxCodesWithoutActualText)
                    use.CodesWithoutActualText.Add((code, _page, under, _altMarks > 0));
            }

            // A width of 0 would never advance, so at least one byte is consumed.
            index += Math.Max(1, width);
        }
    }

    /// <summary>The decoder built from a font's encoding and /ToUnicode, cached per font.</summary>
    private PdfFontDecoder Decoder(PdfDictionary font)
    {
        if (!_decoders.TryGetValue(font, out var decoder))
        {
            decoder = PdfFontDecoder.Load(font);
            _decoders[font] = decoder;
        }

        return decoder;
    }

    /// <summary>Reads an inline image after BI, checks its filters, Interpolate and colour space, and skips to after its EI. Returns true when the image is a mask, which paints with the fill colour; false also when the stream ends before ID.</summary>
    private bool ReadInlineImage(ref PdfLexer lexer, PdfDictionary? resources, int page, int depth)
    {
        string? key = null;
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var filters = new List<string>();
        var colorSpaces = new List<string>();
        while (true)
        {
            var kind = lexer.Next();
            // The lexer is left at the end of input, so the content scan ends there.
            if (kind == PdfTokenKind.EndOfInput)
                return false;

            if (kind == PdfTokenKind.Keyword && lexer.TokenBytes.SequenceEqual("ID"u8))
                break;

            object? value = kind switch
            {
                PdfTokenKind.Name => lexer.NameValue.ToString(),
                PdfTokenKind.Keyword => Encoding.Latin1.GetString(lexer.TokenBytes),
                PdfTokenKind.Integer => lexer.IntegerValue,
                PdfTokenKind.Real => lexer.RealValue,
                _ => null
            };

            if (kind == PdfTokenKind.ArrayStart)
            {
                // A colour space array or a filter array: its names are what the key promises.
                while (kind != PdfTokenKind.EndOfInput && kind != PdfTokenKind.ArrayEnd)
                {
                    if (kind == PdfTokenKind.Name && key is "F" or "Filter")
                        filters.Add(lexer.NameValue.ToString());
                    else if (kind == PdfTokenKind.Name && key is "CS" or "ColorSpace")
                        colorSpaces.Add(lexer.NameValue.ToString());

                    kind = lexer.Next();
                }

                // An array value is kept as "[]" so keys and values stay paired; its names were
                // already gathered by key.
                value = "[]";
            }

            // Keys and values alternate; only a name or keyword can become a key.
            if (key == null)
                key = value as string;
            else
            {
                values[key] = value;
                if (key is "F" or "Filter" && value is string filter and not "[]")
                    filters.Add(filter);

                key = null;
            }
        }

        foreach (var filter in filters)
        {
            // Full and abbreviated filter names are both accepted; a name in neither list is
            // reported as unknown.
            if (filter is "LZW" or "LZWDecode" or "Crypt")
                NoteInlineImage(page, $"uses the {filter} filter");
            else if (filter is not ("AHx" or "A85" or "CCF" or "DCT"
                     or "ASCIIHexDecode" or "CCITTFaxDecode" or "ASCII85Decode"
                     or "Fl" or "RL" or "FlateDecode" or "RunLengthDecode" or "DCTDecode"))
                NoteInlineImage(page, $"uses the unknown filter {filter}");
        }

        // Boolean values arrive as keyword text, so "true" is compared as a string.
        if (((values.GetValueOrDefault("I") ?? values.GetValueOrDefault("Interpolate")) as string) == "true")
            NoteInlineImage(page, "sets Interpolate to true");

        // An image mask has no colour space, so CS is not read for it.
        bool imageMask = ((values.GetValueOrDefault("IM") ?? values.GetValueOrDefault("ImageMask")) as string) == "true";
        if (!imageMask
            && ((values.GetValueOrDefault("CS") ?? values.GetValueOrDefault("ColorSpace")) as string) is { } colorSpace)
        {
            if (colorSpace != "[]")
                NoteColorName(colorSpace, resources, page, depth);
            else if (colorSpaces.Count > 1 && colorSpaces[0] is "I" or "Indexed")
                NoteColorName(colorSpaces[1], resources, page, depth);
            else if (colorSpaces.Count == 1)
                NoteColorName(colorSpaces[0], resources, page, depth);
        }

        // The data starts after the single whitespace following ID and ends at an EI preceded by whitespace.
        var content = lexer.Data;
        // lexer.Position is just past ID, and the one whitespace byte after it is skipped; Min
        // keeps start within the data when ID ends it.
        int start = Math.Min(content.Length, lexer.Position + 1);
        // EI counts only with whitespace before it and whitespace, a delimiter or the end of data
        // after it, and never at the first data byte.
        for (int end = start; end + 1 < content.Length; end++)
            if (content[end] == (byte)'E'
                && content[end + 1] == (byte)'I'
                && end > start
                && PdfLexer.IsWhitespace(content[end - 1])
                && (end + 2 >= content.Length
                    || PdfLexer.IsWhitespace(content[end + 2])
                    || PdfLexer.IsDelimiter(content[end + 2])))
            {
                lexer.Position = end + 2;
                return imageMask;
            }

        // With no EI the rest of the stream is taken as image data, and the next token is the end
        // of input.
        lexer.Position = content.Length;
        return imageMask;
    }

    /// <summary>The keys of one inline BDC properties dictionary being read.</summary>
    private sealed class InlineProperties
    {
        /// <summary>
        /// A value that is an array or dictionary ends through ValueEnded when it closes.
        /// </summary>
        private bool _expectKey = true;
        private string? _key;

        public bool ActualText { get; private set; }
        public bool Alt { get; private set; }
        public int Mcid { get; private set; } = -1;
        public string? Language { get; private set; }

        /// <summary>The dictionary operand has been closed, so its keyword is the marked content's.</summary>
        public bool Complete { get; set; }

        public void Reset()
        {
            _key = null;
            _expectKey = true;
            ActualText = false;
            Alt = false;
            Mcid = -1;
            Language = null;
            Complete = false;
        }

        /// <param name="kind">A token at the top level of the dictionary; names, reals and keywords read as values only end the value.</param>
        public void Read(PdfTokenKind kind, ref PdfLexer lexer)
        {
            switch (kind)
            {
                case PdfTokenKind.Name when _expectKey:
                    _key = lexer.NameValue.ToString();
                    _expectKey = false;
                    break;

                case PdfTokenKind.Integer when !_expectKey:
                    // Only an integer MCID is read.
                    if (_key == "MCID")
                        Mcid = (int)Math.Clamp(lexer.IntegerValue, -1, int.MaxValue);
                    _expectKey = true;
                    break;

                case PdfTokenKind.LiteralString or PdfTokenKind.HexString when !_expectKey:
                    if (_key == "Lang")
                        Language = new PdfString(lexer.DecodeString()).ToText();
                    // Only a string value counts for ActualText or Alt.
                    ActualText |= _key == "ActualText";
                    Alt |= _key == "Alt";
                    _expectKey = true;
                    break;

                case PdfTokenKind.Name or PdfTokenKind.Real or PdfTokenKind.Keyword when !_expectKey:
                    _expectKey = true;
                    break;
            }
        }

        /// <summary>A value was read, so the next Name is a key.</summary>
        public void ValueEnded() => _expectKey = true;
    }
}

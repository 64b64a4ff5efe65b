using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>Visited states for structured-form recursion. One set may be shared across pages, so a form
/// drawn again keeps the walks already taken through it.</summary>
internal sealed class StructuredFormVisits
{
    /// <summary>Each form with the walks already taken through it: neither artifact nor tagged,
    /// artifact alone, tagged alone, or both.</summary>
    public Dictionary<PdfStream, int> States { get; } = new(ReferenceEqualityComparer.Instance);
    /// <summary>Structured forms already offered to the document-wide list, so a form reached in more than
    /// one walk is registered once.</summary>
    public HashSet<PdfStream> Listed { get; } = new(ReferenceEqualityComparer.Instance);
}

/// <summary>One structured form in the order the marked-content scan met it: its content stream
/// and the structure parent tree entry its <c>/StructParents</c> names.</summary>
internal sealed record StructuredFormFacts(PdfStream Form, int StructParents)
{
    /// <summary>Marked-content identifiers its own marked-content commands use.</summary>
    public HashSet<int> Mcids { get; } = new();
}

/// <summary>Scans a page's content stream, and the structured forms it draws, for marked-content facts:
/// the identifiers in <c>/MCID</c> entries, the first content painted outside any marked-content
/// sequence, artifacts and tagged sequences nested in one another, text shown without a declared
/// language, and forms drawn within tagged content.</summary>
internal static class MarkedContentScanner
{
    /// <summary>The run, the facts being gathered and the form visits shared by one page scan.</summary>
    private sealed record Context(ValidationRun Run, MarkedContentFacts Facts, StructuredFormVisits Visits)
    {
        /// <summary>State shared by the parts of a content array scanned one after another.</summary>
        public PartState? Parts { get; set; }
    }

    /// <summary>Marked-content state carried from one part of a page's content array to the next.</summary>
    private sealed class PartState
    {
        public List<Frame> Stack { get; } = new();
        public List<int> Tags { get; } = new();
        public List<bool> Texted { get; } = new();
        public int OrphanEnds, Artifacts, Tagged, TextedSequences;
    }
    private static readonly PdfName StructParents = PdfName.Of("StructParents");
    private static readonly PdfName FormSubtype = PdfName.Of("Form");
    private static readonly PdfName ExpansionKey = PdfName.Of("E");
    /// <summary>Deepest marked-content nesting tracked within one stream.</summary>
    private const int MaxFrames = 65536;
    /// <summary>Deepest form nesting followed.</summary>
    internal const int MaxFormDepth = 32;
    /// <summary>Most drawn forms recorded per page.</summary>
    private const int MaxDrawnForms = 65536;

    private enum Frame { Other, Artifact, Tagged }

    public static MarkedContentFacts Scan(ValidationRun run, PageEntry page)
        => Scan(run, page, Array.MaxLength);

    public static MarkedContentFacts Scan(ValidationRun run, PageEntry page, long maxJoinedLength)
        => Scan(run, page, maxJoinedLength, null);

    /// <summary>Scans a page's content. A <c>/Contents</c> array is joined into one copy, unless the
    /// joined length would exceed <paramref name="maxJoinedLength"/>, in which case its parts are scanned
    /// one after another.</summary>
    public static MarkedContentFacts Scan(ValidationRun run, PageEntry page, long maxJoinedLength,
        StructuredFormVisits? visits)
    {
        var facts = new MarkedContentFacts();
        var context = new Context(run, facts, visits ?? new StructuredFormVisits());
        var resources = PageResources(page.Dictionary);
        // A page whose /Contents is itself a stream object is scanned on its own bytes.
        switch (ValidationRun.SafeResolve(page.Dictionary[PdfName.Contents]))
        {
            case PdfStream single:
                Scan(context,
                    run.Decode(single), resources, facts.Mcids, default, 0, null);
                break;
            case PdfArray parts: ScanParts(context, parts, resources, maxJoinedLength); break;
        }
        return facts;
    }

    private static void ScanParts(Context context, PdfArray parts, PdfDictionary? resources,
        long maxJoinedLength)
    {
        var run = context.Run;
        var facts = context.Facts;
        var decoded = new List<byte[]>(parts.Count);
        long total = 0;
        foreach (var entry in parts)
            if (ValidationRun.SafeResolve(entry) is PdfStream part)
            {
                var bytes = run.Decode(part);
                decoded.Add(bytes);
                // Each part counts one byte more for the newline that follows it in the joined
                // copy. Parts of 10 and 20 bytes give a total of 32.
                total += bytes.Length + 1;
            }
        if (total > maxJoinedLength)
        {
            // The parts, in their own order, which is the order the bytes would have occupied within
            // the joined copy: the markers each part opens and closes carry over to the next part.
            context.Parts = new PartState();
            foreach (var part in decoded) Scan(context, part, resources, facts.Mcids, default, 0, null);
        }
        else
        {
            // The copy is rented from the shared pool and returned as soon as the scan is done.
            var joined = ArrayPool<byte>.Shared.Rent((int)total);
            try
            {
                int cut = 0;
                foreach (var bytes in decoded)
                {
                    bytes.CopyTo(joined, cut);
                    cut += bytes.Length;
                    joined[cut++] = (byte)'\n';   // tokens do not continue across parts
                }
                Scan(context, joined.AsSpan(0, cut), resources, facts.Mcids, default, 0, null);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(joined);
            }
        }
    }

    private static PdfDictionary? PageResources(PdfDictionary page)
    {
        var node = page;
        // Resources are inherited through /Parent. The depth cap stops a cyclic parent chain from
        // looping.
        for (int depth = 0; node is not null && depth < 64; depth++)
        {
            if (node.GetDictionary(PdfName.Resources) is { } direct)
                return direct;
            node = node.GetDictionary(Cos.Parent);
        }
        return null;
    }

    /// <summary>Outer artifact and tagged context of a form's walk: either, both or neither.</summary>
    private readonly record struct Outer(bool Artifact, bool Tagged)
    {
        /// <summary>Index of this state among a form's possible walks.</summary>
        public int Bit => 1 << ((Artifact ? 1 : 0) | (Tagged ? 2 : 0));
    }

    private static void Scan(Context context, System.ReadOnlySpan<byte> data, PdfDictionary? resources,
        HashSet<int> mcids, Outer outer, int formDepth, PdfStream? form)
    {
        var facts = context.Facts;
        // Parts of one page's content array share one state, so markers carry over between them.
        var carry = form is null ? context.Parts : null;
        var stack = carry?.Stack ?? new List<Frame>();
        // The counters start at 1 when the form is drawn inside an outer artifact or tag. Its
        // paint is then covered, and its nested sequences are judged against that context.
        int orphanEnds = carry?.OrphanEnds ?? 0, artifacts = carry?.Artifacts ?? (outer.Artifact ? 1 : 0),
            tagged = carry?.Tagged ?? (outer.Tagged ? 1 : 0);

        // An operator which paints ink while nothing is marked as artifact or tagged leaves content
        // outside any marked-content sequence; the first such operator is recorded with its stream.
        void Paint(string op)
        {
            if (artifacts == 0 && tagged == 0 && facts.Untagged is null)
            {
                facts.Untagged = op;
                facts.UntaggedForm = form;
            }
        }
        var tags = carry?.Tags ?? new List<int>();
        var texted = carry?.Texted ?? new List<bool>();
        int textedSequences = carry?.TextedSequences ?? 0;
        bool expectMcid = false, lang = false, text = false;
        PdfName? name = null, before = null;      // the last two names seen, in argument order
        int? value = null;
        int dictionaryDepth = 0, arrayDepth = 0;
        bool dictionaryEnded = false;
        var lexer = new PdfLexer(data);
        while (true)
        {
            switch (lexer.Next())
            {
                case PdfTokenKind.EndOfInput:
                    if (carry is not null)
                        (carry.OrphanEnds, carry.Artifacts, carry.Tagged, carry.TextedSequences)
                            = (orphanEnds, artifacts, tagged, textedSequences);
                    return;
                case PdfTokenKind.DictionaryStart:
                    dictionaryDepth++;
                    break;
                case PdfTokenKind.DictionaryEnd:
                    dictionaryDepth = Math.Max(0, dictionaryDepth - 1);
                    dictionaryEnded |= dictionaryDepth == 0;
                    break;
                case PdfTokenKind.ArrayStart:
                    arrayDepth++;
                    break;
                case PdfTokenKind.ArrayEnd:
                    arrayDepth = Math.Max(0, arrayDepth - 1);
                    break;
                case PdfTokenKind.Name:
                    if (dictionaryDepth == 1 && arrayDepth == 0)
                    {
                        // Inside the properties dictionary: the identifier its structure element claims.
                        var bytes = lexer.TokenBytes;
                        expectMcid = bytes.SequenceEqual("/MCID"u8);
                        lang |= bytes.SequenceEqual("/Lang"u8);
                        text |= bytes.SequenceEqual("/ActualText"u8) || bytes.SequenceEqual("/Alt"u8) || bytes.SequenceEqual("/E"u8);
                    }
                    else if (dictionaryDepth == 0 && arrayDepth == 0)
                    {
                        // The tag itself (a name directly inside an array is an operand of an
                        // operator such as SCN, not the tag of the command that follows it).
                        before = name; name = lexer.NameValue;
                    }
                    break;
                case PdfTokenKind.Integer:
                    if (expectMcid && dictionaryDepth == 1)
                        value = (int)Math.Clamp(lexer.IntegerValue, int.MinValue, int.MaxValue);
                    expectMcid = false;
                    break;
                // Any token other than an integer cancels a pending /MCID, so a non-integer value
                // leaves value null.
                default:
                    expectMcid = false;
                    break;
                case PdfTokenKind.Keyword:
                    // Keywords inside a dictionary or array are operand values, not operators.
                    if (dictionaryDepth > 0 || arrayDepth > 0) break;
                    var op = lexer.TokenBytes;
                    if (op.SequenceEqual("BMC"u8) || op.SequenceEqual("BDC"u8))
                    {
                        // BDC and BMC differ only in their second byte.
                        bool dictionary = op[1] == 'D';
                        // For BDC with a named property list, the operands are the tag and then
                        // the resource name, so the tag is the earlier name. With an inline
                        // dictionary, the tag is the last name at depth 0.
                        var tag = dictionary && !dictionaryEnded ? before : name;
                        var mcid = value;
                        bool propertyLang = dictionary && dictionaryEnded && lang;
                        bool propertyText = dictionary && dictionaryEnded && text;
                        // A BDC whose operand is a name rather than an inline dictionary takes its
                        // MCID, language and text keys from the resource /Properties entry of that
                        // name.
                        if (dictionary && !dictionaryEnded && name is not null &&
                            resources?.GetDictionary(Cos.Properties)?.GetDictionary(name) is { } props)
                        {
                            if (props.Get(Cos.MCID) is PdfInteger declared)
                                mcid = (int)Math.Clamp(declared.Value, int.MinValue, int.MaxValue);
                            propertyLang = props.ContainsKey(Cos.Lang);
                            propertyText = props.ContainsKey(Cos.ActualText) || props.ContainsKey(Cos.Alt)
                                || props.ContainsKey(ExpansionKey);
                        }
                        // Recorded when the sequence carries text but no language, no enclosing sequence
                        // declares one, and no artifact is open.
                        if (propertyText && !propertyLang && textedSequences == 0 && artifacts == 0
                            && tag?.ToString() != "Artifact")
                            facts.TextsWithoutLanguage.Add((form, mcid ?? (tags.Count > 0 ? tags[tags.Count - 1] : -1)));
                        Frame frame;
                        if (tag?.ToString() == "Artifact") { frame = Frame.Artifact; artifacts++;
                            // Only the first artifact opened inside a tag is recorded, with the
                            // innermost enclosing identifier.
                            if (tags.Count > 0 && facts.ArtifactInTagged is null) facts.ArtifactInTagged = tags[^1]; }
                        else if (mcid is { } id)
                        {
                            frame = Frame.Tagged;
                            // A tag inside an artifact is recorded once, and its identifier is not
                            // collected.
                            if (artifacts > 0) { if (facts.TaggedInArtifact is null) facts.TaggedInArtifact = id; }
                            // Identifiers opened inside an artifact are not collected.
                            else mcids.Add(id);
                            tagged++;
                            tags.Add(id);
                        }
                        else frame = Frame.Other;
                        if (stack.Count < MaxFrames)
                        {
                            stack.Add(frame);
                            texted.Add(propertyLang);
                            textedSequences += propertyLang ? 1 : 0;
                        }
                        else
                        {
                            // Dropping the oldest frames to keep the newest would unwind open sequences
                            // in nesting order: a properly nested document would then answer with a
                            // cascade of phantom reports past the ceiling, where any one sequence
                            // enclosing the cut already decides its diagnosis. Only the excess nesting
                            // is dropped, its close deciding nothing on its own.
                            orphanEnds++;
                            artifacts -= frame == Frame.Artifact ? 1 : 0;
                            if (frame == Frame.Tagged) { tagged--; tags.RemoveAt(tags.Count - 1); }
                        }
                    }
                    else if (op.SequenceEqual("EMC"u8))
                    {
                        // EMCs for dropped frames are used up first, because they close the
                        // innermost sequences.
                        if (orphanEnds > 0) orphanEnds--;
                        else if (stack.Count > 0)
                        {
                            // texted runs parallel to stack, so textedSequences counts the open
                            // frames that declare a language.
                            textedSequences -= texted[texted.Count - 1] ? 1 : 0;
                            texted.RemoveAt(texted.Count - 1);
                            switch (stack[^1])
                            {
                                case Frame.Artifact: artifacts--; break;
                                case Frame.Tagged: tagged--; tags.RemoveAt(tags.Count - 1); break;
                            }
                            stack.RemoveAt(stack.Count - 1);
                        }
                    }
                    else if (op.SequenceEqual("BI"u8)) { SkipInlineImage(ref lexer); Paint("BI"); }
                    else if (op.SequenceEqual("Do"u8) && name is not null
                        && StructuredForm(resources, name) is { } drawn)
                        ScanForm(context, drawn, resources, new(artifacts > 0, tagged > 0), formDepth + 1);
                    else if (IsPainting(op))
                    {
                        // Only forms without /StructParents reach this branch. Structured ones
                        // were handled above.
                        if (op.SequenceEqual("Do"u8) && name is not null
                            && facts.DrawnForms.Count < MaxDrawnForms)
                        {
                            // A form drawn by Do is recorded with the innermost enclosing marked-content
                            // identifier and the form that draws it.
                            var target = ValidationRun.SafeResolve(resources?.GetDictionary(PdfName.XObject)?.Get(name));
                            if (target is PdfStream drawnStream && FormSubtype.Equals(drawnStream.Dictionary.GetName(PdfName.Subtype)))
                                facts.DrawnForms.Add((drawnStream, tags.Count > 0 ? tags[tags.Count - 1] : -1, form));
                        }
                        // Text shown outside any language-declaring sequence and outside artifacts
                        // is reported once per showing operator.
                        if (textedSequences == 0 && artifacts == 0 && IsTextShowing(op))
                            facts.TextsWithoutLanguage.Add((form, tags.Count > 0 ? tags[tags.Count - 1] : -1));
                        Paint(Encoding.ASCII.GetString(op));
                    }
                    // Every operator consumes its operands, so the tracked names, value and flags
                    // start fresh for the next command.
                    name = null;
                    before = null;
                    value = null;
                    expectMcid = false;
                    lang = false;
                    text = false;
                    dictionaryEnded = false;
                    break;
            }
        }
    }


    private static PdfStream? StructuredForm(PdfDictionary? resources, PdfName name)
        => ValidationRun.SafeResolve(resources?.GetDictionary(PdfName.XObject)?.Get(name)) is PdfStream form
            && form.Dictionary.Get(StructParents) is PdfInteger
                ? form : null;

    /// <summary>Scans a structured form drawn from this region: under the artifact and tagged context the
    /// drawing command is at, with identifiers kept apart from the page stream's, each form once per
    /// context it is used in.</summary>
    private static void ScanForm(Context context, PdfStream form, PdfDictionary? outerResources,
        Outer outer, int formDepth)
    {
        // Past the form depth limit, the run is told and the form is not walked, which also ends
        // cycles of forms drawing each other.
        if (formDepth > MaxFormDepth) { context.Run.NoteTooDeep(context.Run.IdOf(form)); return; }
        var states = context.Visits.States;
        int state = states.GetValueOrDefault(form);
        // Bit is 1 for neither, 2 for artifact alone, 4 for tagged alone and 8 for both. A form
        // drawn once outside any tag and once inside one is therefore scanned twice, and never
        // more than once per context.
        if ((state & outer.Bit) != 0) return;
        states[form] = state | outer.Bit;
        var declared = (PdfInteger)form.Dictionary.Get(StructParents)!;
        var facts = new StructuredFormFacts(form, (int)Math.Clamp(declared.Value, int.MinValue, int.MaxValue));
        // A form without its own /Resources uses those of the stream that draws it.
        var resources = form.Dictionary.GetDictionary(PdfName.Resources) ?? outerResources;
        Scan(context, context.Run.Decode(form), resources, facts.Mcids, outer, formDepth, form);
        // Only forms that use identifiers are listed, and Listed keeps a form reached in several
        // contexts to a single entry.
        if (facts.Mcids.Count > 0 && context.Visits.Listed.Add(form)) context.Facts.Forms.Add(facts);
    }

    private static bool IsTextShowing(System.ReadOnlySpan<byte> op)
        => op.SequenceEqual("Tj"u8) || op.SequenceEqual("TJ"u8) || op.SequenceEqual("'"u8) || op.SequenceEqual("\""u8);

    /// <summary>Operators which paint ink: fills, strokes, the shading operator, shows and XObjects.</summary>
    private static bool IsPainting(System.ReadOnlySpan<byte> op) => op.Length switch
    {
        1 => op[0] is (byte)'"' or (byte)'\'' or (byte)'B' or (byte)'F' or (byte)'S'
            or (byte)'b' or (byte)'f' or (byte)'s',
        2 => op.SequenceEqual("Tj"u8) || op.SequenceEqual("TJ"u8) || op.SequenceEqual("f*"u8)
            || op.SequenceEqual("B*"u8) || op.SequenceEqual("b*"u8) || op.SequenceEqual("sh"u8)
            || op.SequenceEqual("Do"u8),
        _ => false,
    };

    /// <summary>Skips to <c>EI</c>: dictionary entries and inline data may themselves read as keywords,
    /// and inline data is arbitrary binary.</summary>
    private static void SkipInlineImage(ref PdfLexer lexer)
    {
        while (true)
        {
            var kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput) return;
            if (kind == PdfTokenKind.Keyword && lexer.TokenBytes.SequenceEqual("ID"u8)) break;
        }
        var data = lexer.Data;
        // One whitespace byte after ID is the separator and is not part of the data.
        int start = Math.Min(data.Length, lexer.Position + 1);
        // Inline data is arbitrary binary, and compressed data commonly contains a case-sensitive
        // `EI` that no whitespace precedes; ending there mistokenizes every later operator.
        for (int i = start; i + 1 < data.Length; i++)
            if (data[i] == (byte)'E' && data[i + 1] == (byte)'I' && i > start && PdfLexer.IsWhitespace(data[i - 1])
                && (i + 2 >= data.Length || PdfLexer.IsWhitespace(data[i + 2]) || PdfLexer.IsDelimiter(data[i + 2])))
            { lexer.Position = i + 2; return; }
        // Without a closing EI, the rest of the stream is taken as image data and the scan ends.
        lexer.Position = data.Length;
    }
}

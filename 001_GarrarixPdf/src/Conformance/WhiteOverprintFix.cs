using System.Buffers;
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Turns overprint off where white is painted with it on: in page content, in form XObjects
/// and in Type 3 glyphs. What is shared and drawn under other states is copied rather than
/// changed in place.
/// </summary>
static partial class WhiteOverprintFix
{
    /// <summary>
    /// OP is the stroking overprint key and op the non-stroking one, so StateFor writes stroke into
    /// OP and fill into op.
    /// </summary>
    static readonly PdfName OP = PdfName.Of("OP");
    static readonly PdfName Op = PdfName.Of("op");
    static readonly PdfName FormSubtype = PdfName.Of("Form");

    /// <summary>
    /// The font a Tf selected: the name it is declared under, its size, and the name it is
    /// drawn under once a copy has been put in its place.
    /// </summary>
    readonly record struct TextFont(PdfName Declared, double Size, PdfName Actual);

    public static IEnumerable<string> Apply(ValidationRun run)
    {
        ContentFacts all = run.Content;
        // Nothing was found, so the file is left alone and no changes are listed.
        if (all.WhiteOverprint.Count == 0)
        {
            return [];
        }

        List<string> changes = [];

        // Forms with resources of their own are rewritten in place further down; a copy of one
        // of them that would come out the same is not made.
        HashSet<PdfStream> inPlace = new(ReferenceEqualityComparer.Instance);
        foreach (Found value in all.Forms)
        {
            if (value.Stream is { } stream && value.Id is not null && stream.Dictionary.GetDictionary(PdfName.Resources) is not null)
            {
                inPlace.Add(stream);
            }
        }
        Copies copies = new(run.File, changes, inPlace);
        HashSet<int> touched = all.WhiteOverprint.Select(w => w.Page).ToHashSet();

        foreach (PageEntry page in run.Pages)
        {
            if (!touched.Contains(page.Number))
            {
                continue;
            }
            if (PdfLayerRemoval.Join(page.Dictionary) is not { } content)
            {
                continue;
            }

            // Resources may be inherited from the page tree. New states are then added to the
            // inherited dictionary, which other pages may share.
            PdfDictionary? resources = ValidationRun.SafeResolve(PdfXRules.Inherited(page.Dictionary, PdfName.Resources)) as PdfDictionary;
            if (resources is null)
            {
                // The states added by the rewrite need a resources dictionary on the page.
                resources = new PdfDictionary();
                page.Dictionary[PdfName.Resources] = resources;
            }
            // Page content starts from the default graphics state, so its starting overprint and
            // colours are known.
            if (Rewrite(content, resources, InkState.Initial, copies) is not { } rewritten)
            {
                continue;
            }

            // The rewritten content replaces the page's contents with a single new stream.
            page.Dictionary[PdfName.Contents] = run.File.Objects.Add(Compressed(rewritten));
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"turned off overprint for white paint on page {page.Number}"));
        }

        // Each form is rewritten once, however many pages draw it.
        HashSet<PdfStream> done = new(ReferenceEqualityComparer.Instance);
        foreach (Found found in all.Forms)
        {
            if (found.Stream is not { } stream || found.Id is not { } id || !done.Add(stream))
            {
                continue;
            }
            if (stream.Dictionary.GetDictionary(PdfName.Resources) is not { } resources)
            {
                continue;
            }

            // A form that cannot be decoded is left as it is.
            byte[] content; try { content = stream.ReadDecoded(); }
            catch (Exception e) when (e is PdfParseException or InvalidDataException or NotSupportedException) { continue; }
            // A form rewritten in place may be drawn under any state, so it starts from Unknown.
            // Known states are handled by the copies made at each Do.
            if (Rewrite(content, resources, InkState.Unknown, copies) is not { } rewritten)
            {
                continue;
            }

            PdfDictionary dictionary = stream.Dictionary;
            // The data is deflated afresh, so an old Filter or DecodeParms would be applied to
            // bytes they no longer describe.
            dictionary.Remove(PdfName.Filter);
            dictionary.Remove(PdfName.DecodeParms);
            dictionary[PdfName.Filter] = Cos.FlateDecode;
            // The object number is kept, so every reference to the form sees the rewrite.
            run.File.Objects.Set(id.Number, new PdfStream(dictionary, PdfFonts.Deflate(rewritten)));
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"turned off overprint for white paint in a form XObject on page {found.Page}"));
        }

        foreach (FontUse use in all.Fonts.Values)
        {
            if (FixGlyphs(run.File, use.Font, copies))
            {
                changes.Add(string.Create(CultureInfo.InvariantCulture, $"turned off overprint for white paint in a Type 3 font on page {use.Page}"));
            }
        }

        return changes;
    }

    static bool FixGlyphs(PdfFile file, PdfDictionary font, Copies copies)
    {
        if (!Cos.Type3.Equals(font.GetName(PdfName.Subtype))
            || font.GetDictionary(Cos.CharProcs) is not { } glyphs)
        {
            return false;
        }
        // A font without resources gets the one the added states went into.
        PdfDictionary resources = font.GetDictionary(PdfName.Resources) ?? new PdfDictionary();
        bool changed = false;
        foreach ((_, PdfObject value) in glyphs)
        {
            // Only indirect glyph streams can be replaced by object number. Direct ones are
            // skipped.
            if (Cos.IdOf(value) is not { } id
                || ValidationRun.SafeResolve(value) is not PdfStream stream
                || Decode(stream) is not { } content
                || Rewrite(content, resources, InkState.Unknown, copies) is not { } rewritten)
            {
                continue;
            }

            file.Objects.Set(id.Number, Compressed(stream.Dictionary, rewritten));
            changed = true;
        }

        // Resources are only attached when a glyph changed, so an untouched font stays as it was.
        if (changed && !font.ContainsKey(PdfName.Resources))
        {
            font[PdfName.Resources] = resources;
        }
        return changed;
    }

    static byte[]? Decode(PdfStream stream)
    {
        try { return stream.ReadDecoded(); }
        catch (Exception e) when (e is PdfParseException or InvalidDataException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Gives null when nothing changed, so callers keep the original stream. Bytes from copied up
    /// to each insertion point are written out unchanged, with new operators put between them.
    /// </summary>
    internal static byte[]? Rewrite(ReadOnlySpan<byte> content, PdfDictionary resources, InkState initial, Copies? copies = null)
    {
        var output = new ArrayBufferWriter<byte>(Math.Max(content.Length + 64, 16));
        PdfLexer lexer = new(content);
        int copied = 0;
        bool changed = false;

        // Where a state change can be put in: after the last operator that only sets state or paints.
        int pending = 0;

        InkState current = initial;
        (bool fill, bool stroke) drawing = (initial.FillOverprint, initial.StrokeOverprint);
        // q and Q save and restore the drawn overprint and the selected font too, matching the
        // graphics state stack.
        Stack<(InkState state, (bool fill, bool stroke) drawing, TextFont font)> saves = [];
        List<double> numbers = new(4);
        PdfName? reference = null;
        int refStart = 0, refEnd = 0;
        // A default value, with a null Declared name, means no usable Tf is in effect.
        TextFont selected = default;
        int selectedAt = 0;

        // The states added so far, by the overprint values they set.
        Dictionary<(bool fill, bool stroke), PdfName>? fills = null;

        while (true)
        {
            PdfTokenKind token = lexer.Next();
            if (token == PdfTokenKind.EndOfInput)
            {
                break;
            }
            if (token == PdfTokenKind.Integer)
            {
                numbers.Add(lexer.IntegerValue);
                continue;
            }
            if (token == PdfTokenKind.Real)
            {
                numbers.Add(lexer.RealValue);
                continue;
            }

            // The name's byte span is kept so that the operand of a Do can be replaced. Numbers
            // before the name are not its operands.
            if (token == PdfTokenKind.Name)
            {
                reference = lexer.NameValue;
                refStart = lexer.TokenStart;
                refEnd = lexer.TokenStart + lexer.TokenLength;
                numbers.Clear();
                continue;
            }
            // Strings, arrays and other tokens drop any collected operands.
            if (token != PdfTokenKind.Keyword)
            {
                numbers.Clear();
                reference = null;
                continue;
            }

            ReadOnlySpan<byte> op = lexer.TokenBytes;
            bool advance = true;
            bool respectedOp = false;
            bool used = false;
            PdfStream? drawnForm = null;
            switch (Classify(op))
            {
                case Operator.Save:
                    saves.Push((current, drawing, selected));
                    break;
                case Operator.Restore:
                    if (saves.Count > 0)
                    {
                        (current, drawing, selected) = saves.Pop();
                    }
                    break;
                case Operator.Font:
                    // A Tf without a name or a size forgets the selection, so no font copy is
                    // tried.
                    selected = reference is null || numbers.Count == 0
                        ? default : new(reference, numbers[^1], reference);
                    selectedAt = lexer.Position;
                    advance = false;
                    break;
                case Operator.State:
                    if (reference is not null
                        && ValidationRun.SafeResolve(resources.GetDictionary(Cos.ExtGState)?[reference]) is PdfDictionary state)
                    {
                        // The state changes what is asked for and also what the output draws with.
                        current = current.With(state);
                        InkState reset = new(
                            drawing.fill, drawing.stroke, 0,
                            InkColor.Unknown, InkColor.Unknown);
                        InkState after = reset.With(state);
                        drawing = (after.FillOverprint, after.StrokeOverprint);
                    }
                    break;
                case Operator.Gray:
                    // An uppercase operator sets the stroking colour, and the lowercase one the
                    // fill.
                    current = current.WithDevice(op[0] is 0x47 /* 'G' */, 1, Tail(numbers, 1));
                    break;
                case Operator.Rgb:
                    current = current.WithDevice(op[0] is 0x52 /* 'R' */, 3, Tail(numbers, 3));
                    break;
                case Operator.Cmyk:
                    current = current.WithDevice(op[0] is 0x4B /* 'K' */, 4, Tail(numbers, 4));
                    break;
                case Operator.ColorSpace:
                    if (reference is not null)
                    {
                        current = current.WithColor(op[0] is 0x43 /* 'C' */, InkColor.OfSpace(reference.ToString(), resources));
                    }
                    break;
                case Operator.Color:
                    // A named colour carries no components here.
                    current = current.WithComponents(op[0] is 0x53, reference is null
                        ? numbers.ToArray() : default);
                    break;
                case Operator.Paint:
                    advance = false;
                    used = true;
                    break;
                case Operator.Show:
                    advance = false;
                    used = true;
                    respectedOp = copies is not null && selected.Declared is not null;
                    break;
                case Operator.Draw:
                    advance = false;
                    // Only a form Do is handled through a copy. An image Do counts as plain
                    // painting.
                    if (copies is not null && reference is not null
                        && ValidationRun.SafeResolve(resources.GetDictionary(PdfName.XObject)?[reference]) is PdfStream form
                        && FormSubtype.Equals(form.Dictionary.GetName(PdfName.Subtype)))
                    {
                        drawnForm = form;
                    }
                    used = drawnForm is null;
                    break;
                case Operator.InlineImage:
                    // The image data is skipped as it stands up to its end marker.
                    lexer.Position = InlineImageEnd(content, lexer.Position);
                    advance = false;
                    used = true;
                    break;
                default:
                    advance = false;
                    break;
            }

            PdfReference? copy = null;
            bool failed = false;
            if (drawnForm is not null)
            {
                copy = copies.Form(drawnForm, resources, current, out failed);
                if (failed)
                {
                    // A form that cannot be copied is handled like direct paint under the current
                    // colours.
                    drawnForm = null;
                    used = true;
                }
            }

            if (used || drawnForm is not null)
            {
                (bool fill, bool stroke) wanted = drawnForm is not null ? (current.FillOverprint, current.StrokeOverprint)
                    : (current.FillOverprint && !current.Fill.White, current.StrokeOverprint && !current.Stroke.White);
                if (wanted != drawing)
                {
                    fills ??= [];
                    // Each overprint pair gets one state name per stream.
                    if (!fills.TryGetValue(wanted, out PdfName? state))
                    {
                        state = StateFor(resources, wanted.fill, wanted.stroke);
                        fills[wanted] = state;
                    }
                    output.Write(content[copied..pending]);
                    output.Write(" /"u8);
                    output.Write(Encoding.Latin1.GetBytes(state.ToString()));
                    output.Write(" gs\n"u8);
                    copied = pending;
                    drawing = wanted;
                    changed = true;
                }
            }
            if (respectedOp || drawnForm is not null)
            {
                // A copy is made for the overprint the output actually draws with.
                InkState respected = current with { FillOverprint = drawing.fill, StrokeOverprint = drawing.stroke };

                if (respectedOp && selected.Declared is not null
                    && ValidationRun.SafeResolve(resources.GetDictionary(PdfName.Font)?[selected.Declared]) is PdfDictionary fontDictionary)
                {
                    PdfReference? fontCopy = copies.Type3(fontDictionary, respected);
                    PdfName actual = fontCopy is null ? selected.Declared
                        : Copies.Register(resources, PdfName.Font, selected.Declared, fontCopy, respected);
                    if (!actual.Equals(selected.Actual))
                    {
                        // The font is selected again under its new name, with the size it was
                        // selected with, after the original Tf and any state put in before it.
                        int cut = Math.Max(pending, selectedAt);
                        output.Write(content[copied..cut]);
                        output.Write(" /"u8);
                        output.Write(Encoding.Latin1.GetBytes(actual.ToString()));
                        output.Write(" "u8);
                        // Whole sizes are written as integers, for example 12.0 as "12". The bound
                        // keeps the cast to long exact.
                        if (selected.Size == Math.Floor(selected.Size) && Math.Abs(selected.Size) < 1e15)
                        {
                            output.Write(Encoding.Latin1.GetBytes(((long)selected.Size).ToString(CultureInfo.InvariantCulture)));
                        }
                        else
                        {
                            PdfObjectWriter.WriteReal(output, selected.Size);
                        }
                        output.Write(" Tf\n"u8);
                        // The original Tf stays in the output ahead of the new one. Recording the
                        // new name stops later shows from adding another Tf.
                        copied = cut;
                        selected = selected with { Actual = actual };
                        changed = true;
                    }
                }
                else if (drawnForm is not null && copy is not null)
                {
                    // reference is non-null here, because drawnForm is only set when a name
                    // preceded the Do.
                    PdfName named = Copies.Register(resources, PdfName.XObject, reference!, copy, respected);
                    // The name operand of the Do is replaced by the copy's name.
                    output.Write(content[copied..refStart]);
                    output.Write("/"u8);
                    output.Write(Encoding.Latin1.GetBytes(named.ToString()));
                    // The old name is skipped. Any later insertion goes after this Do.
                    copied = refEnd;
                    pending = lexer.Position;
                    changed = true;
                }
            }
            else if (advance)
            {
                pending = lexer.Position;
            }
            if (used || drawnForm is not null)
            {
                // Later state changes go after this operator, so they cannot reach back over it.
                pending = lexer.Position;
            }

            numbers.Clear();
            reference = null;
        }

        if (!changed)
        {
            return null;
        }

        // The rest of the content after the last insertion.
        output.Write(content[copied..]);
        return output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Operators the rewrite has to tell apart. Everything else is passed through untouched.
    /// </summary>
    enum Operator
    {
        Other, Font, Show, Draw, Save, Restore, State,
        Gray, Rgb, Cmyk, ColorSpace, Color, Paint, InlineImage,
    }

    static Operator Classify(ReadOnlySpan<byte> op) => op.Length switch
    {
        1 => op[0] switch
        {
            0x71 /* q */ => Operator.Save,
            0x51 /* Q */ => Operator.Restore,
            0x67 /* g */ or 0x47 /* G */ => Operator.Gray,
            0x6B /* k */ or 0x4B /* K */ => Operator.Cmyk,
            0x62 /* b */ or 0x66 /* f */ or 0x53 /* S */ or 0x42 /* B */ or 0x73 /* s */ or 0x46 /* F */ => Operator.Paint,
            0x27 /* ' */ or 0x22 /* " */ => Operator.Show,
            _ => Operator.Other,
        },
        2 => op.SequenceEqual("gs"u8) ? Operator.State
            : op.SequenceEqual("rg"u8) || op.SequenceEqual("RG"u8) ? Operator.Rgb
            : op.SequenceEqual("cs"u8) || op.SequenceEqual("CS"u8) ? Operator.ColorSpace
            : op.SequenceEqual("sc"u8) || op.SequenceEqual("SC"u8) ? Operator.Color
            : op.SequenceEqual("f*"u8) || op.SequenceEqual("B*"u8) || op.SequenceEqual("b*"u8) ? Operator.Paint
            : op.SequenceEqual("Tj"u8) || op.SequenceEqual("TJ"u8) ? Operator.Show
            : op.SequenceEqual("Do"u8) ? Operator.Draw
            : op.SequenceEqual("Tf"u8) ? Operator.Font
            : op.SequenceEqual("ID"u8) ? Operator.InlineImage
            : Operator.Other,
        3 => op.SequenceEqual("scn"u8) || op.SequenceEqual("SCN"u8) ? Operator.Color : Operator.Other,
        _ => Operator.Other,
    };

    /// <summary>The operands of the operator just read, without disturbing the list for the next one.</summary>
    static double[] Tail(List<double> numbers, int count) =>
        numbers.Count < count ? [.. numbers] : [.. numbers.Skip(numbers.Count - count)];

    /// <summary>
    /// Reuses an ExtGState already in the resources when one has exactly these two values,
    /// instead of adding a name for every stream.
    /// </summary>
    static PdfName StateFor(PdfDictionary resources, bool fill, bool stroke)
    {
        PdfDictionary? states = resources.GetDictionary(Cos.ExtGState);
        if (states is null)
        {
            states = new PdfDictionary();
            resources[Cos.ExtGState] = states;
        }
        // Names run VelbevioOP10, then VelbevioOP10_1, VelbevioOP10_2 and so on while a name is
        // taken by a different state.
        string baseName = string.Create(CultureInfo.InvariantCulture, $"VelbevioOP{(fill ? 1 : 0)}{(stroke ? 1 : 0)}");

        // A state already carrying these values under one of these names is reused.
        string candidate = baseName;
        for (int n = 1; states.Get(PdfName.Of(candidate)) is { } existing;)
        {
            // Reused only when the entry holds exactly Type, OP and op with these values, so a
            // state with other keys is never taken over.
            if (existing is PdfDictionary d && d.Count == 3 && Cos.ExtGState.Equals(d.GetName(PdfName.Type))
                && d.Get(OP) is PdfBoolean s && s.Value == stroke && d.Get(Op) is PdfBoolean f && f.Value == fill)
            {
                return PdfName.Of(candidate);
            }
            candidate = string.Create(CultureInfo.InvariantCulture, $"{baseName}_{n++}");
        }

        PdfName name = PdfName.Of(candidate);
        states[name] = new PdfDictionary { [PdfName.Type] = Cos.ExtGState, [OP] = PdfBoolean.Of(stroke), [Op] = PdfBoolean.Of(fill) };
        return name;
    }

    static PdfStream Compressed(byte[] content) => new(new PdfDictionary
    {
        [PdfName.Filter] = Cos.FlateDecode,
    }, PdfFonts.Deflate(content));

    static PdfStream Compressed(PdfDictionary dictionary, byte[] content)
    {
        // The data is deflated afresh, so the old Filter and DecodeParms must go.
        dictionary.Remove(PdfName.Filter);
        dictionary.Remove(PdfName.DecodeParms);
        dictionary[PdfName.Filter] = Cos.FlateDecode;
        return new PdfStream(dictionary, PdfFonts.Deflate(content));
    }

    /// <summary>
    /// Where an inline image's data ends: after an EI marker with whitespace before it and
    /// whitespace, a delimiter or the end of the content after it.
    /// </summary>
    static int InlineImageEnd(ReadOnlySpan<byte> content, int start)
    {
        // The check on both sides keeps a stray "EI" inside binary data from ending the image
        // early.
        for (int i = start; i + 1 < content.Length; i++)
        {
            if (content[i] == 0x45 /* E */ && content[i + 1] == 0x49 /* I */
                && (i == 0 || PdfLexer.IsWhitespace(content[i - 1]))
                && (i + 2 >= content.Length || PdfLexer.IsWhitespace(content[i + 2]) || PdfLexer.IsDelimiter(content[i + 2])))
            {
                return i + 2;
            }
        }
        // Without a marker the rest of the content is treated as image data and passed through.
        return content.Length;
    }
}

/*
 * Walks page annotation appearances, Type 3 glyph procedures and other content streams, tracking
 * which font is active at each text-showing operator. A walk with null remaps only records the
 * codes shown into each SubsetFont. A walk with remaps replaces the strings shown in a remapped
 * font with hex strings of new codes, and stores a Flate stream in place of the old one. Each
 * stream number is claimed once together with its resources. A conflicting claim, an unreadable or
 * missing stream, or text shown with no known font sets Unsafe. FindUncovered then lists the
 * tracked fonts named by resources that no walk accounted for.
 */
using System.Buffers;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Conformance.Cos;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    /// <summary>
    /// Per-step tallies, held as plain mutable counters.
    /// </summary>
    sealed class StepCounts
    {
        public int Resampled { get; set; }
        public int Cropped { get; set; }
        public int Reencoded { get; set; }
        public int Duplicates { get; set; }
        public int FontsMerged { get; set; }
        public int Recompressed { get; set; }
    }

    sealed partial class FontContentWalk
    {
        /// <summary>
        /// Font is both the resource category of font dictionaries and the ExtGState key whose
        /// array names a font; a PatternType of 1 marks a tiling pattern, whose body is content.
        /// </summary>
        static readonly PdfName FontKey = PdfName.Of("Font"), PatternType = PdfName.Of("PatternType");

        // The keys an annotation's appearance streams live under.
        static readonly PdfName[] AppearanceKeys = [Cos.N, PdfName.Of("R"), Cos.D];

        /// <summary>
        /// Walks the normal, rollover and down appearances of each annotation on the page. Returns
        /// the summed raw-length change of rewritten streams (new minus old), or 0 when the page
        /// has no Annots array.
        /// </summary>
        long WalkAnnotations(PdfDictionary page, Dictionary<int, Dictionary<int, int>> remaps)
        {
            if (page.Get(Cos.Annots) is not PdfArray array)
            {
                return 0;
            }

            long removed = 0;

            foreach (PdfObject element in array)
            {
                // Annotations that are not dictionaries, or that carry no AP dictionary, have
                // nothing to walk.
                if (element.Resolve() is not PdfDictionary annotation || annotation.GetDictionary(Cos.AP) is not { } ap)
                {
                    continue;
                }

                foreach (PdfName name in AppearanceKeys)
                {
                    // An entry is either a reference, which may lead to a stream or to a state
                    // subdictionary, or a direct dictionary of states whose referenced values are
                    // walked; other values are skipped.
                    switch (ap[name])
                    {
                        case PdfReference reference:
                            removed += WalkAppearance(reference, remaps, true);
                            break;
                        case PdfDictionary states:
                            foreach ((PdfName _, PdfObject state) in states)
                            {
                                if (state is PdfReference child)
                                {
                                    removed += WalkAppearance(child, remaps, false);
                                }
                            }
                            break;
                    }
                }
            }

            return removed;
        }

        // An appearance that did not load while the file still lists its
        // number cannot be checked, so the rewrite becomes unsafe.
        long WalkAppearance(PdfReference reference, Dictionary<int, Dictionary<int, int>> remaps, bool states)
        {
            // Looks the number up directly. states is true only at the top level, so a referenced
            // state subdictionary is expanded one level and cannot nest further.
            switch (Peek(_document.File, reference.Id.Number))
            {
                case PdfStream stream:
                    return WalkStream(reference.Id.Number, stream, stream.Dictionary.GetDictionary(PdfName.Resources), remaps);
                case PdfDictionary group when states:
                {
                    long removed = 0;

                    foreach ((PdfName _, PdfObject state) in group)
                    {
                        if (state is PdfReference child)
                        {
                            removed += WalkAppearance(child, remaps, false);
                        }
                    }
                    return removed;
                }
                case null:
                    // Nothing loaded, yet the number is still listed in the file's objects, so its
                    // content cannot be checked and Unsafe is set; a number absent from the file
                    // adds nothing.
                    Unsafe |= _document.File.Objects.Contains(reference.Id.Number);
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Walks every Type 3 font in the resources' Font category; other font types, and entries
        /// that do not resolve to dictionaries, are skipped.
        /// </summary>
        long WalkType3Fonts(PdfDictionary? resources, Dictionary<int, Dictionary<int, int>> remaps, int depth)
        {
            if (resources?.GetDictionary(FontKey) is not { } families)
            {
                return 0;
            }

            long removed = 0;

            foreach ((PdfName _, PdfObject value) in families)
            {
                if (value.Resolve() is PdfDictionary dictionary && IsType3(dictionary))
                {
                    removed += WalkType3(dictionary, remaps, depth);
                }
            }

            return removed;
        }

        long WalkType3(PdfDictionary type3, Dictionary<int, Dictionary<int, int>> remaps,
            int depth)
        {
            // Marking the font first means each Type 3 font is walked at most once per walk, and a
            // font that reaches itself through its own resources stops here.
            if (!_type3.Add(type3))
            {
                return 0;
            }

            // Nesting deeper than 16 Type 3 levels is not followed; the walk stops here and marks
            // the result unsafe.
            if (depth > 16)
            {
                Unsafe = true;
                return 0;
            }

            PdfDictionary? resources = type3.GetDictionary(PdfName.Resources);
            // Type 3 fonts used inside this font's resources are walked before its glyph
            // procedures, one level deeper.
            long removed = WalkType3Fonts(resources, remaps, depth + 1);

            if (type3.GetDictionary(Cos.CharProcs) is { } charProcs)
            {
                foreach ((PdfName _, PdfObject value) in charProcs)
                {
                    // Only glyph procedures given by reference to a loaded stream are walked, each
                    // under this Type 3 font's Resources, which may be null.
                    if (value is not PdfReference reference ||
                        Peek(_document.File, reference.Id.Number) is not PdfStream charProc)
                    {
                        continue;
                    }

                    removed += WalkStream(reference.Id.Number, charProc, resources, remaps);
                }
            }

            return removed;
        }

        /// <summary>
        /// Rebuilds Uncovered by visiting every object in the file. For any dictionary with
        /// Resources that no walk accounted for, it adds the tracked fonts it names. Streams count
        /// as accounted for when their number was claimed; other dictionaries count when Covered
        /// accepts them.
        /// </summary>
        void FindUncovered()
        {
            Uncovered.Clear();

            PdfFile file = _document.File;
            // Identity comparison: two equal but separate instances are both scanned, while a
            // shared instance is scanned once.
            HashSet<PdfObject> seen = new(ReferenceEqualityComparer.Instance);
            Stack<PdfObject> pending = new();

            foreach (int number in file.Objects.Numbers)
            {
                PdfObject? value = Peek(file, number);

                switch (value)
                {
                    case PdfStream stream:
                        // An unclaimed stream's resources were never walked, so the fonts they
                        // name are not accounted for.
                        if (!_claims.ContainsKey(number))
                        {
                            Reach(stream.Dictionary.GetDictionary(PdfName.Resources));
                        }

                        // The stream dictionary is marked seen so the dictionary branch below
                        // never tests it again; its entries are still scanned for nested
                        // dictionaries.
                        seen.Add(stream.Dictionary);

                        foreach (KeyValuePair<PdfName, PdfObject> entry in stream.Dictionary)
                        {
                            pending.Push(entry.Value);
                        }

                        break;
                    case not null:
                        pending.Push(value);
                        break;
                }

                while (pending.Count > 0)
                {
                    switch (pending.Pop())
                    {
                        // References are not followed, since the outer loop over object numbers
                        // reaches each indirect object anyway.
                        case PdfReference:
                            break;
                        // Skips instances already scanned, which also ends cycles among direct
                        // objects.
                        case var current when !seen.Add(current):
                            break;
                        case PdfArray array:
                            foreach (PdfObject element in array)
                            {
                                pending.Push(element);
                            }

                            break;
                        case PdfDictionary dictionary:
                            // Resources held by a known page, a page-tree node or a walked Type 3
                            // font are accounted for; any other holder, such as an unwalked Type 3
                            // font, reaches its fonts.
                            if (dictionary.ContainsKey(PdfName.Resources) && !Covered(dictionary))
                            {
                                Reach(dictionary.GetDictionary(PdfName.Resources));
                            }

                            foreach ((PdfName _, PdfObject entry) in dictionary)
                            {
                                pending.Push(entry);
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Pages listed in _pages, any node whose Type is Pages, and Type 3 fonts already walked
        /// count as covered.
        /// </summary>
        bool Covered(PdfDictionary dictionary) => _pages.Contains(dictionary)
            || PdfName.Pages.Equals(dictionary.GetName(PdfName.Type))
            || (IsType3(dictionary) && _type3.Contains(dictionary));

        /// <summary>
        /// Adds to Uncovered every tracked font these resources can select. That means fonts in the
        /// Font category given by reference, and the first element of each graphics state's Font
        /// array. Fonts given as direct dictionaries are not tracked and are ignored.
        /// </summary>
        void Reach(PdfDictionary? resources)
        {
            if (resources == null)
            {
                return;
            }

            if (resources.GetDictionary(FontKey) is { } fonts)
            {
                foreach ((PdfName _, PdfObject value) in fonts)
                {
                    if (value is PdfReference { Id.Number: var number } && _fonts.ContainsKey(number))
                    {
                        Uncovered.Add(number);
                    }
                }
            }

            if (resources.GetDictionary(Cos.ExtGState) is not { } graphicsStates)
            {
                return;
            }

            foreach ((PdfName _, PdfObject value) in graphicsStates)
            {
                if (value.Resolve() is not PdfDictionary state)
                {
                    continue;
                }

                // A graphics state's Font entry is an array whose first element is the font; only
                // a reference to a tracked font counts.
                if (state.GetArray(FontKey) is { Count: > 0 } selection &&
                    selection[0] is PdfReference { Id.Number: var number } &&
                    _fonts.ContainsKey(number))
                {
                    Uncovered.Add(number);
                }
            }
        }

        /// <summary>
        /// True for form XObjects and tiling patterns, whose streams are content streams
        /// themselves.
        /// </summary>
        static bool IsContent(PdfDictionary dictionary) => Form.Equals(dictionary.GetName(PdfName.Subtype)) ||
            dictionary.GetInt(PatternType, 0) == 1;

        // A page's Resources are inherited at the nearest level that provides
        // them.
        static PdfDictionary? PageResources(PdfDictionary page)
        {
            PdfDictionary? node = page;

            // Climbs the Parent chain at most 64 levels, so a cyclic page tree ends in null
            // instead of looping; null also results when no level has Resources.
            for (int walk = 0; node != null && walk < 64; walk++)
            {
                if (node.GetDictionary(PdfName.Resources) is { } resources)
                {
                    return resources;
                }

                node = node.GetDictionary(Cos.Parent);
            }

            return null;
        }

        /// <summary>
        /// Walks one content stream under the given resources. Returns its raw-length change plus
        /// that of any Type 3 glyph procedures reached through those resources, or 0 if the stream
        /// was claimed before.
        /// </summary>
        long WalkStream(int number, PdfStream stream, PdfDictionary? resources,
            Dictionary<int, Dictionary<int, int>> remaps)
        {
            if (!Claim([number], resources))
            {
                return 0;
            }

            // Type 3 fonts in these resources restart at depth 0, and they are walked even if this
            // stream then fails to decode.
            long removed = WalkType3Fonts(resources, remaps, 0);
            byte[]? data = Read(stream);

            // A fresh state starts with font -1 (unknown) and an empty q/Q stack. A null result
            // means nothing was rewritten, so the stored stream stays as it is.
            if (data == null || Walk(data, resources, new(-1), remaps) is not { } written)
            {
                return removed;
            }

            return removed + Replace(number, stream, written);
        }

        /// <summary>
        /// Replaces the object with a Flate stream holding written, keeping every dictionary entry
        /// except Length, Filter and DecodeParms, which described the old encoding. Returns new raw
        /// length minus old, e.g. 800 − 1000 = −200 when the stream shrinks.
        /// </summary>
        long Replace(int number, PdfStream stream, byte[] written)
        {
            PdfDictionary dictionary = new();

            foreach ((PdfName key, PdfObject value) in stream.Dictionary)
            {
                if (!key.Equals(PdfName.Length) && !key.Equals(PdfName.Filter) && !key.Equals(PdfName.DecodeParms))
                {
                    dictionary[key] = value;
                }
            }

            PdfStream rewritten = FlateStream(dictionary, written);
            _document.File.Objects.Set(number, rewritten);
            return rewritten.RawLength - stream.RawLength;
        }

        /// <summary>
        /// Records each unclaimed number with the joined key and the resources, and returns true
        /// only if none was claimed before. A number claimed in a group, e.g. key "12,13", and
        /// later alone as "12", or under another resources instance, sets Unsafe because one
        /// rewrite cannot serve both uses.
        /// </summary>
        bool Claim(List<int> numbers, PdfDictionary? resources)
        {
            string key = string.Join(',', numbers);
            int shared = 0;

            foreach (int number in numbers)
            {
                if (!_claims.TryGetValue(number, out (string Key, PdfDictionary Resources) existing))
                {
                    // resources may be null; a later claim with null resources still matches
                    // through ReferenceEquals.
                    _claims[number] = (key, resources!);
                    continue;
                }

                shared++;

                if (existing.Key != key || !ReferenceEquals(existing.Resources, resources))
                {
                    Unsafe = true;
                }
            }

            return shared == 0;
        }

        /// <summary>
        /// Decoding failures of these kinds mark the walk unsafe and return null, so the caller
        /// skips the stream; other exceptions propagate.
        /// </summary>
        byte[]? Read(PdfStream stream)
        {
            try
            {
                return stream.ReadDecoded();
            }
            catch (Exception exception) when (exception is PdfParseException or InvalidDataException
                                              or NotSupportedException or FormatException)
            {
                Unsafe = true;
                return null;
            }
        }

        /// <summary>
        /// Maps a font resource to a walk font. A tracked font gives its object number, and a known
        /// but untracked font (an untracked reference or a direct dictionary) gives 0. A missing
        /// entry or any other kind gives -1, meaning unknown.
        /// </summary>
        int FontOf(PdfObject? value) => value switch
        {
            PdfReference { Id.Number: var number } => _fonts.ContainsKey(number) ? number : 0,
            PdfDictionary => 0,
            _ => -1
        };

        /// <summary>
        /// Lexes the content once. With null remaps it notes the codes shown in each tracked font.
        /// With remaps it copies the data, swapping strings of remapped fonts for hex strings, and
        /// returns the new bytes, or null if nothing changed.
        /// </summary>
        byte[]? Walk(byte[] data, PdfDictionary? resources, WalkState state,
            Dictionary<int, Dictionary<int, int>>? remaps)
        {
            PdfLexer lexer = new(data, 0);
            List<PdfName> operands = [];
            List<(int Start, int Length, byte[] Bytes)> strings = [];
            // current aliases state.Current, so font changes made here remain in the state the
            // caller passed.
            Stack<int> stack = state.Stack;
            ref int current = ref state.Current;
            ArrayBufferWriter<byte>? output = null;
            int copied = 0;
            PdfTokenKind kind;

            while ((kind = lexer.Next()) != PdfTokenKind.EndOfInput)
            {
                switch (kind)
                {
                    case PdfTokenKind.Name:
                        // Name operands are kept so that Tf and gs can take their resource name
                        // from the last one.
                        operands.Add(lexer.NameValue!);
                        continue;
                    case PdfTokenKind.LiteralString or PdfTokenKind.HexString:
                        // Strings are kept with their byte span so a rewrite can cut them out of
                        // data; array brackets are skipped, so every string inside a TJ array is
                        // collected here.
                        strings.Add((lexer.TokenStart, lexer.TokenLength, lexer.DecodeString()));
                        continue;
                    // Numbers, array brackets and other non-keyword tokens are ignored.
                    case not PdfTokenKind.Keyword:
                        continue;
                }

                ReadOnlySpan<byte> operator_ = lexer.TokenBytes;

                if (operator_.SequenceEqual("BI"u8))
                {
                    // Image data is binary and could look like operators, so it is skipped up to
                    // its end.
                    SkipInlineImage(ref lexer, resources);
                }
                else if (operator_.SequenceEqual("q"u8))
                {
                    stack.Push(current);
                }
                else if (operator_.SequenceEqual("Q"u8))
                {
                    // An unmatched Q keeps the current font instead of failing.
                    current = stack.Count > 0 ? stack.Pop() : current;
                }
                else if (operator_.SequenceEqual("Tf"u8) && operands.Count > 0)
                {
                    current = FontOf(resources?.GetDictionary(FontKey)?[operands[^1]]);
                }
                else if (operator_.SequenceEqual("gs"u8) && operands.Count > 0 &&
                         resources?.GetDictionary(Cos.ExtGState)?.GetDictionary(operands[^1]) is { } graphicsState &&
                         graphicsState.GetArray(FontKey) is { Count: > 0 } selection)
                {
                    current = FontOf(selection[0]);
                }
                else if (operator_.SequenceEqual("Tj"u8) || operator_.SequenceEqual("TJ"u8) ||
                         operator_.SequenceEqual("'"u8) || operator_.SequenceEqual("\""u8))
                {
                    // Text shown while the font is unknown cannot be attributed, so the result is
                    // marked unsafe; font 0 (untracked) is passed over.
                    if (current == -1 && strings.Count > 0)
                    {
                        Unsafe = true;
                    }
                    else if (current > 0)
                    {
                        SubsetFont font = _fonts[current];

                        if (remaps == null)
                        {
                            Note(font, strings);
                        }
                        else if (remaps.TryGetValue(current, out Dictionary<int, int>? remap))
                        {
                            foreach ((int Start, int Length, byte[] Bytes) in strings)
                            {
                                // Bytes from the last copied point up to this string are copied
                                // unchanged, then the string is written as hex; e.g. a string at
                                // 40 of length 6, after copied 30, copies bytes 30 to 39 and moves
                                // copied to 46.
                                output ??= new(data.Length + 64);
                                output.Write(data.AsSpan(copied, Start - copied));
                                WriteCodes(output, Bytes, font.Composite ? 2 : 1, remap);
                                copied = Start + Length;
                            }
                        }
                    }
                }

                // Operands belong to a single operator, so both lists reset after every keyword,
                // including q, Q and BI.
                operands.Clear();
                strings.Clear();
            }

            if (output == null)
            {
                return null;
            }

            // The tail after the last rewritten string is copied before the result is returned.
            output.Write(data.AsSpan(copied));
            return output.WrittenSpan.ToArray();
        }

        /// <summary>
        /// Splits each string into codes of one byte, or two big-endian bytes for composite fonts,
        /// and adds them to Seen and Codes; e.g. composite bytes 01 41 give code 0x0141 = 321. A
        /// string whose length is not a multiple of the width marks the font Broken, and its
        /// trailing byte is not recorded.
        /// </summary>
        static void Note(SubsetFont font, List<(int Start, int Length, byte[] Bytes)> strings)
        {
            int width = font.Composite ? 2 : 1;

            foreach ((int _, int _, byte[] stringBytes) in strings)
            {
                if (stringBytes.Length % width != 0)
                {
                    font.Broken = true;
                }

                for (int start = 0; start + width <= stringBytes.Length; start += width)
                {
                    int code = width == 2 ? (stringBytes[start] << 8) | stringBytes[start + 1] : stringBytes[start];
                    font.Seen.Add(code);
                    font.Codes.Add(code);
                }
            }
        }

        /// <summary>
        /// Writes bytes as one hex string, mapping each whole code through map and leaving unmapped
        /// codes as they are. For example, size 2, bytes 00 05 07 and map {5→9} give
        /// &lt;000907&gt;, which is eight bytes, exactly the 2·3+2 reserved.
        /// </summary>
        static void WriteCodes(ArrayBufferWriter<byte> output, byte[] bytes, int size,
            Dictionary<int, int> map)
        {
            // Every byte becomes two hex digits; a trailing partial code is
            // written as a single byte.
            byte[] rewrite = new byte[2 * bytes.Length + 2];
            rewrite[0] = (byte)'<';
            int at = 1;

            for (int offset = 0; offset < bytes.Length; offset += size)
            {
                if (offset + size > bytes.Length)
                {
                    at = Hex(rewrite, at, bytes[offset], 1);
                }
                else
                {
                    int value = size == 2 ? (bytes[offset] << 8) | bytes[offset + 1] : bytes[offset];
                    at = Hex(rewrite, at, map.GetValueOrDefault(value, value), size);
                }
            }

            rewrite[at] = (byte)'>';
            output.Write(rewrite);
        }

        /// <summary>
        /// Writes value as 2·size uppercase hex digits, most significant first, and returns the
        /// next free index; e.g. 0x1A3 with size 2 writes 01A3. Bits above the lowest 8·size are
        /// not written.
        /// </summary>
        static int Hex(byte[] target, int at, int value, int size)
        {
            for (int shift = 8 * size - 4; shift >= 0; shift -= 4)
            {
                target[at++] = (byte)"0123456789ABCDEF"[(value >> shift) & 0xF];
            }

            return at;
        }

        /// <summary>
        /// Reads key/value pairs up to ID, expanding abbreviated keys and values into parameters.
        /// It then moves the lexer past the image data to the end found by InlineImages.FindEnd.
        /// Input that ends before ID leaves the lexer at its end.
        /// </summary>
        static void SkipInlineImage(ref PdfLexer lexer, PdfDictionary? resources)
        {
            // Image bytes are raw; parameters are short names and scalars.
            PdfDictionary parameters = new();
            PdfName? key = null;

            while (true)
            {
                PdfTokenKind kind = lexer.Next();

                if (kind == PdfTokenKind.EndOfInput)
                {
                    return;
                }

                if (lexer.Kind == PdfTokenKind.Keyword && lexer.TokenBytes.SequenceEqual("ID"u8))
                {
                    break;
                }

                if (key == null)
                {
                    // A token that is not a name cannot start a pair and is dropped.
                    key = lexer.Kind == PdfTokenKind.Name ? lexer.NameValue : null;
                    continue;
                }

                PdfObject? value = InlineValue(ref lexer, 0);

                if (value != null)
                {
                    parameters[InlineImages.ExpandKey(key)] =
                        InlineImages.ExpandValue(key, value);
                }

                key = null;
            }

            // After 'ID' exactly one whitespace octet is the data boundary;
            // binary data may itself start with a whitespace byte.
            ReadOnlySpan<byte> data = lexer.Data;
            int start = lexer.Position;

            // Only one whitespace byte is removed, so image data that begins with a whitespace
            // byte is kept.
            if (start < data.Length && PdfLexer.IsWhitespace(data[start]))
            {
                start++;
            }

            // The color space may be a name looked up in resources; it is resolved and passed to
            // FindEnd along with the parameters.
            ColorSpaceInfo color =
                ColorSpaceInfo.Resolve(parameters.Get(PdfName.Of("ColorSpace")), resources, 0);

            (_, int end) = InlineImages.FindEnd(data, start, parameters, color);
            lexer.Position = end;
        }

        // Inline-image parameter values are scalars or literal arrays/dictionaries thereof.
        static PdfObject? InlineValue(ref PdfLexer lexer, int depth)
        {
            // Reads the value at the lexer's current token. Arrays and dictionaries nested to
            // depth 8 are not parsed and give null there, as do keywords other than true and
            // false.
            switch (lexer.Kind)
            {
                case PdfTokenKind.Name:
                    return lexer.NameValue;
                case PdfTokenKind.Integer:
                    return PdfInteger.Of(lexer.IntegerValue);
                case PdfTokenKind.Real:
                    return new PdfReal(lexer.RealValue);
                case PdfTokenKind.LiteralString or PdfTokenKind.HexString:
                    return new PdfString(lexer.DecodeString(), false);
                case PdfTokenKind.Keyword:
                    return lexer.IsKeyword("true"u8)
                        ? PdfBoolean.True
                        : lexer.IsKeyword("false"u8)
                            ? PdfBoolean.False
                            : null;
                case PdfTokenKind.ArrayStart when depth < 8:
                {
                    PdfArray array = new();

                    while (true)
                    {
                        PdfTokenKind token = lexer.Next();

                        if (token == PdfTokenKind.EndOfInput || token == PdfTokenKind.ArrayEnd)
                        {
                            break;
                        }

                        PdfObject? element = InlineValue(ref lexer, depth + 1);

                        if (element != null)
                        {
                            array.Add(element);
                        }
                    }

                    return array;
                }
                case PdfTokenKind.DictionaryStart when depth < 8:
                {
                    PdfDictionary dictionary = new();

                    // Entries are read while keys are names, and the first other token, normally
                    // the dictionary end, closes the dictionary; values that give null are
                    // dropped.
                    while (lexer.Next() == PdfTokenKind.Name)
                    {
                        PdfName entry = lexer.NameValue!;
                        lexer.Next();
                        PdfObject? value = InlineValue(ref lexer, depth + 1);

                        if (value != null)
                        {
                            dictionary[entry] = value;
                        }
                    }

                    return dictionary;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Holds the active font number and the q/Q save stack for one walk.
        /// </summary>
        sealed class WalkState(int current)
        {
            public int Current = current;
            public Stack<int> Stack { get; } = [];
        }
    }
}

using System.Runtime.CompilerServices;
using System.Text;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// A CMap (ISO 32000-2 9.7): the mapping from codes in a font's string bytes to CIDs (the composite font
/// chain) and then to Unicode (the ToUnicode chain).
/// </summary>
internal sealed class CMap
{
    /// <summary>
    /// The most codespace ranges a single CMap may declare; listed ranges beyond this are ignored.
    /// </summary>
    public const int MaxCodespaces = 256;

    private readonly List<CodespaceRange> _codespaces = [];
    private readonly Dictionary<int, string> _unicodeChars = [];
    private readonly RangeLookup<UnicodeRange> _unicodeRanges = new();
    private readonly Dictionary<int, int> _cidChars = [];
    private readonly RangeLookup<CidRange> _cidRanges = new();
    /// <summary>
    /// Starts at the 4-byte maximum and only shrinks as codespaces are added. It is used when no
    /// range matches a code.
    /// </summary>
    private int _shortestCodespace = 4;

    // The predefined CMap named by <c>usecmap</c>, consulted for the CIDs this one does not map.
    private CMap? _parent;
    private List<Token>? _section;

    private CMap()
    {
    }

    /// <summary>Gets whether codes map to CIDs themselves (the predefined H CMaps, or Identity-H).</summary>
    public bool IsIdentity { get; private set; }

    /// <summary>Gets whether the writing mode is vertical, as in the predefined V CMaps.</summary>
    public bool IsVertical { get; private set; }

    /// <summary>Gets whether this CMap carries ToUnicode mappings of its own (bfchar / bfrange).</summary>
    public bool HasUnicodeMappings => _unicodeChars.Count > 0 || _unicodeRanges.Count > 0;

    /// <summary>
    /// Creates a CMap for a Type0 font's predefined <c>Identity-H</c> / <c>Identity-V</c>.
    /// </summary>
    public static CMap Identity(bool vertical)
    {
        CMap cMap = new() { IsIdentity = true, IsVertical = vertical };
        // One 2-byte range covering every code from 0x0000 to 0xFFFF.
        cMap.AddCodespace(new CodespaceRange(2, 0, 0xFFFF));
        return cMap;
    }

    /// <summary>
    /// Resolves a predefined CMap by name (<c>H</c>/<c>V</c> or <c>&lt;Registry&gt;-&lt;Encoding&gt;-H/V</c>)
    /// against the loaded predefined set, if installed. Returns null when it is not installed.
    /// </summary>
    public static CMap? Predefined(string name) =>
        PredefinedCMaps.Current?.Get(name) ?? PredefinedCodespace(name);

    /// <summary>
    /// Builds a CMap from a predefined CMap's codespace ranges and CID entries.
    /// </summary>
    internal static CMap FromPredefined(
        bool vertical,
        List<(int Length, int Low, int High)> codespaces,
        List<PredefinedCMaps.CidEntry> entries)
    {
        CMap cMap = new() { IsVertical = vertical };
        foreach ((int length, int low, int high) in codespaces)
        {
            cMap.AddCodespace(new CodespaceRange(length, low, high));
        }

        cMap.AddPredefinedEntries(entries);
        cMap._cidRanges.TryFind(0, out _);
        return cMap;
    }

    /// <summary>
    /// Builds a codespace-only CMap for a predefined name with no bundled CID data, or null when the name
    /// is not one of the Adobe CMap families at all (so an unknown embedded CMap stream stays unknown).
    /// </summary>
    internal static CMap? PredefinedCodespace(string name)
    {
        // "V" alone is vertical. A trailing "-H" or "-V" is stripped, so "90ms-RKSJ-V" becomes
        // family "90ms-RKSJ" and is vertical.
        bool vertical = name.EndsWith("-V", StringComparison.Ordinal) || name == "V";
        string family = name == "H" || name == "V"
            ? "JIS"
            : name.EndsWith("-H", StringComparison.Ordinal) || vertical
                ? name[..^2]
                : name;
        (int Length, int Low, int High)[]? codespaces = family switch
        {
            // Unicode UCS-2: a single two-byte codespace.
            "UniGB-UCS2" or "UniKS-UCS2" or "UniCNS-UCS2" or "UniJIS-UCS2" or "UniJIS-UCS2-HW"
                => [(2, 0x0000, 0xFFFF)],
            // UTF-16: the BMP below the surrogates, then surrogate pairs, spelled as signed 32-bit bounds.
            "UniGB-UTF16" or "UniKS-UTF16" or "UniCNS-UTF16" or "UniJIS-UTF16" =>
                [(2, 0x0000, 0xD7FF), (2, 0xE000, 0xFFFF), (4, unchecked((int)0xD800DC00), unchecked((int)0xDBFFDFFF))],
            // JIS X 0208 two-byte rows.
            "JIS" => [(2, 0x2121, 0x7E7E)],
            // GB/T 2312 and KS X 1001 EUC pairs.
            "GB-EUC" or "GBpc-EUC" or "KSC-EUC" or "KSCpc-EUC"
                => [(1, 0x00, 0x80), (2, 0xA1A1, 0xFEFE)],
            // GBK, Big5, KS X 1001 and MS Windows code pages.
            "GBK-EUC" or "GBKp-EUC" or "ETen-B5" or "ETenms-B5"
            or "B5pc" or "HKscs-B5" or "KSCms-UHC" or "KSCms-UHC-HW"
                => [(1, 0x00, 0x80), (2, 0x8140, 0xFEFE)],
            // GB 18030: one, two and four-byte codes.
            "GBK2K" => [(1, 0x00, 0x7F), (2, 0x8140, 0xFEFE), (4, unchecked((int)0x81308130), unchecked((int)0xFE39FE39))],
            // CNS 11643 EUC: one, two and four-byte codes.
            "CNS-EUC" => [(1, 0x00, 0x80), (2, 0xA1A1, 0xFEFE), (4, unchecked((int)0x8EA1A1A1), unchecked((int)0x8EA7FEFE))],
            // JIS X 0201/0208 Shift-JIS and its MS code pages.
            "90ms-RKSJ" or "90msp-RKSJ" or "90pv-RKSJ" or "83pv-RKSJ" or "Add-RKSJ" or "Ext-RKSJ"
                => [(1, 0x00, 0x80), (1, 0xA0, 0xDF), (2, 0x8140, 0x9FFC), (2, 0xE040, 0xFCFC)],
            // EUC-JP: single bytes, single-shifted half-width katakana and two-byte pairs.
            "EUC" => [(1, 0x00, 0x80), (2, 0x8EA0, 0x8EDF), (2, 0xA1A1, 0xFEFE)],
            // Not an Adobe CMap family, so an unknown embedded CMap stream stays unknown.
            _ => null,
        };
        if (codespaces == null)
        {
            return null;
        }

        // No CID data is bundled for these names, so codes are used as CIDs directly.
        CMap cMap = new() { IsIdentity = true, IsVertical = vertical };
        foreach ((int length, int low, int high) in codespaces)
        {
            cMap.AddCodespace(new CodespaceRange(length, low, high));
        }

        return cMap;
    }

    /// <summary>
    /// Parses a CMap stream.
    /// </summary>
    public static CMap Parse(ReadOnlySpan<byte> data)
    {
        CMap cMap = new();
        PdfLexer lexer = new(data, 0);
        List<Token> previous = new(capacity: 4);

        // The predefined CMap named by <c>usecmap</c>, applied after the parse: its codespaces are merged
        // in and it becomes the parent consulted for CIDs (ISO 32000-2 9.7.5.3).
        (PredefinedCMaps? Set, string Name)? usedPredefined = null;
        while (lexer.Next() != PdfTokenKind.EndOfInput)
        {
            if (lexer.Kind != PdfTokenKind.Keyword)
            {
                // Keeps only the last four operands, enough for the /Name usecmap and /WMode 1 def
                // lookbacks.
                Remember(previous, ReadToken(ref lexer));
                continue;
            }

            ReadOnlySpan<byte> keyword = lexer.TokenBytes;
            if (keyword.SequenceEqual("begincodespacerange"u8))
            {
                cMap.ReadCodespaces(ref lexer);
            }
            else if (keyword.SequenceEqual("beginbfchar"u8))
            {
                cMap.ReadBfChars(ref lexer);
            }
            else if (keyword.SequenceEqual("beginbfrange"u8))
            {
                cMap.ReadBfRanges(ref lexer);
            }
            else if (keyword.SequenceEqual("begincidchar"u8))
            {
                cMap.ReadCidChars(ref lexer);
            }
            else if (keyword.SequenceEqual("begincidrange"u8))
            {
                cMap.ReadCidRanges(ref lexer);
            }
            else if (keyword.SequenceEqual("usecmap"u8)
                     && previous.Count > 0
                     && previous[^1].Name is "Identity-H" or "Identity-V")
            {
                // <c>/Identity-H usecmap</c> or <c>/Identity-V usecmap</c>: the identity mapping,
                // with a vertical writing mode for the <c>-V</c> form.
                cMap.IsIdentity = true;
                // |= so that an earlier /WMode 1 def is not undone by /Identity-H.
                cMap.IsVertical |= previous[^1].Name == "Identity-V";
                // Declared codespaces take precedence, and the identity range is added only when
                // there are none.
                if (cMap._codespaces.Count == 0)
                {
                    cMap.AddCodespace(new CodespaceRange(2, 0x0000, 0xFFFF));
                }
            }
            else if (keyword.SequenceEqual("usecmap"u8)
                     && previous.Count > 0
                     && previous[^1].Name is { } usedName
                     && PredefinedCMaps.Current is { } predefinedSet
                     && predefinedSet.Contains(usedName))
            {
                // Only recorded here. It is applied after the loop so the stream's own codespaces
                // come first, and a later usecmap replaces an earlier one.
                usedPredefined = (predefinedSet, usedName);
            }
            else if (keyword.SequenceEqual("def"u8)
                     && previous.Count >= 2
                     && previous[^2].Name == "WMode"
                     && previous[^1].Integer == 1)
            {
                // <c>/WMode 1 def</c>: vertical writing mode (ISO 32000-2 9.7.5.3).
                cMap.IsVertical = true;
            }

            // Cleared after every keyword so operands never carry over to a later operator.
            previous.Clear();
        }

        if (usedPredefined is (PredefinedCMaps { } set, var name) && set.Get(name) is { } used)
        {
            foreach ((int length, int low, int high) in used.Codespaces)
            {
                CodespaceRange range = new(length, low, high);
                // Duplicates are skipped so they do not use up the MaxCodespaces limit.
                if (!cMap._codespaces.Contains(range))
                {
                    cMap.AddCodespace(range);
                }
            }

            cMap._parent = used;
        }

        // The shared section buffer is only needed while parsing.
        cMap._section = null;
        return cMap;
    }

    /// <summary>
    /// Reads one character code starting at <paramref name="position"/>, using the codespace ranges to
    /// decide how many bytes the code occupies.
    /// </summary>
    /// <param name="bytes">The PDF string bytes.</param>
    /// <param name="position">The offset of the code's first byte.</param>
    /// <param name="length">Receives the number of bytes the code occupies.</param>
    /// <returns>The code value.</returns>
    public int ReadCode(ReadOnlySpan<byte> bytes, int position, out int length)
    {
        // When position equals the span length, available is 0 and every path returns length 0
        // with code 0, so callers must stop before that or they will not advance.
        int available = bytes.Length - position;
        if (_codespaces.Count == 0)
        {
            // With no codespaces, codes are two bytes, or a single trailing byte.
            length = Math.Min(2, available);
            return Read(bytes.Slice(position, length));
        }

        // Try shortest ranges first so a codespace-matching prefix wins over a longer code.
        for (int n = 1; n <= Math.Min(4, available); n++)
        {
            int code = Read(bytes.Slice(position, n));
            foreach (CodespaceRange range in _codespaces)
            {
                if (range.Length == n && range.Contains(code))
                {
                    length = n;
                    return code;
                }
            }
        }

        // No codespace matched (malformed data): consume the shortest code and carry on.
        length = Math.Min(_shortestCodespace, available);
        return Read(bytes.Slice(position, length));
    }

    /// <summary>
    /// The codespace ranges as <c>(length, low, high)</c> byte counts and bounds.
    /// </summary>
    public IEnumerable<(int Length, int Low, int High)> Codespaces =>
        _codespaces.Select(range => (range.Length, range.Low, range.High));

    /// <summary>
    /// The byte length of the given code: the length of the shortest codespace range that holds it,
    /// otherwise the shortest codespace length (2 when the CMap declares none).
    /// </summary>
    public int CodeLength(int code)
    {
        for (int n = 1; n <= 4; n++)
        {
            // Codes that cannot fit in n bytes are skipped, so 0x1234 is tested only from n = 2.
            // The n < 4 guard is needed because C# masks shift counts to five bits, so 1 << 32 is
            // 1 and would skip every 4-byte code.
            if (n < 4 && (uint)code >= (uint)(1 << (8 * n)))
            {
                continue;
            }

            foreach (CodespaceRange range in _codespaces)
            {
                if (range.Length == n && range.Contains(code))
                {
                    return n;
                }
            }
        }

        return _codespaces.Count == 0 ? 2 : _shortestCodespace;
    }

    /// <summary>The Unicode text a code maps to (ToUnicode), or null when the CMap has no mapping for it.</summary>
    public string? ToUnicode(int code)
    {
        // Single-code bfchar entries take precedence over bfrange ranges.
        if (_unicodeChars.TryGetValue(code, out string? text))
        {
            return text;
        }

        return _unicodeRanges.TryFind(code, out UnicodeRange range) ? range.Map(code) : null;
    }

    /// <summary>The CID a code maps to (the composite-font chain): the CID its own CMap ranges map the code to,
    /// else the parent's, else the code itself for identity CMaps, or 0 (the notdef CID) otherwise.</summary>
    public int ToCid(int code)
    {
        // Lookup order is cidchar, cidrange, the usecmap parent, then identity or notdef.
        if (_cidChars.TryGetValue(code, out int cid))
        {
            return cid;
        }

        if (_cidRanges.TryFind(code, out CidRange range))
        {
            // A constant range maps every code to one CID. Otherwise, with low 0x20 and CID 1,
            // code 0x25 maps to CID 6.
            return range.Constant ? range.Cid : range.Cid + (code - range.Low);
        }

        if (_parent != null)
        {
            return _parent.ToCid(code);
        }

        return IsIdentity ? code : 0;
    }

    private static int Read(ReadOnlySpan<byte> bytes)
    {
        int value = 0;
        foreach (byte b in bytes)
        {
            // Big-endian. Four bytes of 0x80 or above give a negative int, such as 0xD800DC00,
            // which is why the 4-byte codespace bounds are written with unchecked casts.
            value = (value << 8) | b;
        }

        return value;
    }

    private static void Remember(List<Token> previous, Token token)
    {
        if (previous.Count == 4)
        {
            previous.RemoveAt(0);
        }

        previous.Add(token);
    }

    private static Token ReadToken(ref PdfLexer lexer) => lexer.Kind switch
    {
        PdfTokenKind.Integer => new Token(TokenType.Integer, null, lexer.IntegerValue, null),
        PdfTokenKind.Name => new Token(TokenType.Name, null, 0, lexer.NameValue.ToString()),
        PdfTokenKind.LiteralString or PdfTokenKind.HexString
            => new Token(TokenType.String, lexer.DecodeString(), 0, null),
        PdfTokenKind.ArrayStart => new Token(TokenType.ArrayStart, null, 0, null),
        PdfTokenKind.ArrayEnd => new Token(TokenType.ArrayEnd, null, 0, null),
        _ => new Token(TokenType.Other, null, 0, null),
    };

    /// <summary>
    /// Collects the body of a CMap section into <see cref="_section"/> until the section's terminating
    /// keyword (which is left current for the main loop).
    /// </summary>
    private List<Token> ReadSection(ref PdfLexer lexer)
    {
        // The list is shared by every section, so each Read* method must finish with it before the
        // next section is read.
        List<Token> section = _section ??= [];
        section.Clear();
        // Stops at the first keyword of any kind, normally the section's end keyword, and leaves
        // it current. The main loop then sees that keyword and clears the lookback.
        while (lexer.Next() != PdfTokenKind.EndOfInput && lexer.Kind != PdfTokenKind.Keyword)
        {
            section.Add(ReadToken(ref lexer));
        }

        return section;
    }

    private static string DecodeUtf16(byte[] bytes)
    {
        // CMaps use UTF-16BE, occasionally with a dangling high byte.
        return bytes.Length % 2 == 1
            ? Encoding.Latin1.GetString(bytes)
            : Encoding.BigEndianUnicode.GetString(bytes);
    }

    /// <summary>
    /// Adds a predefined CMap's CID entries to this CMap's own CID ranges.
    /// </summary>
    private void AddPredefinedEntries(List<PredefinedCMaps.CidEntry> entries)
    {
        foreach (PredefinedCMaps.CidEntry entry in entries)
        {
            _cidRanges.Add(
                entry.Low,
                entry.High,
                new CidRange((int)entry.Low, (int)entry.High, entry.Cid, entry.Constant));
        }
    }

    private void AddCodespace(CodespaceRange range)
    {
        // Ranges beyond the limit are dropped and leave _shortestCodespace unchanged.
        if (_codespaces.Count < MaxCodespaces)
        {
            _codespaces.Add(range);
            _shortestCodespace = Math.Min(_shortestCodespace, range.Length);
        }
    }

    private void ReadCodespaces(ref PdfLexer lexer)
    {
        List<Token> section = ReadSection(ref lexer);
        // Tokens are read in low/high pairs, and a trailing unpaired token is ignored. Codes over
        // four bytes are skipped because they do not fit an int.
        for (int i = 0; i + 1 < section.Count; i += 2)
        {
            byte[]? low = section[i].Bytes;
            if (low is not { Length: >= 1 and <= 4 })
            {
                continue;
            }

            byte[]? high = section[i + 1].Bytes;
            // A pair whose bounds differ in byte length is skipped.
            if (high is not null && high.Length == low.Length)
            {
                AddCodespace(new CodespaceRange(low.Length, Read(low), Read(high)));
            }
        }
    }

    private void ReadBfChars(ref PdfLexer lexer)
    {
        List<Token> section = ReadSection(ref lexer);
        for (int i = 0; i + 1 < section.Count; i += 2)
        {
            byte[]? code = section[i].Bytes;
            if (code is not { Length: >= 1 and <= 4 })
            {
                continue;
            }

            Token target = section[i + 1];
            // A target is either a UTF-16BE string or a glyph name. A later entry for the same
            // code replaces an earlier one.
            string? text = target.Bytes is { } bytes
                ? DecodeUtf16(bytes)
                : target.Name is { } name ? GlyphList.ToUnicode(name) : null;
            if (text != null)
            {
                _unicodeChars[Read(code)] = text;
            }
        }
    }

    private void ReadBfRanges(ref PdfLexer lexer)
    {
        List<Token> section = ReadSection(ref lexer);
        int i = 0;
        while (i + 2 < section.Count)
        {
            byte[]? start = section[i].Bytes;
            byte[]? end = section[i + 1].Bytes;
            // A bad operand shifts the scan by one token to resynchronise, rather than dropping a
            // whole triple.
            if (start is not { Length: >= 1 and <= 4 } || end is not { Length: >= 1 and <= 4 })
            {
                i++;
                continue;
            }

            int low = Read(start);
            int high = Read(end);
            if (section[i + 2].Type == TokenType.ArrayStart)
            {
                // <low> <high> [<utf16>...]: one string per code.
                int j = i + 3;
                int code = low;
                while (j < section.Count && section[j].Type != TokenType.ArrayEnd)
                {
                    byte[]? text = section[j].Bytes;
                    // Strings past high are ignored. A non-string element still uses up a code.
                    if (text != null && code <= high)
                    {
                        _unicodeChars[code] = DecodeUtf16(text);
                    }

                    j++;
                    code++;
                }

                // Moves past the closing bracket.
                i = j + 1;
            }
            else
            {
                byte[]? text = section[i + 2].Bytes;
                // An empty start string or a reversed range is skipped.
                if (text is { Length: > 0 } && high >= low)
                {
                    _unicodeRanges.Add(low, high, new UnicodeRange(low, high, DecodeUtf16(text)));
                }

                i += 3;
            }
        }
    }

    private void ReadCidChars(ref PdfLexer lexer)
    {
        List<Token> section = ReadSection(ref lexer);
        for (int i = 0; i + 1 < section.Count; i += 2)
        {
            byte[]? code = section[i].Bytes;
            if (code is not { Length: >= 1 and <= 4 } || section[i + 1].Type != TokenType.Integer)
            {
                continue;
            }

            // CIDs are clamped to 0..0xFFFF, so a negative value becomes 0.
            _cidChars[Read(code)] = (int)Math.Clamp(section[i + 1].Integer, 0, 0xFFFF);
        }
    }

    private void ReadCidRanges(ref PdfLexer lexer)
    {
        List<Token> section = ReadSection(ref lexer);
        for (int i = 0; i + 2 < section.Count; i += 3)
        {
            byte[]? low = section[i].Bytes;
            byte[]? high = section[i + 1].Bytes;
            if (low is not { Length: >= 1 and <= 4 }
                || high is not { Length: >= 1 and <= 4 }
                || section[i + 2].Type != TokenType.Integer)
            {
                continue;
            }

            int from = Read(low);
            int through = Read(high);
            if (through >= from)
            {
                // CID ranges from the stream always count upward; only predefined entries can be
                // constant.
                _cidRanges.Add(from, through, new CidRange(from, through, (int)Math.Clamp(section[i + 2].Integer, 0, 0xFFFF), false));
            }
        }
    }

    private enum TokenType
    {
        Other,
        Integer,
        Name,
        String,
        ArrayStart,
        ArrayEnd,
    }

    /// <summary>
    /// Only the field matching Type is set: Bytes for strings, Integer for integers, Name for
    /// names.
    /// </summary>
    private readonly record struct Token(TokenType Type, byte[]? Bytes, long Integer, string? Name);

    private readonly record struct CodespaceRange(int Length, int Low, int High)
    {
        public bool Contains(int code)
        {
            // Each byte of the code must fall in the range's matching byte.
            for (int byteIndex = 0; byteIndex < Length; byteIndex++)
            {
                // Bounds are checked byte by byte, not numerically. With range 0x8140-0x9FFC, code
                // 0x8240 matches, but 0x82FD fails on its second byte even though it lies between
                // the bounds.
                int shift = 8 * (Length - 1 - byteIndex);
                int value = (code >> shift) & 0xFF;
                if (value < ((Low >> shift) & 0xFF) || value > ((High >> shift) & 0xFF))
                {
                    return false;
                }
            }

            return true;
        }
    }

    private readonly record struct UnicodeRange(int Low, int High, string Start)
    {
        public string Map(int code)
        {
            if (code == Low)
            {
                return Start;
            }

            // Only the last UTF-16 unit is offset. Start "A" with Low 0x20 maps code 0x22 to "C".
            char[] chars = Start.ToCharArray();
            chars[^1] = (char)(chars[^1] + (code - Low));
            return new string(chars);
        }
    }

    private readonly record struct CidRange(int Low, int High, int Cid, bool Constant);
}

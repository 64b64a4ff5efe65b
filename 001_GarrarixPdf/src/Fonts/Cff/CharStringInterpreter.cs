using System.Buffers;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// The Type2 charstring engine, and the glyph flattener built on it.
///
/// It runs a glyph's charstring once, tracking its outline and bounding box,
/// and writes the glyph back out as a standalone charstring. Subroutine calls
/// are inlined, the width operand is dropped, and a seac composite is written
/// as the outlines of its base and accent. The same run can also hand out the
/// flattened outline. CFF2's vsindex and blend operators are handled as well.
/// </summary>
internal sealed partial class CharStringInterpreter
{
    // The stack is sized for CFF2; a Type 2 operator takes at most 48 operands.
    private const int MaxStack = 513;
    private const int MaxType2Args = 48;
    private const int MaxDepth = 10;
    private const int MaxOps = 200000;

    private readonly CffFont _font;
    private readonly int[] _coords;
    private readonly double[] _stack = new double[MaxStack];
    private readonly double[] _transient = new double[32];

    // Segments are held in absolute coordinates until they are written, so a
    // path too long for one operator, or a seac component, can be written out
    // as plain moves, lines and curves.
    private readonly List<double> _segments = new();

    // `_segmentsOnly` is set while a seac component runs, so its operators are
    // not copied and its path is written out from the segments instead.
    private readonly ArrayBufferWriter<byte> _out = new(64);
    private bool _segmentsOnly;

    private double _offsetX, _offsetY;
    private double[]? _blendScalars;
    private int _sp;
    private int _stems;
    private bool _widthDone;
    private bool _widthSeen;
    private double? _width;

    private bool _open;
    private double _x, _y;
    private double _xMin, _yMin, _xMax, _yMax;
    private bool _hasPoints;

    private int _vsindex;
    private int _opCount;
    private bool _ended;
    private int _seacDepth;

    // Where the output's pen stands, so segments written from `_segments` are
    // made relative to it.
    private double _penX, _penY;

    // Outline collects a flat run of doubles rather than a tuple per segment:
    // a CJK glyph has a few thousand of them.
    private List<double>? _path;

    public CharStringInterpreter(CffFont font, int[]? coords = null)
    {
        _font = font;
        _coords = coords ?? [];
    }

    /// <summary>Operators executed, for measuring a glyph's cost.</summary>
    public int OperationCount => _opCount;

    public CharStringResult Run(int glyph)
    {
        Reset();
        _out.ResetWrittenCount();
        Execute(glyph);
        // A program that ends without endchar, or leaves a path open, still gets a closing
        // endchar.
        if (_open || !_ended)
        {
            Put(14);
        }

        // Floor and ceiling widen a fractional outline to whole units: xMin 10.3 becomes 10 and
        // xMax 99.2 becomes 100. A glyph that draws nothing gets the default box.
        FontBoundingBox bbox = _hasPoints
            ? new FontBoundingBox((int)Math.Floor(_xMin), (int)Math.Floor(_yMin), (int)Math.Ceiling(_xMax), (int)Math.Ceiling(_yMax))
            : default;
        // The result gets its own copy, because the writer is reused on the next run.
        return new CharStringResult(_out.WrittenSpan.ToArray(), bbox);
    }

    /// <summary>
    /// The glyph's flattened outline, as a run of doubles: a tag - 0 for a
    /// move, 1 for a line, 2 for a curve - followed by the point, or for a
    /// curve its two control points and endpoint, in absolute coordinates.
    /// </summary>
    public List<double> Outline(int glyph)
    {
        List<double> path = [];
        _path = path;
        try
        {
            Run(glyph);
        }
        finally
        {
            // The finally block detaches the list even when the run throws, so later Run calls
            // never append to it.
            _path = null;
        }

        return path;
    }

    /// <summary>
    /// The glyph's width operand, or null if its charstring has none.
    /// <paramref name="known"/> is false when no operator that may carry a
    /// width was reached, as in CFF2, whose charstrings have no width.
    /// </summary>
    public double? ReadWidth(int glyph, out bool known)
    {
        Run(glyph);
        known = _widthSeen;
        return _width;
    }

    private void Reset()
    {
        _sp = 0;
        _widthSeen = false;
        _width = null;
        _stems = 0;
        // CFF2 charstrings carry no width, so nothing is ever stripped as one.
        _widthDone = _font.IsCff2;
        _open = false;
        _x = _y = 0;
        _hasPoints = false;
        // These sentinels let the first Include set every bound.
        _xMin = _yMin = double.MaxValue;
        _xMax = _yMax = double.MinValue;
        _opCount = 0;
        _ended = false;
        _offsetX = _offsetY = 0;
        _segmentsOnly = false;
        _seacDepth = 0;
        _penX = _penY = 0;
        _segments.Clear();
    }

    /// <summary>
    /// Runs a glyph with its own Private DICT, which holds its local
    /// subroutines and its default vsindex.
    /// </summary>
    private void Execute(int glyph)
    {
        // The unsigned cast rejects negative glyph numbers with the same check.
        if ((uint)glyph >= (uint)_font.GlyphCount)
        {
            throw new InvalidDataException($"A charstring refers to the missing glyph {glyph}.");
        }

        PrivateDict priv = _font.Privates[_font.GetFontDictIndex(glyph)];
        // Key 22 sets the glyph's starting vsindex, defaulting to 0 when it is absent.
        _vsindex = CffDict.GetInt(priv.Entries, 22, 0, 0);
        Run(_font.CharStrings[glyph], priv, 0);
    }

    /// <summary>
    /// The bias turns a signed operand into an index from zero. With 500 subroutines the bias is
    /// 107, so an operand of -107 calls subroutine 0 and 0 calls subroutine 107.
    /// </summary>
    private static int Bias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

    private void Run(ReadOnlyMemory<byte> code, PrivateDict priv, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new InvalidDataException("Charstring subroutines nest too deeply.");
        }

        ReadOnlySpan<byte> data = code.Span;
        int pos = 0;
        // After endchar inside a subroutine, _ended makes every calling frame stop as well.
        while (pos < data.Length && !_ended)
        {
            // The count covers operands and operators across every subroutine and seac component,
            // which bounds the work any one glyph can cause.
            if (++_opCount > MaxOps)
            {
                throw new InvalidDataException("A charstring runs too long.");
            }

            int b0 = data[pos];
            if (b0 >= 0x20 || b0 == 28)
            {
                Push(ReadOperand(data, ref pos));
                continue;
            }

            pos++;
            switch (b0)
            {
                case 1: // HStem
                case 3: // VStem
                case 18: // HStemHm
                case 23: // VStemHm
                    // Stem operators take pairs of operands, so an odd count means a width comes
                    // first.
                    TakeWidth(_sp % 2 == 1);
                    _stems += _sp / 2;
                    EmitStems(b0);
                    break;

                case 19: // HintMask
                case 20: // CntrMask
                {
                    TakeWidth(_sp % 2 == 1);
                    _stems += _sp / 2;
                    // The mask has one bit per stem, rounded up to whole bytes, so 9 stems take 2
                    // bytes. Stems implied by operands before this operator are counted first,
                    // because they are part of that total.
                    int more = (_stems + 7) / 8;
                    ReadOnlySpan<byte> mask = BigEndian.Slice(data, pos, more);
                    pos += more;
                    // The hint masks of a seac component are dropped together with its operators.
                    if (!_segmentsOnly)
                    {
                        if (_sp > MaxType2Args)
                        {
                            // EmitStems writes the operands in chunks and clears the stack, so the
                            // WriteArgs below then writes nothing.
                            EmitStems(23);
                        }

                        WriteArgs(0, _sp);
                        Put((byte)b0);
                        Put(mask);
                    }

                    _sp = 0;
                    break;
                }

                case 21: // RMoveTo
                    TakeWidth(_sp > 2);
                    MoveTo(Arg(0), Arg(1));
                    EmitPath(21);
                    break;
                case 22: // HMoveTo
                    TakeWidth(_sp > 1);
                    MoveTo(Arg(0), 0);
                    EmitPath(22);
                    break;
                case 4: // VMoveTo
                    TakeWidth(_sp > 1);
                    MoveTo(0, Arg(0));
                    EmitPath(4);
                    break;

                case 5: // RLineTo
                    for (int i = 0; i + 1 < _sp; i += 2)
                    {
                        LineTo(_stack[i], _stack[i + 1]);
                    }

                    EmitPath(5);
                    break;
                case 6: // HLineTo
                case 7: // VLineTo
                {
                    bool horizontal = b0 == 6;
                    for (int i = 0; i < _sp; i++)
                    {
                        if (horizontal)
                        {
                            LineTo(_stack[i], 0);
                        }
                        else
                        {
                            LineTo(0, _stack[i]);
                        }

                        horizontal = !horizontal;
                    }

                    EmitPath(b0);
                    break;
                }

                case 8: // RrCurveTo
                    for (int i = 0; i + 5 < _sp; i += 6)
                    {
                        CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                    }

                    EmitPath(8);
                    break;

                case 24: // RCurveLine
                {
                    int i = 0;
                    for (; i + 7 < _sp; i += 6)
                    {
                        CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                    }

                    // The curves take all but the last two operands, which form the closing line.
                    LineTo(Arg(i), Arg(i + 1));
                    EmitPath(24);
                    break;
                }

                case 25: // RLineCurve
                {
                    int i = 0;
                    // Lines consume pairs until six operands remain for the closing curve.
                    for (; i + 7 < _sp; i += 2)
                    {
                        LineTo(_stack[i], _stack[i + 1]);
                    }

                    CurveTo(Arg(i), Arg(i + 1), Arg(i + 2), Arg(i + 3), Arg(i + 4), Arg(i + 5));
                    EmitPath(25);
                    break;
                }

                case 27: // HhCurveTo
                {
                    int i = 0;
                    // With 4n+1 operands, the extra leading one is dy1 of the first curve only.
                    double dy1 = _sp % 4 == 1 ? _stack[i++] : 0;
                    for (; i + 3 < _sp; i += 4)
                    {
                        CurveTo(_stack[i], dy1, _stack[i + 1], _stack[i + 2], _stack[i + 3], 0);
                        dy1 = 0;
                    }

                    EmitPath(27);
                    break;
                }

                case 26: // VvCurveTo
                {
                    int i = 0;
                    double dx1 = _sp % 4 == 1 ? _stack[i++] : 0;
                    for (; i + 3 < _sp; i += 4)
                    {
                        CurveTo(dx1, _stack[i], _stack[i + 1], _stack[i + 2], 0, _stack[i + 3]);
                        dx1 = 0;
                    }

                    EmitPath(26);
                    break;
                }

                case 31: // HvCurveTo
                case 30: // VhCurveTo
                {
                    bool horizontal = b0 == 31;
                    // Every four arguments make one curve, starting alternately
                    // in x and in y; a fifth argument left over at the end is
                    // the last curve's final coordinate in the other axis.
                    for (int i = 0; i + 3 < _sp; i += 4)
                    {
                        // Exactly five operands left means this is the last curve, and the fifth
                        // is its final coordinate.
                        double last = _sp - i == 5 ? _stack[i + 4] : 0;
                        if (horizontal)
                        {
                            CurveTo(_stack[i], 0, _stack[i + 1], _stack[i + 2], last, _stack[i + 3]);
                        }
                        else
                        {
                            CurveTo(0, _stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], last);
                        }

                        horizontal = !horizontal;
                    }

                    EmitPath(b0);
                    break;
                }

                case 10:
                case 29:
                {
                    if (_sp < 1)
                    {
                        throw new InvalidDataException("A charstring calls a subroutine without an index.");
                    }

                    // Operator 10 calls the glyph's local subroutines from its Private DICT, and
                    // 29 calls the font's global ones.
                    CffIndex? subrs = b0 == 10 ? priv.Subrs : _font.GlobalSubrs;
                    if (subrs is not { Count: not 0 } s)
                    {
                        throw new InvalidDataException("A charstring calls a subroutine that does not exist.");
                    }

                    int index = (int)_stack[--_sp] + Bias(s.Count);
                    // A depth over MaxDepth is rejected, so calls nest at most ten deep.
                    Run(s[index], priv, depth + 1);
                    break;
                }

                case 11: // Return
                    return;

                case 14: // EndChar
                    // endchar takes no operands or seac's four, so a count of 1 or 5 means a
                    // leading width.
                    TakeWidth(_sp == 1 || _sp == 5);
                    if (_sp >= 4 && !_font.IsCff2)
                    {
                        Seac(_stack[_sp - 4], _stack[_sp - 3], (int)_stack[_sp - 2], (int)_stack[_sp - 1]);
                    }

                    _sp = 0;
                    // Inside a seac component, endchar ends only that component. Only the
                    // composite's own endchar writes the single closing operator.
                    if (_seacDepth == 0)
                    {
                        Put(14);
                        _open = false;
                        _ended = true;
                    }

                    return;

                // Outside CFF2, operators 15 and 16 fall through to the reserved-operator error.
                case 15 when _font.IsCff2: // VsIndex
                    _vsindex = _sp > 0 ? (int)_stack[--_sp] : 0;
                    _sp = 0;
                    break;

                case 16 when _font.IsCff2: // Blend
                    Blend();
                    break;

                case 12: // Escape
                {
                    byte b1 = BigEndian.U8(data, pos++);
                    Escape(b1);
                    break;
                }

                default:
                    throw new InvalidDataException($"A charstring uses the reserved operator {b0}.");
            }
        }

        // CFF2 charstrings have no endchar, so running off the end of the top-level program closes
        // the glyph.
        if (depth == 0 && _font.IsCff2 && !_ended)
        {
            Put(14);
            _open = false;
            _ended = true;
        }
    }

    private void Escape(int b1)
    {
        switch (b1)
        {
            case 0: // DotSection
                // dotsection only clears the operands and writes nothing.
                _sp = 0;
                break;

            case 34: // HFlex
                Need(7);
                CurveTo(_stack[0], 0, _stack[1], _stack[2], _stack[3], 0);
                // Negating dy2 brings the second curve back to the height where the first began.
                CurveTo(_stack[4], 0, _stack[5], -_stack[2], _stack[6], 0);
                // Escaped operators are numbered 1200 plus their second byte, so 1234 is written
                // as 12 34.
                EmitPath(1234);
                break;

            case 35: // Flex
                Need(13);
                CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], _stack[11]);
                EmitPath(1235);
                break;

            case 36: // HFlex1
                Need(9);
                CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], 0);
                // The last dy cancels the vertical travel so far, so the flex ends at its starting
                // height.
                CurveTo(_stack[5], 0, _stack[6], _stack[7], _stack[8], -(_stack[1] + _stack[3] + _stack[7]));
                EmitPath(1236);
                break;

            case 37: // Flex1
            {
                Need(11);
                // The larger total displacement decides whether the last operand is an x or a y.
                // The other axis returns to where the flex began, and a tie counts as vertical.
                double dx = _stack[0] + _stack[2] + _stack[4] + _stack[6] + _stack[8];
                double dy = _stack[1] + _stack[3] + _stack[5] + _stack[7] + _stack[9];
                CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                if (Math.Abs(dx) > Math.Abs(dy))
                {
                    CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], -dy);
                }
                else
                {
                    CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], -dx, _stack[10]);
                }

                EmitPath(1237);
                break;
            }

            default:
                Arithmetic(b1);
                break;
        }
    }

    private void Arithmetic(int op)
    {
        double Pop()
        {
            if (_sp <= 0)
            {
                throw new InvalidDataException("A charstring operator underflows the stack.");
            }

            return _stack[--_sp];
        }

        switch (op)
        {
            case 3: // And
            {
                double b = Pop(), a = Pop();
                Push(a != 0 && b != 0 ? 1 : 0);
                break;
            }

            case 4: // Or
            {
                double b = Pop(), a = Pop();
                Push(a != 0 || b != 0 ? 1 : 0);
                break;
            }

            case 5: // Not
                Push(Pop() == 0 ? 1 : 0);
                break;

            case 9: // Abs
                Push(Math.Abs(Pop()));
                break;

            case 10: // Add
            {
                double b = Pop(), a = Pop();
                Push(a + b);
                break;
            }

            case 11: // Sub
            {
                double b = Pop(), a = Pop();
                Push(a - b);
                break;
            }

            case 12: // Div
            {
                double b = Pop(), a = Pop();
                // Division by zero yields 0 rather than an infinity or NaN that would spread into
                // coordinates.
                Push(b == 0 ? 0 : a / b);
                break;
            }

            case 14: // Neg
                Push(-Pop());
                break;

            case 15: // Eq
            {
                double b = Pop(), a = Pop();
                Push(a == b ? 1 : 0);
                break;
            }

            case 18: // Drop
                Pop();
                break;

            case 20: // Put
            {
                int i = (int)Pop();
                double v = Pop();
                // A put outside the 32 transient slots is discarded, and a get from one pushes 0.
                if ((uint)i < (uint)_transient.Length)
                {
                    _transient[i] = v;
                }

                break;
            }

            case 21: // Get
            {
                int i = (int)Pop();
                Push((uint)i < (uint)_transient.Length ? _transient[i] : 0);
                break;
            }

            case 22: // IfElse
            {
                double v2 = Pop(), v1 = Pop(), s2 = Pop(), s1 = Pop();
                // The operands are popped in reverse, so s1 is pushed when v1 <= v2.
                Push(v1 <= v2 ? s1 : s2);
                break;
            }

            case 23: // Random
                Push(0.5); // Deterministic: glyphs stay byte-for-byte reproducible
                break;

            case 24: // Mul
            {
                double b = Pop(), a = Pop();
                Push(a * b);
                break;
            }

            case 26: // Sqrt
                // A negative operand is clamped to 0 rather than producing NaN.
                Push(Math.Sqrt(Math.Max(0, Pop())));
                break;

            case 27: // Dup
            {
                double v = Pop();
                Push(v);
                Push(v);
                break;
            }

            case 28: // Exch
            {
                double b = Pop(), a = Pop();
                Push(b);
                Push(a);
                break;
            }

            case 29: // Index
            {
                int i = (int)Pop();
                // Index zero is the current top of the stack; an index out of
                // range copies the top.
                Push(i < 0 || i >= _sp ? (_sp > 0 ? _stack[_sp - 1] : 0) : _stack[_sp - 1 - i]);
                break;
            }

            case 30: // Roll
            {
                int j = (int)Pop();
                int n = (int)Pop();
                if (n > 0 && n <= _sp)
                {
                    // The rolled span is copied first, because writing back in place would
                    // overwrite elements not yet moved.
                    double[] rolled = _stack.AsSpan(_sp - n, n).ToArray();
                    // This folds j into 0..n-1, so a negative roll moves the other way: n = 3, j =
                    // -1 gives 2.
                    j = ((j % n) + n) % n;
                    for (int i = 0; i < n; i++)
                    {
                        // Element i moves up j places with wraparound: [a b c] rolled by 1 becomes
                        // [c a b].
                        _stack[_sp - n + (i + j) % n] = rolled[i];
                    }
                }

                break;
            }

            default:
                throw new InvalidDataException($"A charstring uses the reserved operator 12 {op}.");
        }
    }

    /// <summary>
    /// Draws an accented character by running the base glyph and then the
    /// accent at an offset, each written out from its flattened segments.
    /// </summary>
    private void Seac(double adx, double ady, int baseCode, int accentCode)
    {
        // Only one level of seac is allowed, so a component that is itself a seac is rejected.
        if (_seacDepth > 0)
        {
            throw new InvalidDataException("A seac accent refers to another seac glyph.");
        }

        int baseGlyph = StandardGlyph(baseCode);
        int accentGlyph = StandardGlyph(accentCode);

        // The component runs change all of these, and the composite needs its own values back
        // after them. _widthSeen is not saved, so the composite's width, read before Seac, stays
        // the one reported.
        bool priorOnly = _segmentsOnly;
        bool priorWidth = _widthDone;
        int priorStems = _stems;
        int priorVs = _vsindex;

        _segmentsOnly = true;
        _seacDepth++;
        foreach ((int glyph, double dx, double dy) in new[] { (baseGlyph, 0.0, 0.0), (accentGlyph, adx, ady) })
        {
            _offsetX = dx;
            _offsetY = dy;
            // Each component draws from its own origin, and the offset moves it only where points
            // are recorded, so the accent lands at (adx, ady).
            _x = _y = 0;
            _sp = 0;
            // Each component strips its own width operand, so it must not inherit the composite's
            // finished state.
            _widthDone = false;
            _stems = 0;
            _segments.Clear();
            _ended = false;
            Execute(glyph);
            WriteSegments();
        }

            _seacDepth--;

            _segmentsOnly = priorOnly;
            _widthDone = priorWidth;
            _stems = priorStems;
            _vsindex = priorVs;
            _offsetX = _offsetY = 0;
            _ended = false;
        }

    /// <summary>
    /// Maps an accent code through the standard encoding to a glyph index,
      /// because the adx/ady/bchar/achar operands of seac name the standard
      /// encoding itself whatever encoding the font declares.
      /// </summary>
    private int StandardGlyph(int code)
    {
        // Codes outside 0..255 map to SID 0 and are treated as missing.
        int sid = code >= 0 && code < 256 ? CffFont.StandardEncodingSids[code] : 0;
        int glyph = sid == 0 ? -1 : _font.GlyphForSid(sid);
        // Glyph 0 counts as missing too, the same as a SID the font lacks.
        if (glyph <= 0)
        {
            throw new InvalidDataException($"A seac accent refers to the character code {code}, which the font does not have.");
        }

        return glyph;
    }

    private void Need(int count)
    {
        if (_sp < count)
        {
            throw new InvalidDataException("A charstring operator has too few operands.");
        }
    }

    /// <summary>
    /// One operand of the pending list, which path operators read by index
    /// rather than consuming as they go.
    /// </summary>
    private double Arg(int i)
    {
        if (i >= _sp)
        {
            throw new InvalidDataException("A charstring operator has too few operands.");
        }

        return _stack[i];
    }

    private void Push(double value)
    {
        if (_sp >= MaxStack)
        {
            throw new InvalidDataException("A charstring overflows the operand stack.");
        }

        _stack[_sp++] = value;
    }

    private void TakeWidth(bool present)
    {
        // Only the first operator that may carry a width can have one; later odd counts are not
        // treated as widths.
        if (_widthDone)
        {
            return;
        }

        _widthDone = true;
        if (!_widthSeen)
        {
            // Only the first width, from the first path operator, names the glyph's.
            _widthSeen = true;
            _width = present && _sp > 0 ? _stack[0] : null;
        }

        if (present && _sp > 0)
        {
            // Shifting the operands down drops the width and lets the operator read its own
            // operands from index 0.
            Array.Copy(_stack, 1, _stack, 0, _sp - 1);
            _sp--;
        }
    }

    private static double ReadOperand(ReadOnlySpan<byte> data, ref int pos)
    {
        int b0 = data[pos++];
        if (b0 == 28)
        {
            pos += 2;
            return BigEndian.I16(data, pos - 2);
        }

        if (b0 >= 32 && b0 <= 246)
        {
            // Single bytes 32..246 stand for -107..107, with 139 as zero.
            return b0 - 139;
        }

        if (b0 >= 247 && b0 <= 250)
        {
            // 247..250 with one more byte covers 108..1131: (247, 0) is 108 and (250, 255) is
            // 1131.
            return ((b0 - 247) * 256) + BigEndian.U8(data, pos++) + 108;
        }

        if (b0 >= 251 && b0 <= 254)
        {
            // 251..254 mirror the range above for -108..-1131.
            return -((b0 - 251) * 256) - BigEndian.U8(data, pos++) - 108;
        }

        // Byte 255 starts a 16.16 fixed value: 0x00018000 is 1.5.
        pos += 4;
        return BigEndian.I32(data, pos - 4) / 65536.0;
    }

    private void MoveTo(double dx, double dy)
    {
        _x += dx;
        _y += dy;
        _open = true;
        _segments.Add(0);
        // Segments hold absolute positions with the seac offset applied, so WriteSegments can make
        // them relative to any pen.
        _segments.Add(_x + _offsetX);
        _segments.Add(_y + _offsetY);
        _path?.AddRange([0, _x + _offsetX, _y + _offsetY]);
    }

    private void LineTo(double dx, double dy)
    {
        // The start point is recorded only once something is drawn from it, so a lone moveto never
        // widens the box.
        Include(_x, _y);
        _x += dx;
        _y += dy;
        Include(_x, _y);
        _segments.Add(1);
        _segments.Add(_x + _offsetX);
        _segments.Add(_y + _offsetY);
        _path?.AddRange([1, _x + _offsetX, _y + _offsetY]);
    }

    private void CurveTo(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        // Both handles are part of the bounding box, because the curve is
        // allowed to bulge past its endpoints.
        Include(_x, _y);
        // Each control point is relative to the previous one, not to the curve's start.
        double c1x = _x + dx1, c1y = _y + dy1;
        double c2x = c1x + dx2, c2y = c1y + dy2;
        _x = c2x + dx3;
        _y = c2y + dy3;
        Include(c1x, c1y);
        Include(c2x, c2y);
        Include(_x, _y);
        _segments.Add(2);
        _segments.Add(c1x + _offsetX);
        _segments.Add(c1y + _offsetY);
        _segments.Add(c2x + _offsetX);
        _segments.Add(c2y + _offsetY);
        _segments.Add(_x + _offsetX);
        _segments.Add(_y + _offsetY);
        _path?.AddRange([2, c1x + _offsetX, c1y + _offsetY, c2x + _offsetX, c2y + _offsetY, _x + _offsetX, _y + _offsetY]);
    }

    private void Include(double x, double y)
    {
        x += _offsetX;
        y += _offsetY;
        _hasPoints = true;
        _xMin = Math.Min(_xMin, x);
        _yMin = Math.Min(_yMin, y);
        _xMax = Math.Max(_xMax, x);
        _yMax = Math.Max(_yMax, y);
    }

    /// <summary>
    /// Rewrites a stem operator without its implied width, re-encoding the
    /// operands with the narrowest encodings that can hold them.
    ///
    /// A glyph with many stems can hold more operands than a Type 2 charstring
    /// allows one operator, so the rest are written as further operators
    /// rather than truncated.
    /// </summary>
    private void EmitStems(int op)
    {
        if (_segmentsOnly)
        {
            _sp = 0;
            return;
        }

        if (_sp <= MaxType2Args)
        {
            WriteArgs(0, _sp);
            WriteOperator(op);
        }
        else
        {
            // Stem edges are relative, so each chunk restates its first edge
            // from zero.
            int usable = _sp & ~1;
            double base_ = 0;
            // Each operator takes up to 48 operands, which is 24 stems.
            for (int start = 0; start < usable; start += MaxType2Args)
            {
                int end = Math.Min(start + MaxType2Args, usable);
                for (int i = start; i < end; i += 2)
                {
                    // Each chunk after the first becomes a new stem operator, which counts from
                    // zero, so its first edge is restated as an absolute position. For pairs (10,
                    // 20) and (5, 10), base_ reaches 30 and the second pair's first edge is
                    // written as 35.
                    double curr = base_ + _stack[i];
                    WriteNumber(i == start ? curr : _stack[i]);
                    WriteNumber(_stack[i + 1]);
                    base_ = curr + _stack[i + 1];
                }

                WriteOperator(op);
            }
        }

        _sp = 0;
    }

    /// <summary>
    /// Emits the pending path. When it fits one operator the original operands
    /// are kept; otherwise it is written out segment by segment.
    /// </summary>
    private void EmitPath(int op)
    {
        // A seac component's path is written from its segments once the
        // component has run.
        if (_segmentsOnly)
        {
            _sp = 0;
            return;
        }

        if (_sp <= MaxType2Args)
        {
            WriteArgs(0, _sp);
            WriteOperator(op);

            // The pen now stands where the path ended, so segments written
            // later are made relative to this point.
            _penX = _x;
            _penY = _y;
            // These segments are already written through the original operators and must not be
            // written again.
            _segments.Clear();
        }
        else
        {
            // Too many operands for one operator, so everything recorded since the pen last moved
            // is written as rmoveto, rlineto and rrcurveto.
            WriteSegments();
        }

        _sp = 0;
    }

    private void WriteSegments()
    {
        List<double> path = _segments;
        int i = 0;
        while (i < path.Count)
        {
            int kind = (int)path[i];
            if (kind == 2)
            {
                WriteNumber(path[i + 1] - _penX);
                WriteNumber(path[i + 2] - _penY);
                WriteNumber(path[i + 3] - path[i + 1]);
                WriteNumber(path[i + 4] - path[i + 2]);
                WriteNumber(path[i + 5] - path[i + 3]);
                WriteNumber(path[i + 6] - path[i + 4]);
                Put(8);
                _penX = path[i + 5];
                _penY = path[i + 6];
                i += 7;
            }
            else
            {
                WriteNumber(path[i + 1] - _penX);
                WriteNumber(path[i + 2] - _penY);
                // Tag 0 is written as rmoveto (21) and tag 1 as rlineto (5).
                Put((byte)(kind == 0 ? 21 : 5));
                _penX = path[i + 1];
                _penY = path[i + 2];
                i += 3;
            }
        }

        path.Clear();
    }

    private void Put(byte value)
    {
        _out.GetSpan(1)[0] = value;
        _out.Advance(1);
    }

    private void Put(ReadOnlySpan<byte> bytes) => _out.Write(bytes);

    private void WriteArgs(int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            WriteNumber(_stack[i]);
        }
    }

    /// <summary>
    /// Writes an operator, using the two-byte form for the escaped ones,
    /// which are numbered 1200 plus their second byte.
    /// </summary>
    private void WriteOperator(int op)
    {
        if (op >= 1200)
        {
            Put(12);
            Put((byte)(op - 1200));
        }
        else
        {
            Put((byte)op);
        }
    }

    /// <summary>
    /// Encodes a number as short as it can go. Hint positions are whole
    /// coordinates almost everywhere, so a position that is already integral
    /// costs at most three bytes instead of the five a fixed16.16 would.
    /// </summary>
    private void WriteNumber(double value)
    {
        double rounded = Math.Round(value);
        // A value within 1e-9 of a whole number in the 16-bit range takes an integer form.
        if (Math.Abs(value - rounded) < 1e-9 && rounded >= short.MinValue && rounded <= short.MaxValue)
        {
            int i = (int)rounded;
            if (i >= -107 && i <= 107)
            {
                Put((byte)(i + 139));
            }
            else if (i >= 108 && i <= 1131)
            {
                // 108..1131 fit two bytes: 500 becomes 392, written as 248 and 136.
                i -= 108;
                Put((byte)((i >> 8) + 247));
                Put((byte)i);
            }
            else if (i >= -1131 && i <= -108)
            {
                // The negative range mirrors it: -500 is written as 252 and 136.
                i = -i - 108;
                Put((byte)((i >> 8) + 251));
                Put((byte)i);
            }
            else
            {
                Put(28);
                Put((byte)(i >> 8));
                Put((byte)i);
            }
        }
        else
        {
            // Other values are clamped to the 16.16 range and scaled, so 1.5 is written as
            // 0x00018000.
            int fixed16 = (int)Math.Round(Math.Clamp(value, short.MinValue, short.MaxValue + 0.99998) * 65536);
            Put(255);
            Put((byte)(fixed16 >> 24));
            Put((byte)(fixed16 >> 16));
            Put((byte)(fixed16 >> 8));
            Put((byte)fixed16);
        }
    }
}

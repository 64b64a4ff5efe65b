using System.Buffers.Binary;
using Garrarix.Pdf.Extract.Encodings;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// Runs a Type 1 charstring and records the outline it traces, in the font program's
/// own units.
///
/// This is decoding, not transformation: the Type 1 language is a stack machine in
/// which a subroutine both draws and pushes the arguments of other subroutines, so the
/// charstring has to be executed before any coordinate can be transformed. The result
/// of running is a polygon. The transformation from the font matrix to the page is
/// left to the path machinery, which owns it for everything else.
///
/// Bounded: the stack is 64, calls nest to ten deep, and a program runs at most this
/// many operators. A glyph whose program is malformed is refused with an exception.
/// </summary>
internal sealed class Type1OutlineReader
{
    private const int MaxStack = 64; // the Type 1 interpreter's operand stack
    private const int MaxDepth = 10; // nested subroutine calls
    /// <summary>
    /// Counts operators across every subroutine and both glyphs of a seac, since only Outline
    /// resets the count.
    /// </summary>
    private const int MaxOps = 200_000;
    /// <summary>
    /// A flex gathers a reference point and then three points for each of its two curves; the
    /// reference point at index 0 is never drawn.
    /// </summary>
    private const int FlexPoints = 7;

    private readonly Type1FontProgram _program;
    private readonly double[] _stack = new double[MaxStack];
    private int _sp;
    private int _ops;
    private bool _ended; // endchar was seen
    private double _x, _y; // the current point

    // hsbw and sbw set the left side bearing and the start point; seac places the
    // accent relative to it.
    private double _sideBearing;

    // Inside a flex (othersubr 1 to othersubr 0) the moveto operators only set the
    // current point. Othersubr 2 collects each one as one of seven points, and
    // othersubr 0 draws them as two curves and pushes the end point for the pops that
    // follow.
    private bool _inFlex;
    private readonly List<(double X, double Y)> _flex = new(FlexPoints);

    // Operands pushed by an other subroutine, bound for the pop (12 17) operators that
    // follow a callothersubr.
    private readonly List<double> _other = [];

    /// <summary>
    /// Outline replaces this list on every call, so a list it returned earlier is not reused by
    /// later calls.
    /// </summary>
    private List<double> _path = [];
    private bool _inSeac;
    private double _offsetX, _offsetY; // placement of the glyph currently being run

    public Type1OutlineReader(Type1FontProgram program)
    {
        _program = program;
    }

    /// <summary>
    /// The outline of a glyph, in path form: a command (0 moveto, 1 lineto, 2 curve)
    /// followed by the points it takes.
    /// </summary>
    public List<double> Outline(int glyph)
    {
        // The unsigned comparison refuses negative numbers as well as ones past the end.
        if ((uint)glyph >= (uint)_program.GlyphCount)
        {
            throw new InvalidDataException($"A charstring refers to the missing glyph {glyph}.");
        }

        _path = [];
        _ops = 0;
        _inSeac = false;
        _offsetX = _offsetY = 0;
        RunGlyph(glyph);

        // Scaling runs after the whole glyph, seac accent included, so the seac offsets are scaled
        // too. Example: with Scale 0.5, a moveto recorded at (100, 40) becomes (50, 20).
        if (_program.Scale != 1.0)
        {
            for (var i = 0; i < _path.Count;)
            {
                // Commands 0 and 1 carry one point and command 2 three, so a moveto takes 3
                // entries and a curve 7; the command itself is never scaled.
                var points = _path[i] == 2d ? 3 : 1;
                for (var k = 1; k <= points * 2; k++)
                {
                    _path[i + k] *= _program.Scale;
                }

                i += 1 + points * 2;
            }
        }

        return _path;
    }

    // ------------------------------------------------------------------
    // the interpreter proper
    // ------------------------------------------------------------------

    private void RunGlyph(int glyph)
    {
        // Both seac parts run through here, so each starts from the origin with an empty stack;
        // _sideBearing and _ops carry over.
        _sp = 0;
        _x = _y = 0;
        _ended = false;
        _inFlex = false;
        _flex.Clear();
        _other.Clear();
        Run(_program.CharString(glyph), 0);
    }

    private void Run(ReadOnlySpan<byte> data, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new InvalidDataException("Charstring subroutines nest too deeply.");
        }

        var pos = 0;
        // _ended is checked at every level, so endchar inside a subroutine also stops every
        // caller.
        while (pos < data.Length && !_ended)
        {
            if (++_ops > MaxOps)
            {
                throw new InvalidDataException("A charstring runs too long.");
            }

            var b0 = data[pos++];
            switch (b0)
            {
                case >= 32:
                    Push(ReadOperand(data, b0, ref pos)); break;

                // the operators that only clear the stack
                case 1 or 3: _sp = 0; break; // hstem vstem
                case 4: Need(1); MoveTo(0, _stack[_sp - 1]); break; // vmoveto
                case 5: Need(2); LineTo(_stack[_sp - 2], _stack[_sp - 1]); break; // rlineto
                case 6: Need(1); LineTo(_stack[_sp - 1], 0); break; // hlineto
                case 7: Need(1); LineTo(0, _stack[_sp - 1]); break; // vlineto
                case 8: // rrcurveto
                    Need(6);
                    CurveTo(_stack[_sp - 6], _stack[_sp - 5], _stack[_sp - 4],
                        _stack[_sp - 3], _stack[_sp - 2], _stack[_sp - 1]);
                    break;
                case 9: _sp = 0; break; // closepath

                case 10: // callsubr
                    Need(1);
                    // Only the subroutine number is popped; the operands beneath it stay for the
                    // subroutine to use.
                    var subr = (int)_stack[--_sp];
                    var body = _program.Subr(subr)
                        ?? throw new InvalidDataException(
                            $"A charstring calls the missing subroutine {subr}.");
                    Run(body, depth + 1);
                    // Skips the stack clear below, so what a subroutine leaves on the stack stays
                    // for the caller.
                    continue;

                // Ends this subroutine only; the caller's loop goes on.
                case 11: return; // return

                case 13: // hsbw sbx wx
                    Need(2);
                    // The start point is (sbx, 0); the width wx is not used.
                    _sideBearing = _x = _stack[_sp - 2];
                    _y = 0;
                    _sp = 0;
                    break;

                case 14: _ended = true; _sp = 0; break; // endchar

                case 21: // rmoveto
                    Need(2);
                    MoveTo(_stack[_sp - 2], _stack[_sp - 1]);
                    break;

                case 22: Need(1); MoveTo(_stack[_sp - 1], 0); break; // hmoveto

                case 30: // vhcurveto
                    Need(4);
                    CurveTo(0, _stack[_sp - 4], _stack[_sp - 3], _stack[_sp - 2], _stack[_sp - 1], 0);
                    break;

                case 31: // hvcurveto
                    Need(4);
                    CurveTo(_stack[_sp - 4], 0, _stack[_sp - 3], _stack[_sp - 2], 0, _stack[_sp - 1]);
                    break;

                case 12:
                    if (pos >= data.Length)
                    {
                        throw new InvalidDataException("A charstring ends inside an operator.");
                    }

                    Escape(data[pos++]);
                    // Escape operators manage the stack themselves; div and pop leave a result on
                    // it, which the clear below would lose.
                    continue;

                default:
                    throw new InvalidDataException(
                        $"A charstring uses the unknown operator {b0}.");
            }

            // Each drawing operator consumes the whole stack, so operands below its arguments do
            // not reach the next operator.
            if (b0 is not (> 31 or 9 or 13 or 14) and not 10)
            {
                _sp = 0;
            }
        }
    }

    private void Escape(int op)
    {
        switch (op)
        {
            case 0 or 1 or 2: // dotsection vstem3 hstem3: hints only
                _sp = 0;
                break;

            case 6: // seac asb adx ady bchar achar
                Need(5);
                Seac(_stack[_sp - 5], _stack[_sp - 4], _stack[_sp - 3],
                    (int)_stack[_sp - 2], (int)_stack[_sp - 1]);
                break;

            case 7: // sbw sbx sby wx wy
                Need(4);
                _sideBearing = _x = _stack[_sp - 4];
                _y = _stack[_sp - 3];
                _sp = 0;
                break;

            case 12: // div
                Need(2);
                var denominator = _stack[--_sp]; // the top is the divisor, as in PostScript
                // Example: 300 100 div leaves 3. A zero divisor gives 0 rather than an infinity or
                // NaN.
                _stack[_sp - 1] = denominator == 0 ? 0 : _stack[_sp - 1] / denominator;
                break;

            case 16: // callothersubr n othersubr
                Need(2);
                // The stack holds the arguments, then n, then the other-subroutine number on top.
                var other = (int)_stack[--_sp];
                var n = (int)_stack[--_sp];
                if (n < 0 || n > _sp)
                {
                    throw new InvalidDataException(
                        "A charstring calls an other subroutine with too few operands.");
                }

                // The span points into _stack above _sp; CallOther reads it before anything is
                // pushed again.
                _sp -= n;
                CallOther(other, _stack.AsSpan(_sp, n));
                break;

            case 17: // pop: the operands an other subroutine pushed
                // A pop with nothing pending pushes 0 rather than failing.
                var popped = 0d;
                if (_other.Count > 0)
                {
                    popped = _other[^1];
                    _other.RemoveAt(_other.Count - 1);
                }

                Push(popped);
                break;

            case 33: _sp = 0; break; // setcurrentpoint

            default:
                throw new InvalidDataException(
                    $"A charstring uses the unknown operator 12 {op}.");
        }
    }

    private void CallOther(int other, ReadOnlySpan<double> args)
    {
        // Results the previous other subroutine left unpopped are dropped.
        _other.Clear();
        switch (other)
        {
            case 1: // the flex bracket: gather the seven points it joins up
                _inFlex = true;
                _flex.Clear();
                break;

            case 2: // an interior point: just a current point
                if (_inFlex)
                {
                    _flex.Add((_x, _y));
                }

                break;

            case 0: // end of flex: draw it, and push the current point
                _inFlex = false;
                // With fewer than seven points nothing is drawn, but the current point is still
                // pushed.
                if (_flex.Count >= FlexPoints)
                {
                    var p = _flex;
                    CurveAbsolute(p[1], p[2], p[3]);
                    CurveAbsolute(p[4], p[5], p[6]);
                }

                // y goes in first so that the first pop yields x and the second y.
                _other.Add(_y);
                _other.Add(_x);
                break;

            default:
                // Any other other-subroutine returns its arguments the way it was
                // called, in reverse, for the pops that follow.
                for (var i = args.Length - 1; i >= 0; i--)
                {
                    _other.Add(args[i]);
                }

                break;
        }
    }

    // ------------------------------------------------------------------
    // seac: one glyph standing over another
    // ------------------------------------------------------------------

    private void Seac(double asb, double adx, double ady, int baseCode, int accentCode)
    {
        if (_inSeac)
        {
            // seac reaching another seac is invalid and would recurse without limit.
            throw new InvalidDataException("A seac accent refers to another seac glyph.");
        }

        // The accent is moved by adx, measured from the base glyph's side bearing to
        // the accent's own (asb).
        var baseGlyph = StandardGlyph(baseCode);
        var accentGlyph = StandardGlyph(accentCode);
        // Example: the composite's hsbw gave a side bearing of 20, asb is 30 and adx 100, so the
        // accent is shifted 90 units right.
        var offset = adx + _sideBearing - asb;

        _inSeac = true;
        // Offsets are zero here, since seac cannot nest, so the base glyph is drawn unshifted.
        RunGlyph(baseGlyph);
        _offsetX = offset;
        _offsetY = ady;
        RunGlyph(accentGlyph);
        _offsetX = _offsetY = 0;
        _inSeac = false;

        // The program the seac sat in ends where it stood.
        _ended = true;
        _sp = 0;
    }

    private int StandardGlyph(int code)
    {
        // Codes are read under the standard encoding whatever the font's own encoding is. A result
        // of zero or below is refused, so a seac never draws glyph 0.
        var glyph = _program.GlyphForText(
            GlyphList.Decode(BaseEncoding.Standard, code));
        return glyph > 0
            ? glyph
            : throw new InvalidDataException(
                $"A seac accent refers to the character code {code}, which the font does not have.");
    }

    // ------------------------------------------------------------------
    // outline construction
    // ------------------------------------------------------------------

    private void MoveTo(double dx, double dy)
    {
        if (_inFlex)
        {
            // inside a flex a moveto only sets the current point
            _x += dx;
            _y += dy;
            return;
        }

        _x += dx;
        _y += dy;
        // The offset shifts only the recorded points; _x and _y stay in the glyph's own
        // coordinates.
        _path.AddRange(new[] { 0d, _x + _offsetX, _y + _offsetY });
    }

    private void LineTo(double dx, double dy)
    {
        _x += dx;
        _y += dy;
        _path.AddRange(new[] { 1d, _x + _offsetX, _y + _offsetY });
    }

    private void CurveTo(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        var x1 = _x + dx1;
        var y1 = _y + dy1;
        var x2 = x1 + dx2;
        var y2 = y1 + dy2;
        _x = x2 + dx3;
        _y = y2 + dy3;
        _path.AddRange(new[]
        {
            2d,
            x1 + _offsetX, y1 + _offsetY,
            x2 + _offsetX, y2 + _offsetY,
            _x + _offsetX, _y + _offsetY,
        });
    }

    private void CurveAbsolute((double X, double Y) c1, (double X, double Y) c2, (double X, double Y) end)
    {
        // Flex points are already absolute current points, so they are not added to _x and _y.
        _x = end.X;
        _y = end.Y;
        _path.AddRange(new[]
        {
            2d,
            c1.X + _offsetX, c1.Y + _offsetY,
            c2.X + _offsetX, c2.Y + _offsetY,
            _x + _offsetX, _y + _offsetY,
        });
    }

    private void Need(int count)
    {
        if (_sp < count)
        {
            throw new InvalidDataException("A charstring operator has too few operands.");
        }
    }

    private void Push(double value)
    {
        if (_sp >= MaxStack)
        {
            throw new InvalidDataException("A charstring overflows the operand stack.");
        }

        _stack[_sp++] = value;
    }

    // Type 1 charstrings code numbers in one byte (32 to 246), in two bytes (247 to
    // 254) or, behind 255, as four big-endian bytes.
    private static double ReadOperand(ReadOnlySpan<byte> data, int b0, ref int pos)
    {
        switch (b0)
        {
            case <= 246:
                // One byte: 32 to 246 give -107 to 107, with 139 as 0.
                return b0 - 139;
            case <= 250 when pos < data.Length:
                // Example: 247 followed by 0 gives 108, and 250 followed by 255 gives 1131.
                return (b0 - 247) * 256 + data[pos++] + 108;
            case <= 254 when pos < data.Length:
                // The negative mirror: 251 followed by 0 gives -108.
                return -(b0 - 251) * 256 - data[pos++] - 108;
            case 255 when pos + 4 <= data.Length:
            {
                pos += 4;
                // The four bytes form a signed 32-bit integer, not a fixed-point value.
                return BinaryPrimitives.ReadInt32BigEndian(data[(pos - 4)..]);
            }

            // Reached when a multi-byte number runs past the end of the data.
            default:
                throw new InvalidDataException("A charstring ends inside a number.");
        }
    }
}

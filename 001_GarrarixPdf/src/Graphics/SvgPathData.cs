using System.Globalization;

namespace Garrarix.Pdf.Graphics;

/// <summary>The SVG path data syntax (SVG 1.1, §8.3).</summary>
internal static class SvgPathData
{
    /// <summary>Parses; returns <see langword="null"/> when the data is malformed, with the reason in <paramref name="error"/> (and the position).</summary>
    public static PdfPath? Parse(ReadOnlySpan<char> data, out string? error) => Parse(data, options: null, out error);

    public static PdfPath? Parse(ReadOnlySpan<char> data, PdfPathParseOptions? options, out string? error)
        => Run(data, options, partial: false, out error, out _);

    /// <summary>Parses what can be parsed: the segments from the start of <paramref name="data"/>, up to the first problem — a malformed token, a limit of the options — in <paramref name="error"/> ("<see langword="null"/> when the whole data was well formed"). A data longer than the options' length limit, or a path with more segments than their segment limit, returns <see langword="null"/>; anything else returns a possibly empty path. <paramref name="overLimit"/> says whether what stopped parsing was a limit.</summary>
    public static PdfPath? ParsePartial(ReadOnlySpan<char> data, PdfPathParseOptions? options, out string? error, out bool overLimit)
        => Run(data, options, partial: true, out error, out overLimit);

    private static PdfPath? Run(ReadOnlySpan<char> data, PdfPathParseOptions? options, bool partial, out string? error, out bool overLimit)
    {
        options?.Validate();
        overLimit = false;
        var maxSegments = options?.MaxSegments ?? int.MaxValue;
        // The length limit is checked before any parsing. It returns null in partial mode too,
        // with the error placed at position maxLength.
        if (options?.MaxLength is { } maxLength && data.Length > maxLength)
        {
            error = string.Create(CultureInfo.InvariantCulture, $"Invalid path data at position {maxLength}: the data is longer than the limit of {maxLength} characters.");
            overLimit = true;
            return null;
        }
        var reader = new Reader(data);
        reader.SkipSeparators();
        var builder = new PdfPathBuilder();
        error = null;
        // Data made only of separators is an empty path, and error stays null.
        if (reader.AtEnd) return PdfPath.Empty;
        char command = '\0';
        var first = true;
        while (true)
        {
            reader.SkipSeparators();
            if (reader.AtEnd) break;
            var next = reader.Peek();
            if (IsCommand(next)) { command = next; reader.Advance(); }
            else
            {
                // Repeated parameters: the command repeats (M/m → L/l for the extra pairs).
                if (command == '\0' || command is 'Z' or 'z' || !reader.StartsNumber())
                {
                    error = $"Invalid path data at position {reader.Position}: expected a command letter, found '{next}'.";
                    return partial ? builder.ToPath() : null;
                }
                // After the first pair of a moveto, further pairs draw lines. For example, "M1 2 3
                // 4" is a move to (1,2) and then a line to (3,4).
                if (command == 'M') command = 'L';
                else if (command == 'm') command = 'l';
            }
            // Nothing has been built yet, so partial mode returns the empty path.
            if (first && command is not ('M' or 'm')) { error = "Invalid path data: it must begin with a moveto (M or m)."; return partial ? PdfPath.Empty : null; }
            first = false;
            // Taken before the parameters are read, so range and segment errors point at where
            // this command's parameters begin.
            var position = reader.Position;
            // The PDF builder refuses coordinates (and the results of arcs, or relative steps) beyond ±1e12;
            // that becomes an error, not an exception.
            try { if (!Execute(command, ref reader, builder, out error)) return partial ? builder.ToPath() : null; }
            catch (ArgumentOutOfRangeException e)
            {
                // The limit is formatted with "0", so it reads as 1000000000000 and not in
                // exponent form.
                error = string.Create(CultureInfo.InvariantCulture, $"Invalid path data at position {position}: a value is out of range ({e.ActualValue}); coordinates must stay within ±{1e12:0}.");
                return partial ? builder.ToPath() : null;
            }
            // The limit is checked only after a whole command, and exceeding it returns null even
            // in partial mode. With a limit of 10, the command that makes the 11th segment
            // discards the whole path.
            if (builder.SegmentCount > maxSegments)
            {
                error = string.Create(CultureInfo.InvariantCulture, $"Invalid path data at position {position}: the path has more than the limit of {maxSegments} segments.");
                overLimit = true;
                return null;
            }
        }
        return builder.ToPath();
    }

    private static bool Execute(char command, ref Reader r, PdfPathBuilder b, out string? error)
    {
        error = null;
        var relative = char.IsLower(command);
        // Read once before the parameters. A relative command's offsets all use the point where
        // the command started, not each other.
        var current = relative ? b.CurrentPoint : PdfPoint.Origin;
        switch (char.ToUpperInvariant(command))
        {
            case 'Z': b.Close(); return true;
            case 'M':
                if (!r.Pair(out var mx, out var my, ref error)) return false;
                b.MoveTo(current.X + mx, current.Y + my);
                return true;
            case 'L':
                if (!r.Pair(out var lx, out var ly, ref error)) return false;
                b.LineTo(current.X + lx, current.Y + ly);
                return true;
            case 'H':
                if (!r.Number(out var hx, ref error)) return false;
                // H and V move along one axis only, so only that coordinate of the current point
                // is added.
                b.HorizontalLineTo((relative ? b.CurrentPoint.X : 0) + hx);
                return true;
            case 'V':
                if (!r.Number(out var vy, ref error)) return false;
                b.VerticalLineTo((relative ? b.CurrentPoint.Y : 0) + vy);
                return true;
            case 'C':
                if (!r.Pair(out var x1, out var y1, ref error) || !r.Pair(out var x2, out var y2, ref error) || !r.Pair(out var cx, out var cy, ref error)) return false;
                b.CubicTo(current.X + x1, current.Y + y1, current.X + x2, current.Y + y2, current.X + cx, current.Y + cy);
                return true;
            case 'S':
                if (!r.Pair(out x2, out y2, ref error) || !r.Pair(out cx, out cy, ref error)) return false;
                b.SmoothCubicTo(current.X + x2, current.Y + y2, current.X + cx, current.Y + cy);
                return true;
            case 'Q':
                if (!r.Pair(out x1, out y1, ref error) || !r.Pair(out cx, out cy, ref error)) return false;
                b.QuadTo(current.X + x1, current.Y + y1, current.X + cx, current.Y + cy);
                return true;
            case 'T':
                if (!r.Pair(out cx, out cy, ref error)) return false;
                b.SmoothQuadTo(current.X + cx, current.Y + cy);
                return true;
            case 'A':
                if (!r.Number(out var rx, ref error) || !r.Number(out var ry, ref error) || !r.Number(out var angle, ref error)
                    || !r.Flag(out var largeArc, ref error) || !r.Flag(out var sweep, ref error) || !r.Pair(out cx, out cy, ref error)) return false;
                // The radii and the rotation are never offset. Only the end point is relative.
                b.ArcTo(rx, ry, angle, largeArc, sweep, current.X + cx, current.Y + cy);
                return true;
        }
        return false; // IsCommand already filtered these out
    }

    private static bool IsCommand(char c) => c is 'M' or 'm' or 'Z' or 'z' or 'L' or 'l' or 'H' or 'h' or 'V' or 'v'
        or 'C' or 'c' or 'Q' or 'q' or 'T' or 't' or 'S' or 's' or 'A' or 'a';

    /// <summary>A scanner for SVG number lists: separators (spaces, tab, LF, FF, CR, comma), numbers with a sign, a decimal point and an exponent.</summary>
    private ref struct Reader(ReadOnlySpan<char> data)
    {
        private readonly ReadOnlySpan<char> _data = data;
        public int Position { readonly get; private set; } = 0;
        public readonly bool AtEnd => Position >= _data.Length;
        public readonly char Peek() => _data[Position];
        public void Advance() => Position++;

        public void SkipSeparators()
        {
            while (Position < _data.Length && _data[Position] is (' ' or ',' or '\t' or '\n' or '\r' or '\f'))
                Position++;
        }

        public readonly bool StartsNumber() => Position < _data.Length && (char.IsAsciiDigit(_data[Position]) || _data[Position] is '+' or '-' or '.');

        public bool Pair(out double x, out double y, ref string? error)
        {
            // Assigned first because Number(out x) may fail and short-circuit before y is written.
            y = 0;
            return Number(out x, ref error) && Number(out y, ref error);
        }

        public bool Flag(out bool value, ref string? error)
        {
            // The arc flags are a single '0' or '1', possibly crushed against the next number.
            SkipSeparators();
            // Exactly one character is consumed, so flags may touch the following number. For
            // example, after "A5 5 0 " the text "1110 10" reads as the flags 1 and 1 with the end
            // point (10, 10).
            if (Position < _data.Length && _data[Position] is '0' or '1')
            {
                value = _data[Position++] == '1';
                return true;
            }
            value = false;
            error = $"Invalid path data at position {Position}: expected an arc flag (0 or 1).";
            return false;
        }

        public bool Number(out double value, ref string? error)
        {
            SkipSeparators();
            var start = Position;
            // Counts the digits in both the integer and the fractional parts. A lone sign or "."
            // therefore has none and fails.
            var mantissaDigits = 0;
            // sign
            if (Position < _data.Length && _data[Position] is '+' or '-') Position++;
            // integer part
            while (Position < _data.Length && char.IsAsciiDigit(_data[Position])) { Position++; mantissaDigits++; }
            // fractional part
            if (Position < _data.Length && _data[Position] == '.')
            {
                Position++;
                while (Position < _data.Length && char.IsAsciiDigit(_data[Position])) { Position++; mantissaDigits++; }
            }
            // exponent — kept only when it is well formed.
            if (mantissaDigits > 0 && Position < _data.Length && _data[Position] is 'E' or 'e')
            {
                var next = Position + 1;
                if (next < _data.Length && _data[next] is '+' or '-') next++;
                if (next < _data.Length && char.IsAsciiDigit(_data[next]))
                {
                    while (next < _data.Length && char.IsAsciiDigit(_data[next])) next++;
                    Position = next;
                }
            }
            // TryParse can yield infinity for input such as "1e400", so IsFinite refuses it here
            // as a malformed number.
            if (mantissaDigits == 0 || !double.TryParse(_data.Slice(start, Position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
            {
                value = 0;
                error = $"Invalid path data at position {start}: expected a number.";
                return false;
            }
            return true;
        }
    }
}

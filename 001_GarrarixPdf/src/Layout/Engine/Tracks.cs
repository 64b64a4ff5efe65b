namespace Garrarix.Pdf.Layout.Engine;

using System.Globalization;

/// <summary>One track: as much room as its content needs, a fixed size, or a share of what is left.</summary>
internal readonly record struct Track(TrackKind Kind, double Value)
{
    /// <summary>A track that takes the given share of what is left.</summary>
    public static Track Fr(double share) => new(TrackKind.Fraction, share);
}

/// <summary>The tracks of the columns of a table, written the way CSS grid tracks are written.</summary>
internal static partial class Tracks
{
    /// <summary>The most columns a table may have.</summary>
    public const int MaxTracks = 1000;

    /// <summary>The largest value a track may hold.</summary>
    public const double MaxTrackValue = 1_000_000d;

    /// <summary>Splits the free room into a lead before the first track and a gap between the tracks.</summary>
    public static (double Lead, double Gap) Distribute(GridDistribution distribution, double free, int count) =>
        free <= 1e-6d || count <= 0
            ? (0d, 0d)
            : distribution switch
            {
                GridDistribution.Center => (free / 2, 0d),
                GridDistribution.End => (free, 0d),
                GridDistribution.SpaceBetween => count > 1 ? (0d, free / (count - 1)) : (0d, 0d),
                GridDistribution.SpaceAround => (free / count / 2, free / count),
                GridDistribution.SpaceEvenly => (free / (count + 1), free / (count + 1)),
                _ => (0d, 0d),
            };

    /// <summary>Parses tracks written CSS-style: any number of lengths, percentages, <c>auto</c> and <c>…fr</c>, together with <c>repeat(n, …)</c>.</summary>
    public static Track[] Parse(string tracks, string parameter)
    {
        ArgumentNullException.ThrowIfNull(tracks, parameter);

        var result = new List<Track>();
        var rest = tracks.AsSpan();
        // At the top level a ')' is not a list end, so it falls through and is reported as not
        // expected.
        ParseList(ref rest, result, tracks, parameter, nested: false);

        // Empty or all-whitespace input reaches here with no tracks.
        if (result.Count == 0)
            throw Invalid(tracks, parameter, "it holds no tracks");

        return [.. result];
    }

    private static void ParseList(ref ReadOnlySpan<char> rest, List<Track> result, string source, string parameter, bool nested)
    {
        while (true)
        {
            rest = rest.TrimStart();
            if (rest.IsEmpty)
            {
                if (nested)
                    throw Invalid(source, parameter, "a repeat( is not closed with )");
                return;
            }

            // Only a repeat's list ends at ')'. The caller steps past it.
            if (nested && rest[0] == ')')
                return;

            if (rest.StartsWith("repeat(".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                if (nested)
                    throw Invalid(source, parameter, "repeat( cannot be nested");

                rest = rest["repeat(".Length..];
                // The count is everything before the first comma. For example, "repeat(3, 1fr
                // 2fr)" gives count 3 and the list "1fr 2fr".
                var comma = rest.IndexOf(',');
                if (comma < 0)
                    throw Invalid(source, parameter, "repeat( needs a count and tracks, such as repeat(3, 1fr)");

                // NumberStyles.None allows digits only, so signs, decimals and group separators
                // fail. The surrounding spaces are trimmed first.
                if (!int.TryParse(rest[..comma].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 1 || count > MaxTracks)
                    throw Invalid(source, parameter, $"the count of a repeat( is a whole number from 1 to {MaxTracks}");

                rest = rest[(comma + 1)..];
                var inner = new List<Track>();
                // Returns with rest at the closing ')', which the next line skips. An unclosed
                // repeat throws inside instead.
                ParseList(ref rest, inner, source, parameter, nested: true);
                rest = rest[1..];

                if (inner.Count == 0)
                    throw Invalid(source, parameter, "a repeat( holds no tracks");

                // Checked before repeating, so that a repeat past the limit is rejected without building its tracks.
                if (result.Count + (long)inner.Count * count > MaxTracks)
                    throw Invalid(source, parameter, $"a table has at most {MaxTracks} columns");

                // Inner tracks are appended count times in order. For example, "28mm repeat(2, 1fr
                // auto)" gives 28mm 1fr auto 1fr auto.
                for (var i = 0; i < count; i++)
                    result.AddRange(inner);

                continue;
            }

            var end = 0;
            // A token stops at whitespace, a bracket or a comma, so "1fr)" stops before the ')'.
            while (end < rest.Length && !char.IsWhiteSpace(rest[end]) && rest[end] is not ('(' or ')' or ','))
                end++;

            // Reached only on a '(', ')' or ',' that no rule above consumes.
            if (end == 0)
                throw Invalid(source, parameter, $"'{rest[0]}' is not expected here");

            result.Add(ParseTrack(rest[..end], source, parameter));

            // Checked on every track, so that a long list fails as soon as it passes the limit.
            if (result.Count > MaxTracks)
                throw Invalid(source, parameter, $"a table has at most {MaxTracks} columns");

            rest = rest[end..];
        }
    }

    private static Track ParseTrack(ReadOnlySpan<char> token, string source, string parameter)
    {
        if (token.Equals("auto".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return new Track(TrackKind.Auto, 0d);

        // The fr suffix is cut before the number is read. "2.5fr" reads as 2.5 with no unit, while
        // "2mmfr" leaves mm and is refused.
        var fraction = token.EndsWith("fr".AsSpan(), StringComparison.OrdinalIgnoreCase);
        var number = fraction ? token[..^2] : token;
        Length parsed = default;
        ReadOnlySpan<char> unit = default;

        // Refuses an explicit sign, an unreadable length, a unit on a share, and em lengths.
        if (number.IsEmpty || number[0] is '+' or '-' || !Length.TryParse(number, out parsed, out unit) || fraction && !unit.IsEmpty || parsed.Unit == LengthUnit.Em)
        {
            // When a unit was read and the text before it is a plain number, the message names
            // just that unit.
            var shown = !unit.IsEmpty && double.TryParse(
                number[..^unit.Length],
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out _)
                    ? $"'{unit}' in '{token}' is not a unit; use pt, mm, cm, in, % or fr"
                    : $"'{token}' is not a track; use a length such as 28mm, a percentage, a share such as 1fr, or auto";
            throw Invalid(source, parameter, shown);
        }

        // A percentage keeps its number as written: 25% holds 25, and AutoOverflows takes it as
        // width * 25 / 100.
        var kind = fraction ? TrackKind.Fraction : parsed.Unit == LengthUnit.Percent ? TrackKind.Percent : TrackKind.Fixed;
        var value = parsed.Value;

        // A value that is not finite, or far past any real width, is refused rather than passed on to the layout.
        if (!double.IsFinite(value) || value > MaxTrackValue)
            throw Invalid(source, parameter, $"'{token}' is too large; a track is at most {MaxTrackValue:0} pt, percent or fr");

        // Signs are refused above, so only a zero share such as 0fr reaches this check.
        if (kind == TrackKind.Fraction && value <= 0)
            throw Invalid(source, parameter, $"the share '{token}' must be more than 0fr");

        return new Track(kind, value);
    }

    private static ArgumentException Invalid(string source, string parameter, string why) =>
        new($"The column tracks \"{source}\" are not valid: {why}. Write them like CSS grid tracks, such as \"28mm 3fr 1fr\" or \"repeat(12, 1fr)\".", parameter);

    /// <summary>Resolves what each track is worth on a box that is <paramref name="width"/> wide.</summary>
    public static double Resolve(ReadOnlySpan<Track> tracks, double width, double gap, ReadOnlySpan<double> natural, Span<double> widths) =>
        Resolve(tracks, width, gap, natural, default, widths);

    /// <summary>Whether the auto tracks need more room than the fixed and percentage tracks leave over.</summary>
    public static bool AutoOverflows(ReadOnlySpan<Track> tracks, double width, double gap, ReadOnlySpan<double> natural)
    {
        var n = tracks.Length;
        // Gaps sit only between tracks, so 4 tracks with a 6 pt gap use 18 pt. A single track or
        // no track uses none.
        var used = gap * Math.Max(0, n - 1);
        var shares = 0d;

        for (var i = 0; i < n; i++)
            switch (tracks[i].Kind)
            {
                case TrackKind.Fixed:
                    used += tracks[i].Value;
                    break;
                case TrackKind.Percent:
                    used += width * tracks[i].Value / 100d;
                    break;
                // Only auto tracks count their natural width. Fraction tracks take what is left
                // and add nothing. natural needs an entry for every track.
                case TrackKind.Auto:
                    shares += natural[i];
                    break;
            }

        // True only when the fixed and percentage tracks fit, with 1e-6 slack for rounding, and
        // auto needs more than remains. Width 500, used 300 and auto 250 gives true. If used
        // exceeds the width, the result is false.
        return used <= width + 1e-6d && shares > width - used;
    }
}

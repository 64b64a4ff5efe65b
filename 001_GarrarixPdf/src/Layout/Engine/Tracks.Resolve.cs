namespace Garrarix.Pdf.Layout.Engine;

internal static partial class Tracks
{
    /// <summary>
    /// Resolves what each track is worth on a box that is <paramref name="width"/> wide, shrinking the auto tracks
    /// toward their <paramref name="minimum"/> widths when their natural widths do not fit.
    /// </summary>
    /// <returns>0 when the fixed and percentage tracks fit; otherwise the room they need.</returns>
    public static double Resolve(ReadOnlySpan<Track> tracks, double width, double gap, ReadOnlySpan<double> natural, ReadOnlySpan<double> minimum, Span<double> widths)
    {
        var n = tracks.Length;
        var used = gap * Math.Max(0, n - 1);
        double autoNatural = 0d, autoMinimum = 0d, shares = 0d;

        for (var i = 0; i < n; i++)
            switch (tracks[i].Kind)
            {
                case TrackKind.Fixed or TrackKind.Length:
                    widths[i] = tracks[i].Value;
                    used += widths[i];
                    break;
                case TrackKind.Percent:
                    widths[i] = width * tracks[i].Value / 100d;
                    used += widths[i];
                    break;
                case TrackKind.Auto:
                    autoNatural += natural[i];
                    autoMinimum += minimum.IsEmpty ? 0d : Math.Min(minimum[i], natural[i]);
                    break;
                case TrackKind.Fraction:
                    shares += tracks[i].Value;
                    break;
            }

        // The fixed and percentage tracks alone are wider than the box: nothing is left to give.
        if (used > width + 1e-6d)
            return used;

        var left = width - used;

        // The auto tracks take their natural widths when they fit. Otherwise each keeps its minimum and the room
        // above the minimums is shared in proportion to what each track would still like to have.
        var autoScale = 1d;
        if (autoNatural > left)
            autoScale = autoNatural - autoMinimum > 1e-9d ? Math.Max(0d, left - autoMinimum) / (autoNatural - autoMinimum) : 0d;

        var autoUsed = 0d;
        for (var i = 0; i < n; i++)
        {
            if (tracks[i].Kind != TrackKind.Auto) continue;
            var floor = minimum.IsEmpty ? 0d : Math.Min(minimum[i], natural[i]);
            widths[i] = autoNatural > left ? floor + (natural[i] - floor) * autoScale : natural[i];
            autoUsed += widths[i];
        }

        // The fraction tracks share whatever the auto tracks leave.
        var rest = Math.Max(0d, left - autoUsed);
        for (var i = 0; i < n; i++)
            if (tracks[i].Kind == TrackKind.Fraction)
                widths[i] = shares > 0d ? rest * tracks[i].Value / shares : 0d;

        return 0d;
    }
}

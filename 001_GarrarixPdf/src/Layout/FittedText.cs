using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>How far a row of text may be shrunk to fit its room.</summary>
/// <param name="Minimum">The smallest size, in points, the text is shrunk to.</param>
/// <param name="Slack">Room, in points, held back from the space before the text is fitted.</param>
internal sealed record TextShrink(double Minimum, double Slack = 0)
{
    /// <summary>The step, in points, a shrunk size is rounded down to.</summary>
    internal const double Step = 0.05;

    /// <summary>The size text measured <paramref name="width"/> wide at <paramref name="size"/> is set at to fit
    /// <paramref name="room"/>; <paramref name="size"/> while it fits, and never less than <see cref="Minimum"/>
    /// unless <paramref name="size"/> is.</summary>
    internal double Fit(double size, double width, double room)
    {
        double available = room - Slack;
        // A zero or negative width returns early, so the division below never divides by zero.
        if (width <= available + 1e-09 || width <= 0)
        {
            return size;
        }

        // Example: size 12, width 100 and available 93 give 11.16, which rounds down to 11.15.
        // Negative room counts as zero.
        double fitted = Math.Floor(size * Math.Max(0, available) / width / Step) * Step;
        // With Minimum 6 and size 12, a fitted 4 comes back as 6, and the text stands wider than
        // the room. If Minimum is 14 and size is 12, the floor drops to 12, so the text is never
        // enlarged.
        return Math.Min(size, Math.Max(Math.Min(Minimum, size), fitted));
    }
}

/// <summary>How a row of text is measured to stand in its room.</summary>
/// <param name="Size">The size the row is measured at.</param>
/// <param name="Room">How much width there is, in points.</param>
/// <param name="Width">How wide the row stands at <see cref="Size"/>.</param>
internal sealed record TextFitting(double Size, double Room, double Width)
{
    /// <summary>Whether the row stands wider than its room, by more than a millionth of a point.</summary>
    internal bool Cut => Width > Room + 1e-06;
}

/// <summary>
/// Only a ContentBuilder can shrink text. Any other content gets the text at the given size, and
/// the shrink is ignored.
/// </summary>
internal static class FittedText
{
    /// <summary>This with <paramref name="text"/> shrunk by <paramref name="shrink"/> to fit, where the content
    /// is built by the engine; plain text at <paramref name="size"/> otherwise.</summary>
    internal static IContent ShrunkText(this IContent content, string text, double size,
        TextShrink? shrink, Align? align = null, bool bold = false, PdfColor? color = null, int? maxLines = 1)
        => content is ContentBuilder builder
            ? builder.AddShrunkText(text, size, shrink, align, bold, color, maxLines)
            : content.Text(text, (Length)size, align, bold, color: color, maxLines: maxLines);
}

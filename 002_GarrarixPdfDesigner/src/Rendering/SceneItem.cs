using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>One glyph of text after font substitution: a unit-scale glyph plus the combined page transform.</summary>
public sealed record SceneGlyph(string Text,
    Matrix Transform,
    double Advance)
{
    /// <summary>The glyph's outline bounds in device space (for the mark overlay).</summary>
    public Rect Bounds
    {
        // The bounds are recomputed on every read and never stored.
        get
        {
            // Transforming all four corners is needed because the transform may rotate, skew or
            // flip the glyph, so any corner can become the extreme one. The box spans x from 0 to
            // Advance and y from -0.22 to 0.9 in unit glyph space. For example, a pure scale of 10
            // with Advance 0.5 gives a box 5 wide and 11.2 tall.
            var corners = new[]
            {
                Transform.Transform(new Point(0.0, -0.22)),
                Transform.Transform(new Point(Advance, -0.22)),
                Transform.Transform(new Point(0.0, 0.9)),
                Transform.Transform(new Point(Advance, 0.9)),
            };
            // Every start value is replaced, because the loop always sees four corners.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var point in corners)
            {
                minX = System.Math.Min(minX, point.X); minY = System.Math.Min(minY, point.Y);
                maxX = System.Math.Max(maxX, point.X); maxY = System.Math.Max(maxY, point.Y);
            }
            // Width and height cannot be negative here, since each max is taken over the same
            // points as its min.
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
    }
}

/// <summary>A click-to-select target: its kind, page-space bounds, and a short label for the status bar.</summary>
public sealed record DesignMark(DesignMarkKind Kind,
    Rect Bounds,
    string Label);

/// <summary>One extracted paint operation.</summary>
public abstract class SceneItem
{
    /// <summary>
    /// A private protected constructor means only this assembly can add item kinds, so code that
    /// switches over them sees a closed set.
    /// </summary>
    private protected SceneItem() {}
}

/// <summary>Fill the path's interior under the given transform.</summary>
public sealed class FillItem : SceneItem
{
    public FillItem(ScenePath path, Matrix transform, SceneBrush brush, bool evenOdd)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        System.ArgumentNullException.ThrowIfNull(brush);
        Path = path;
        Transform = transform;
        Brush = brush;
        EvenOdd = evenOdd;
    }

    public ScenePath Path { get; }
    public Matrix Transform { get; }
    public SceneBrush Brush { get; }
    public bool EvenOdd { get; }
}

/// <summary>Stroke the path's outline. The pen widths are in user space, so they scale with <see cref="Transform"/>.</summary>
public sealed class StrokeItem : SceneItem
{
    public StrokeItem(ScenePath path, Matrix transform, SceneBrush brush, ScenePen pen)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        System.ArgumentNullException.ThrowIfNull(brush);
        System.ArgumentNullException.ThrowIfNull(pen);
        Path = path;
        Transform = transform;
        Brush = brush;
        Pen = pen;
    }

    public ScenePath Path { get; }
    public Matrix Transform { get; }
    public SceneBrush Brush { get; }
    public ScenePen Pen { get; }
}

/// <summary>
/// An image XObject, as its still-encoded source bytes with the unit-square transform. Decoding is deferred to
/// first draw and cached.
/// </summary>
public sealed class ImageItem : SceneItem
{
    /// <summary>
    /// Data is a struct, so it needs no null check, and empty data is accepted here.
    /// </summary>
    public ImageItem(System.ReadOnlyMemory<byte> data, Matrix transform, double opacity)
    {
        Data = data;
        Transform = transform;
        Opacity = opacity;
    }

    public System.ReadOnlyMemory<byte> Data { get; }
    public Matrix Transform { get; }
    public double Opacity { get; }

    /// <summary>The decoded image, cached for drawing.</summary>
    internal object? Cache { get; set; }
}

/// <summary>Draw a string in a substituted standard face.</summary>
public sealed class TextItem : SceneItem
{
    /// <summary>
    /// The font is a struct and so is not checked for null.
    /// </summary>
    public TextItem(string text, SubstituteFont font, Matrix transform, double advance, SceneBrush brush)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        System.ArgumentNullException.ThrowIfNull(brush);
        Text = text;
        Font = font;
        Transform = transform;
        Advance = advance;
        Brush = brush;
    }

    public string Text { get; }
    public SubstituteFont Font { get; }
    public Matrix Transform { get; }
    /// <summary>The text-space advance, for the text-object bounds.</summary>
    public double Advance { get; }
    public SceneBrush Brush { get; }

    /// <summary>A cached platform object for drawing the text.</summary>
    internal object? Cache { get; set; }
}

/// <summary>Intersect the clip with a path-shaped region; persists to the matching pop.</summary>
public sealed class PushClipItem : SceneItem
{
    public PushClipItem(ScenePath path, bool evenOdd)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        Path = path;
        EvenOdd = evenOdd;
    }

    public ScenePath Path { get; }
    public bool EvenOdd { get; }
}

/// <summary>Restore the clip saved by the matching push.</summary>
public sealed class PopClipItem : SceneItem
{
    private PopClipItem() {}

    /// <summary>
    /// A pop carries no data, so every pop is this one shared instance.
    /// </summary>
    public static PopClipItem Instance { get; } = new();
}

/// <summary>A substituted font: its family plus bold and italic flags.</summary>
public readonly record struct SubstituteFont(SubstituteFamily Family,
    bool Bold,
    bool Italic);

/// <summary>A self-contained graphics-state subset for stroking.</summary>
public sealed record ScenePen(double Width,
    PenLineCap Cap,
    PenLineJoin Join,
    double MiterLimit,
    IReadOnlyList<double> Dashes,
    double DashPhase);

/// <summary>A brush for filling or stroking scene items.</summary>
public abstract class SceneBrush
{
    /// <summary>
    /// The brush kinds form a closed set for the same reason as the scene items.
    /// </summary>
    private protected SceneBrush() {}

    /// <summary>The brush's cached platform object.</summary>
    internal object? Cache { get; set; }
}

public sealed class SolidSceneBrush : SceneBrush
{
    public SolidSceneBrush(Color color)
    {
        Color = color;
    }

    public Color Color { get; }
}

/// <summary>A gradient stop: its offset and color.</summary>
public readonly record struct SceneGradientStop(double Offset,
    Color Color);

public sealed class GradientSceneBrush : SceneBrush
{
    public GradientSceneBrush(bool radial,
        Point start,
        Point end,
        double startRadius,
        double endRadius,
        IReadOnlyList<SceneGradientStop> stops,
        Matrix transform)
    {
        // Stops is stored as given, so the caller must not change the list afterwards.
        System.ArgumentNullException.ThrowIfNull(stops);
        IsRadial = radial;
        Start = start;
        End = end;
        StartRadius = startRadius;
        EndRadius = endRadius;
        Stops = stops;
        Transform = transform;
    }

    /// <summary>A radial gradient; false is an axial one.</summary>
    public bool IsRadial { get; }
    public Point Start { get; }
    public Point End { get; }
    public double StartRadius { get; }
    public double EndRadius { get; }
    public IReadOnlyList<SceneGradientStop> Stops { get; }
    /// <summary>The gradient's own transform.</summary>
    public Matrix Transform { get; }
}

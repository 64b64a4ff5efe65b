namespace Garrarix.Pdf.Charts;

using System;
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

/// <summary>An annotation laid over a chart: a line, a shaded band, or a point.</summary>
public abstract class ChartAnnotation
{
    /// <summary>
    /// Only types derived in this assembly can subclass, so the annotation kinds stay fixed to
    /// line, band and point.
    /// </summary>
    private protected ChartAnnotation()
    {
    }

    /// <summary>The label drawn with the annotation, or <see langword="null"/>.</summary>
    public string? Label { get; init; }

    /// <summary>The annotation colour, or <see langword="null"/> for the theme grey.</summary>
    public PdfColor? Color { get; init; }

    /// <summary>Whether the annotation belongs to the secondary value axis.</summary>
    public bool SecondaryAxis { get; init; }
}

/// <summary>A horizontal line at a value.</summary>
public sealed class ReferenceLine : ChartAnnotation
{
    /// <summary>Creates a line at a value.</summary>
    /// <param name="value">The value the line is drawn at.</param>
    public ReferenceLine(double value) => Value = double.IsFinite(value)
        ? value
        : throw new ArgumentOutOfRangeException(nameof(value), value, "A reference line needs a finite value.");

    /// <summary>The value the line is drawn at.</summary>
    public double Value { get; }

    /// <summary>The dash pattern of the line.</summary>
    public IReadOnlyList<double>? Dash { get; init; }
}

/// <summary>A shaded band between two values.</summary>
public sealed class ReferenceBand : ChartAnnotation
{
    /// <summary>Creates a band between two values.</summary>
    /// <param name="from">One end of the band.</param>
    /// <param name="to">The other end of the band.</param>
    public ReferenceBand(double from, double to)
    {
        From = Math.Min(Check(from, nameof(from)), Check(to, nameof(to)));
        To = Math.Max(from, to);
        // An object initialiser runs after the constructor, so an Opacity set there replaces this
        // 0.15 default.
        Opacity = 0.15;
    }

    /// <summary>The lower end of the band.</summary>
    public double From { get; }

    /// <summary>The upper end of the band.</summary>
    public double To { get; }

    /// <summary>The fill opacity of the band.</summary>
    public double Opacity { get; init; }

    private static double Check(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "A reference band needs finite ends.");
        }
        return value;
    }
}

/// <summary>A single point highlighted on the chart.</summary>
public sealed class PointAnnotation : ChartAnnotation
{
    /// <summary>Creates a point annotation.</summary>
    /// <param name="category">The category index of the point.</param>
    /// <param name="value">The value of the point.</param>
    public PointAnnotation(int category, double value)
    {
        Category = category;
        // Category is stored as given, while a non-finite value throws.
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "A point annotation needs a finite value.");
        }
        Value = value;
    }

    /// <summary>The category index of the point.</summary>
    public int Category { get; }

    /// <summary>The value of the point.</summary>
    public double Value { get; }
}

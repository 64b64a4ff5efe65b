namespace Garrarix.Pdf.Charts;

using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

/// <summary>The appearance of one series, named by its index or its name.</summary>
public sealed record ChartSeriesStyle
{
    /// <summary>
    /// Every member is nullable, so a style can leave any appearance member unset.
    /// </summary>
    private readonly int? index;
    private readonly string? name;
    private readonly PdfColor? color;
    private readonly MarkerShape? marker;
    private readonly IReadOnlyList<double>? dash;
    private readonly double? lineWidth;

    /// <summary>The data series index, or <see langword="null"/> when <see cref="Name"/> is used.</summary>
    public int? Index
    {
        // Index and Name are set independently, and nothing here requires exactly one of them.
        get => index;
        init => index = value;
    }

    /// <summary>The series name, or <see langword="null"/> when <see cref="Index"/> is used.</summary>
    public string? Name
    {
        get => name;
        init => name = value;
    }

    /// <summary>The series colour.</summary>
    public PdfColor? Color
    {
        get => color;
        init => color = value;
    }

    /// <summary>The marker shape.</summary>
    public MarkerShape? Marker
    {
        get => marker;
        init => marker = value;
    }

    /// <summary>The dash pattern of a line series.</summary>
    public IReadOnlyList<double>? Dash
    {
        get => dash;
        // Record equality compares this list by reference, so two styles holding equal dash values
        // in different lists are not equal.
        init => dash = value;
    }

    /// <summary>The line width in points.</summary>
    public double? LineWidth
    {
        get => lineWidth;
        init => lineWidth = value;
    }
}

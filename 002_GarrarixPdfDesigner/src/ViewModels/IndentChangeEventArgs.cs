using System;
using Avalonia.Interactivity;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The indent the person moved, in points, and which marker moved.</summary>
public sealed class IndentChangeEventArgs(IndentMarker marker, double points) : EventArgs
{
    /// <summary>The marker that moved.</summary>
    public IndentMarker Marker { get; } = marker;

    /// <summary>The new indent, in points from the left edge of the text block.</summary>
    public double Points { get; } = points;
}

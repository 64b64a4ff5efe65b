namespace Garrarix.Pdf.Designer.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

/// <summary>
/// The current state of the selected paragraphs, handed to the panel rebuild.
/// </summary>
public sealed record ParagraphState(
    IReadOnlyList<SourcePosition> Targets,
    IReadOnlyDictionary<ParagraphMeasure, string> Values,
    IReadOnlySet<ParagraphMeasure> Mixed,
    MeasureUnit Unit)
{
    /// <summary>
    /// This property is not a constructor parameter, so it stays false unless set in an
    /// initializer. Record equality still compares it.
    /// </summary>
    public bool FirstLineFlush { get; init; }
}

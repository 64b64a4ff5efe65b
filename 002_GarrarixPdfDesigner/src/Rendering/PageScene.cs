using Garrarix.Pdf.Layout;
using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// A prepared, UI-neutral draw list for one laid-out PDF page. It preserves PDF
/// painter order (fills, strokes, images, text, and clips together).
/// Avalonia rendering is handled by <see cref="PagePainter"/>.
/// </summary>
public sealed class PageScene
{
  /// <summary>
  /// Only items and warnings are checked for null. Width and height are not validated.
  /// </summary>
  public PageScene(
    int number, double width, double height,
    IReadOnlyList<SceneItem> items,
    IReadOnlyList<string> warnings)
  {
    ArgumentNullException.ThrowIfNull(items);
    ArgumentNullException.ThrowIfNull(warnings);
    Number = number;
    Width = width;
    Height = height;
    Items = items;
    Warnings = warnings;
  }

  /// <summary>
  /// Text runs on the page with their bounds.
  /// </summary>
  public IReadOnlyList<SceneGlyph> Glyphs { get; init; } = [];

  /// <summary>
  /// Widget rectangles on the page.
  /// </summary>
  public IReadOnlyList<SceneWidget> Widgets { get; init; } = [];
  /// <summary>
  /// Unlike the other lists, marks can be replaced after construction. They are painted in list
  /// order, and an empty list skips mark painting.
  /// </summary>
  public IReadOnlyList<DesignMark> Marks { get; set; } = [];


  public int Number { get; }
  /// <summary>
  /// Width and height, in points, bound where badges may be placed.
  /// </summary>
  public double Width { get; }
  public double Height { get; }
  public IReadOnlyList<SceneItem> Items { get; }
  public IReadOnlyList<string> Warnings { get; }

  /// <summary>The master's content area in top-left point coordinates.</summary>
  public LayoutBox? ContentArea { get; init; }

  /// <summary>The name of the page's master.</summary>
  public string? MasterName { get; init; }
}

/// <summary>One component's widget rectangle, top-left point coordinates.</summary>
public sealed record SceneWidget(
  string Name,
  global::Avalonia.Rect Box);

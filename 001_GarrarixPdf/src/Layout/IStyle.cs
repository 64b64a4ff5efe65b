namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Graphics;

/// <summary>A collection of formatting options; each setter returns this instance, so calls can be chained.</summary>
public interface IStyle
{
  /// <summary>Sets the typeface content is laid out in.</summary>
  public IStyle Font(string family);

  /// <summary>Sets the size, in points, of the content's text.</summary>
  public IStyle Size(double points);

  /// <summary>Sets the size, in points or a length's other unit, of the content's text.</summary>
  public IStyle Size(Length length);

  /// <summary>Sets whether the content's text is laid out in bold.</summary>
  public IStyle Bold(bool bold = true);

  /// <summary>Sets whether the content's text is laid out in italics.</summary>
  public IStyle Italic(bool italic = true);

  /// <summary>Sets the colour the content's text is drawn in.</summary>
  public IStyle Color(PdfColor color);

  /// <summary>Sets the spacing between the content's lines, as a multiple of its text's size; 1 is single spacing, 1.5 one and a half lines and 2 double spacing.</summary>
  public IStyle LineHeight(double multiple);

  /// <summary>Sets the spacing between the content's lines as an absolute distance, in points or a length's other unit, independent of its size.</summary>
  public IStyle LineHeight(Length length);

  /// <summary>Sets how the content's lines sit across the block.</summary>
  public IStyle Align(Align align);

  /// <summary>Sets whether the content's text is underlined; true unless asked otherwise.</summary>
  public IStyle Underline(bool underline = true);

  /// <summary>Sets whether the content's text is struck through; true unless asked otherwise.</summary>
  public IStyle Strike(bool strike = true);

  /// <summary>Sets whether the content's words may be hyphenated where a line runs out of room; true unless asked otherwise.</summary>
  public IStyle Hyphenate(bool hyphenate = true);

  /// <summary>Sets the text's language, a BCP 47 tag.</summary>
  public IStyle Lang(string language);

  /// <summary>Sets the text's writing direction.</summary>
  public IStyle Direction(Direction direction);

  /// <summary>Sets the text's writing mode.</summary>
  public IStyle WritingMode(WritingMode mode);

  /// <summary>Sets how the characters of the block's text are oriented within a vertical line.</summary>
  public IStyle TextOrientation(TextOrientation orientation);

  /// <summary>Sets whether runs of the block's text are combined upright within a vertical line.</summary>
  public IStyle CombineUpright(bool combine = true);

  /// <summary>Sets the space left above the block, in points.</summary>
  public IStyle SpaceBefore(double points);

  /// <summary>Sets the space left below the block, in points.</summary>
  public IStyle SpaceAfter(double points);

  /// <summary>Sets the space left above the block, in points or a length's other unit.</summary>
  public IStyle SpaceBefore(Length length);

  /// <summary>Sets the indent of the block's text, in points; positive indents to the right, negative outdents to the left.</summary>
  public IStyle TextIndent(double points, bool first = false);

  /// <summary>Sets the indent of the block's text, in points or a length's other unit; positive indents to the right, negative outdents to the left.</summary>
  public IStyle TextIndent(Length length, bool first = false);

  /// <summary>Sets the space left below the block, in points or a length's other unit.</summary>
  public IStyle SpaceAfter(Length length);

  /// <summary>Sets the distance, in points, between the text and the block's edges on all four sides.</summary>
  public IStyle Padding(double points);

  /// <summary>Sets the distance, in points or a length's other unit, between the text and the block's edges on all four sides.</summary>
  public IStyle Padding(Length length);

  /// <summary>Sets the distance between the content and the block's top edge, in points or a length's other unit.</summary>
  public IStyle PaddingTop(Length length) => throw new NotSupportedException(GetType().Name + " does not support padding per side.");

  /// <summary>Sets the distance between the content and the block's right edge, in points or a length's other unit.</summary>
  public IStyle PaddingRight(Length length) => throw new NotSupportedException(GetType().Name + " does not support padding per side.");

  /// <summary>Sets the distance between the content and the block's bottom edge, in points or a length's other unit.</summary>
  public IStyle PaddingBottom(Length length) => throw new NotSupportedException(GetType().Name + " does not support padding per side.");

  /// <summary>Sets the distance between the content and the block's left edge, in points or a length's other unit.</summary>
  public IStyle PaddingLeft(Length length) => throw new NotSupportedException(GetType().Name + " does not support padding per side.");

  /// <summary>Sets the block's left margin, in points or a length's other unit.</summary>
  public IStyle MarginLeft(Length length) => throw new NotSupportedException(GetType().Name + " does not support margins.");

  /// <summary>Sets the block's right margin, in points or a length's other unit.</summary>
  public IStyle MarginRight(Length length) => throw new NotSupportedException(GetType().Name + " does not support margins.");

  /// <summary>Sets the block's minimum height, in points or a length's other unit.</summary>
  public IStyle MinHeight(Length length) => throw new NotSupportedException(GetType().Name + " does not support a minimum height.");

  /// <summary>Sets the colour the block's background is filled with.</summary>
  public IStyle Fill(PdfColor color);

  /// <summary>Sets the line the block's edges are outlined with, its width in points and its colour.</summary>
  public IStyle Stroke(double width, PdfColor color);

  /// <summary>Sets the radius, in points, the block's corners are rounded with.</summary>
  public IStyle Radius(double points);

  /// <summary>Sets each corner's rounding, in points.</summary>
  /// <remarks>Throws <see cref="NotSupportedException"/> when the radii are different, rather than applying only some of them.</remarks>
  public IStyle Radius(double topLeft, double topRight, double bottomRight, double bottomLeft) => topLeft == topRight && topRight == bottomRight && bottomRight == bottomLeft ? Radius(topLeft) : throw new NotSupportedException(GetType().Name + " does not support a radius per corner.");

  /// <summary>Sets the corners' rounding from a <see cref="PdfCornerRadii"/>.</summary>
  /// <remarks>Throws <see cref="NotSupportedException"/> when the radii are elliptical ones, or different from one another.</remarks>
  public IStyle Radius(PdfCornerRadii radii) => radii.IsElliptical ? throw new NotSupportedException(GetType().Name + " does not support elliptical corners.") : Radius(radii.TopLeft, radii.TopRight, radii.BottomRight, radii.BottomLeft);

  /// <summary>Sets the line style the block's edges are outlined with.</summary>
  public IStyle BorderStyle(BorderStyle style) => style == default ? this : throw new NotSupportedException(GetType().Name + " does not support border styles other than solid.");

  /// <summary>Sets the line style one of the block's sides is outlined with.</summary>
  public IStyle BorderStyle(BoxSide side, BorderStyle style) => style == default ? this : throw new NotSupportedException(GetType().Name + " does not support a border style per side.");

  /// <summary>Sets the line one of the block's sides is outlined with, its width in points and its colour.</summary>
  public IStyle StrokeSide(BoxSide side, double width, PdfColor color) => throw new NotSupportedException(GetType().Name + " does not support a border per side.");

  /// <summary>Sets the block's width, with an optional minimum and maximum.</summary>
  public IStyle BoxWidth(Length? width = null, Length? min = null, Length? max = null) => throw new NotSupportedException(GetType().Name + " does not support box widths.");

  /// <summary>Sets a drawing that may be behind the block's content, taking the place of its background colour.</summary>
  public IStyle Background(PdfBrush brush) => throw new NotSupportedException(GetType().Name + " does not support background brushes.");

  /// <summary>Sets the image drawn as the block's background, with how it is fitted, aligned and sized.</summary>
  public IStyle BackgroundImage(PdfImageXObject image, Fit fit = Fit.Stretch, Anchor align = Anchor.TopLeft, Length? width = null, Length? height = null, double dpi = 72) => throw new NotSupportedException(GetType().Name + " does not support background pictures.");

  /// <summary>Sets the minimum number of the block's lines left at the bottom of a page.</summary>
  public IStyle Orphans(int lines);

  /// <summary>Sets the minimum number of the block's lines carried to the top of a page.</summary>
  public IStyle Widows(int lines);

  /// <summary>Keeps the block on the same page as the next block.</summary>
  public IStyle KeepWithNext(bool keep = true);

  /// <summary>Sets the space in points between each pair of characters on the block's own lines.</summary>
  public IStyle LetterSpacing(double points);

  /// <summary>Sets the distance, in points, the text is raised above its baseline.</summary>
  public IStyle Rise(double points);

  /// <summary>Sets whether the text is drawn as superscript.</summary>
  public IStyle Superscript(bool superscript = true);

  /// <summary>Sets the font feature tags applied to the block's own text.</summary>
  public IStyle Features(params string[] tags);

  /// <summary>Sets the colour the block's text is highlighted with.</summary>
  public IStyle Highlight(PdfColor color) => throw new NotSupportedException(GetType().Name + " does not support highlighted text.");

  /// <summary>Sets the number of digits combined upright within a vertical line.</summary>
  public IStyle CombineDigits(int digits = 2) => throw new NotSupportedException(GetType().Name + " does not support combined digits.");
}

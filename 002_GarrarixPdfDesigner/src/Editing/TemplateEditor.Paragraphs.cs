using System.Globalization;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Paragraph styles: a text element is body text (0), a heading of level 1 to 6, a quote (a text
/// of the quote class) or a caption; the headings in document order make the chapters.
/// </summary>
public sealed partial class TemplateEditor
{
    /// <summary>The heading level of an <c>h1</c> to <c>h6</c>, or of a <c>heading</c> by its
    /// <c>level</c>; null for anything else.</summary>
    public static int? ParagraphLevelOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        string name = element.LocalName;
        if (name.Length == 2 && name[0] == 'h' && name[1] is >= '1' and <= '6')
        {
            return name[1] - '0';
        }

        return name == "heading"
            && int.TryParse(element.GetAttribute("level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
            && level is >= 1 and <= MaxHeadingLevel
                ? level
                : null;
    }

    /// <summary>The paragraph style number of an element: 0 for body text, the level for a
    /// heading, <see cref="QuoteStyle"/> and <see cref="CaptionStyle"/>; null when the element
    /// is not a paragraph.</summary>
    public static int? ParagraphStyleOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (ParagraphLevelOf(element) is { } level)
        {
            return level;
        }

        return element.LocalName switch
        {
            "text" when ClassTokens(element).Contains(QuoteClass, StringComparer.Ordinal) => QuoteStyle,
            "text" => 0,
            "caption" => CaptionStyle,
            _ => null,
        };
    }

    /// <summary>Whether the element at a position is a paragraph whose style can change.</summary>
    public bool CanSetParagraphStyle(SourcePosition position) =>
        ElementAt(position) is { } element && ParagraphStyleOf(element) is not null;

    /// <summary>
    /// Gives a paragraph another style: the element takes the style's name (<c>text</c>,
    /// <c>h1</c> to <c>h6</c> or <c>caption</c>), and a quote its class. Null when the paragraph
    /// has that style already or is no paragraph.
    /// </summary>
    public EditResult? SetParagraphStyle(SourcePosition position, int style)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(style);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(style, MaxParagraphStyle);
        if (ElementAt(position) is not { } element || ParagraphStyleOf(element) is not { } current || current == style)
        {
            return null;
        }

        string name = style switch
        {
            0 or QuoteStyle => "text",
            CaptionStyle => "caption",
            _ => "h" + style.ToString(CultureInfo.InvariantCulture),
        };
        EditResult? result = element.LocalName == name ? null : RenameElement(position, name);
        SourcePosition at = result?.Selection ?? position;
        // The quote class comes on for a quote and off for every other style; the other classes stay.
        if (ElementAt(at) is { } renamed)
        {
            List<string> tokens = ClassTokens(renamed).Where(t => t != QuoteClass).ToList();
            if (style == QuoteStyle)
            {
                tokens.Add(QuoteClass);
            }

            string classes = string.Join(' ', tokens);
            if ((renamed.GetAttribute("class") ?? string.Empty) != classes)
            {
                result = SetAttribute(at, "class", classes) ?? result;
            }
        }

        return result;
    }

    /// <summary>Every heading in document order, with its level.</summary>
    public IEnumerable<(AxtElement Element, int Level)> Headings()
    {
        if (Document.Root is not { } root)
        {
            yield break;
        }

        foreach (AxtElement element in root.Descendants())
        {
            if (ParagraphLevelOf(element) is { } level)
            {
                yield return (element, level);
            }
        }
    }
}

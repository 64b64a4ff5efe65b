using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Lists from the toolbar: a paragraph becomes a list of one item, a list takes another
/// marker, and a list goes back to paragraphs.</summary>
public sealed partial class TemplateEditor
{
    /// <summary>The list the element at a position is, or stands in; null outside a list.</summary>
    public AxtElement? ListOf(SourcePosition position)
    {
        for (AxtElement? element = ElementAt(position); element is not null; element = element.Parent as AxtElement)
        {
            if (element.LocalName == "list")
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Gives the list around the position the marker, or makes the paragraph there a list of one
    /// item with that marker. Null when the marker is there already or the element is neither.
    /// </summary>
    public EditResult? MakeList(SourcePosition position, string marker)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(marker);
        if (ListOf(position) is { } list)
        {
            return (list.GetAttribute("marker") ?? "disc") == marker
                ? null
                : SetAttribute(PositionOf(list), "marker", marker);
        }

        if (ElementAt(position) is not { LocalName: "text", Parent: AxtElement } paragraph || !IsWritable(paragraph)
            || RichTextOf(position) is not { } content)
        {
            return null;
        }

        var item = $"<item{Carry(paragraph, "item").Item1}>{content.ToMarkup()}</item>";
        var markup = $"<list marker=\"{System.Security.SecurityElement.Escape(marker)}\">\n{IndentStep(paragraph)}{item}\n</list>";
        var created = AxtElement.Parse(Reindent(markup, IndentOf(paragraph), NewlineOf()), Limits);
        return Apply("Make a list", position, () =>
        {
            paragraph.AddBeforeSelf(created);
            paragraph.Remove();
            return created.Elements("item").First();
        });
    }

    /// <summary>Turns the list around the position back into paragraphs, one for each item; null outside a list.</summary>
    public EditResult? RemoveList(SourcePosition position)
    {
        if (ListOf(position) is not { Parent: AxtElement } list)
        {
            return null;
        }

        var indent = IndentOf(list);
        var newline = NewlineOf();
        var paragraphs = list.Elements("item")
            .Select(item => RichTextOf(PositionOf(item)) is { } text ? "<text>" + text.ToMarkup() + "</text>" : "<text/>")
            .Select(markup => AxtElement.Parse(Reindent(markup, indent, newline), Limits))
            .ToList();
        return Apply("Remove the list", position, () =>
        {
            AxtNode parent = list.Parent!;
            foreach (var paragraph in paragraphs)
            {
                list.AddBeforeSelf(paragraph);
            }

            list.Remove();
            return paragraphs.FirstOrDefault() ?? parent;
        });
    }
}

using Avalonia;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Rendering;

// What turns a rendered page into the picture a designer recognizes: the placeholder
// displays where the generator writes the run's Stand-in, and the template's repetition
// and conditional marks found at their source positions. Chips cover placed characters
// only; a display the page did not draw yields nothing.
public static class DesignMarks
{
    /// <summary>
    /// The search stops once this many chips exist; a match split across lines adds several chips,
    /// so the total can end slightly above this limit.
    /// </summary>
    const int MaxChips = 2_000;

    public static IReadOnlyList<Rect> FindChips(IReadOnlyList<SceneGlyph> glyphs, IReadOnlySet<string> standIns)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentNullException.ThrowIfNull(standIns);

        if (glyphs.Count == 0 || standIns.Count == 0)
        {
            return [];
        }

        // owners[i] is the glyph that drew character i of the joined text, so a glyph with several
        // characters owns several entries and a glyph with empty text owns none.
        var text = new System.Text.StringBuilder(glyphs.Count);
        var owners = new List<int>(glyphs.Count);
        for (var g = 0; g < glyphs.Count; g++)
        {
            text.Append(glyphs[g].Text);
            for (var c = 0; c < glyphs[g].Text.Length; c++)
            {
                owners.Add(g);
            }
        }

        var read = text.ToString();
        var chips = new List<Rect>();
        // Each { is paired with the nearest } after it; on a miss the search resumes one past the
        // {, so in {a{b} the inner {b} can still match.
        for (var start = 0; chips.Count < MaxChips && (start = read.IndexOf('{', start)) >= 0;)
        {
            var end = read.IndexOf('}', start + 1);
            if (end < 0)
            {
                // With no } after this {, no later { can have one either, so the search ends.
                break;
            }

            if (standIns.Contains(read[start..(end + 1)]))
            {
                // The owners of the two braces bound the glyph range, which also takes in any
                // empty-text glyphs drawn between them.
                AddRun(glyphs, owners[start], owners[end], chips);
                start = end + 1;
            }
            else
            {
                start++;
            }
        }

        return chips;
    }

    public static IReadOnlyDictionary<int, List<DesignMark>> FindFrames(
        string templateSource,
        IPreviewSourceMap map)
    {
        ArgumentNullException.ThrowIfNull(templateSource);
        ArgumentNullException.ThrowIfNull(map);
        var marks = new Dictionary<int, List<DesignMark>>();
        AxtElement root;
        try
        {
            // A leading byte-order mark is trimmed before parsing, and only a FormatException is
            // treated as an unreadable template that yields no marks.
            root = AxtDocument.Parse(templateSource.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            return marks;
        }

        if (root is null)
        {
            return marks;
        }

        foreach (var element in Descendants(root))
        {
            // A form field gets one mark for each located box and never also gets a repetition or
            // condition mark.
            var fieldTag = FormFieldTag(element);
            if (fieldTag is not null)
            {
                // Tagging covers an element slot and the text of any run rendered with one:
                // every emission record is a place the field's output appears.
                foreach (var box in map.Locate(TemplateEditor.PositionOf(element)))
                {
                    if (!marks.TryGetValue(box.PageNumber, out var onFieldPage))
                    {
                        onFieldPage = [];
                        marks.Add(box.PageNumber, onFieldPage);
                    }

                    onFieldPage.Add(new DesignMark(
                        DesignMarkKind.FormField,
                        new Rect(box.X, box.Y, box.Width, box.Height),
                        fieldTag));
                }

                continue;
            }

            var label = Label(element);
            if (label is null)
            {
                continue;
            }

            // When neither the element nor its children have a box, an element inside a table is
            // marked on the table's first box with a label reworded for rows. For example, Repeats
            // for each item of lines becomes Rows repeat for each item of lines, and Shown if x
            // becomes Rows shown if x.
            var first = FirstPass(element, map);
            if (first is null)
            {
                var table = Ancestors(element).FirstOrDefault(a => a.LocalName == "table");
                if (table is null)
                {
                    continue;
                }

                var tablePlacement = map.Locate(TemplateEditor.PositionOf(table));
                if (tablePlacement is null or { Count: < 1 })
                {
                    continue;
                }

                first = tablePlacement[0];
                label = label.StartsWith("Repeats", StringComparison.Ordinal)
                    ? "Rows repeat" + label["Repeats".Length..]
                    : "Rows " + label[..1].ToLowerInvariant() + label[1..];
            }

            var place = first.Value;
            if (!marks.TryGetValue(place.PageNumber, out var onPage))
            {
                onPage = [];
                marks.Add(place.PageNumber, onPage);
            }

            // Only for and if elements receive a label, so any element here that is not for is an
            // if.
            var kind = element.LocalName == "for" ? DesignMarkKind.Repeat : DesignMarkKind.Condition;
            onPage.Add(new DesignMark(
                kind,
                new Rect(place.X, place.Y, place.Width, place.Height),
                label));
        }

        return marks;
    }

    // The repetition or conditional an element carries, written as the author wrote it.
    // None for an element inside a definition.
    public static string Label(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (Ancestors(element).Any(a => a.LocalName == "define"))
        {
            return null;
        }

        // For each="line in order.lines" the label is Repeats for each item of order.lines; an
        // each with no " in " after its first character is shown whole after Repeats:.
        return element.LocalName switch
        {
            "for" when element.GetAttribute("each") is { Length: > 0 } each =>
                each.IndexOf(" in ", StringComparison.Ordinal) is > 0 and var split
                    ? "Repeats for each item of " + each[(split + 4)..].Trim()
                    : "Repeats: " + each,
            "if" when element.GetAttribute("test") is { Length: > 0 } test => "Shown if " + test,
            _ => null,
        };
    }

    // The tag a form-field element's area carries in design mode; null for any other element
    // and for elements inside definitions.
    public static string FormFieldTag(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (!FormFields.IsFormField(element.LocalName)
            || Ancestors(element).Any(a => a.LocalName == "define"))
        {
            return null;
        }

        // A missing or blank name gives the field type's title alone; otherwise the title and the
        // name are joined by a colon.
        var name = element.GetAttribute("name");
        var title = FormFields.TitleOf(element.LocalName);
        return string.IsNullOrWhiteSpace(name) ? title : title + ": " + name;
    }

    // Where the design generator's first pass lays the element out: its own first box, or
    // else the union of its children's boxes on the page of the first one. A repetition
    // takes every piece of each child; any other element only each child's first piece.
    static PageBox? FirstPass(AxtElement element, IPreviewSourceMap map)
    {
        var at = map.Locate(TemplateEditor.PositionOf(element));
        if (at is { Count: >= 1 })
        {
            return at[0];
        }

        PageBox? box = null;
        // Only direct children are consulted, not deeper descendants, and with no located child
        // the result stays null.
        foreach (var child in element.Elements())
        {
            var pieces = map.Locate(TemplateEditor.PositionOf(child));
            // Boxes on a page other than the first piece's page are left out of the union. For
            // example, boxes (10,20,30,5) and (5,40,10,5) on one page unite into (5,20,35,25).
            foreach (var piece in element.LocalName == "for" ? pieces : pieces.Take(1))
            {
                if (box is not { } union)
                {
                    box = piece;
                }
                else if (piece.PageNumber == union.PageNumber)
                {
                    var left = Math.Min(union.X, piece.X);
                    var top = Math.Min(union.Y, piece.Y);
                    box = new PageBox(
                        union.PageNumber,
                        left,
                        top,
                        Math.Max(union.X + union.Width, piece.X + piece.Width) - left,
                        Math.Max(union.Y + union.Height, piece.Y + piece.Height) - top);
                }
            }
        }

        return box;
    }

    static void AddRun(IReadOnlyList<SceneGlyph> glyphs, int first, int last, List<Rect> chips)
    {
        Rect? run = null;
        for (var i = first; i <= last; i++)
        {
            var box = glyphs[i].Bounds;
            if (run is { } current
                && Math.Abs(current.Center.Y - box.Center.Y) > current.Height / 2)
            {
                chips.Add(current);
                run = null;
            }

            run = (run ?? box).Union(box);
        }

        if (run is { } final)
        {
            chips.Add(final);
        }
    }

    /// <summary>
    /// Walks depth-first, yielding each element before its children and never the starting element
    /// itself.
    /// </summary>
    static IEnumerable<AxtElement> Descendants(AxtElement element)
    {
        foreach (var child in element.Elements())
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Walks Parent while it is an AxtElement, nearest first, and stops at the first parent that is
    /// not one.
    /// </summary>
    static IEnumerable<AxtElement> Ancestors(this AxtElement element)
    {
        for (var parent = element.Parent as AxtElement; parent is not null; parent = parent.Parent as AxtElement)
        {
            yield return parent;
        }
    }
}

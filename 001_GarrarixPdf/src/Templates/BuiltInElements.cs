/*
 * Builds the shared sets of attribute declarations that template elements draw on, each set
 * returned as a newly allocated array of TemplateAttributeDefinition on every call. Most entries
 * come from the helpers A, R, Choice, Fixed, Point and Classes. A Choice entry takes an AxtValues
 * list of allowed values together with the AxtValues function that reads the value, so the
 * declaration and its reading name the same list. Entries that need a default, or that must not
 * take bindings, are adjusted with a with expression, which yields a changed copy of the
 * definition. Some sets put a caller's word into their descriptions, and FixedPageAttributes
 * composes other sets into one.
 */
using System.Collections.Generic;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The declarations of the template elements and the attribute sets they share. Every value an
/// attribute takes that is on a fixed list is checked against the <c>Values</c> field its
/// declaration reads it from, so the list is one place for the declaration and its reading to agree.
/// </summary>
internal static partial class BuiltInElements
{
    /// <summary>
    /// Short alias for TemplateAttributeKind.Text. As a const of an enum type it is a compile-time
    /// value, so naming Text is the same as naming the full enum member and nothing is evaluated at
    /// run time. The declarations below still spell out TemplateAttributeKind.Text in full, for
    /// example for lang, toc-title and crop, so both spellings mean the same kind.
    /// </summary>
    private const TemplateAttributeKind Text = TemplateAttributeKind.Text;
    /// <summary>
    /// Alias for the Length kind. In this file it is the kind of the list font size, the inline
    /// picture width and height, the baseline shift, fold-margin, spacing and the four margin
    /// sides; text-indent pairs it with AxtValues.RelativeLength so that em and % values are also
    /// read.
    /// </summary>
    private const TemplateAttributeKind Length = TemplateAttributeKind.Length;
    private const TemplateAttributeKind Number = TemplateAttributeKind.Number;
    /// <summary>
    /// Shorter alias for TemplateAttributeKind.WholeNumber. That kind is taken by max-lines and by
    /// page-start; page-start defaults to the string "1", so defaults are written as text and read
    /// like any other attribute value.
    /// </summary>
    private const TemplateAttributeKind Whole = TemplateAttributeKind.WholeNumber;
    /// <summary>
    /// Alias for the Boolean kind used by flags such as bold, italic, numbered, toc and
    /// fold-guides. Their defaults are given as the string "true", so a flag left out of the
    /// template counts as set for numbered, toc, keep-with-next on headings and fold-guides.
    /// </summary>
    private const TemplateAttributeKind Boolean = TemplateAttributeKind.Boolean;
    /// <summary>
    /// Alias for the Color kind, taken by the text colour, highlight, marker-color and the page
    /// background.
    /// </summary>
    private const TemplateAttributeKind Color = TemplateAttributeKind.Color;
    /// <summary>
    /// Alias for the Name kind: master-first, master-last, master-left and master-right refer to
    /// masters by name instead of describing a page.
    /// </summary>
    private const TemplateAttributeKind Name = TemplateAttributeKind.Name;

    // The text styling attributes every element that shows text accepts.
    private static TemplateAttributeDefinition[] TextAttributes() => new[]
    {
        // The classes of the named <style>s to apply.
        Classes(),
        R("size", "Font size; 1.2em and 120% are 1.2 times the size of the text around it."),
        Choice("align", "Paragraph alignment.", AxtValues.AlignValues, v => AxtValues.Align(v)),
        Choice("weight", "Font weight; 600 and more is bold.", AxtValues.WeightValues, v => AxtValues.Weight(v)),
        A("bold", TemplateAttributeKind.Boolean, "Bold text."),
        A("italic", TemplateAttributeKind.Boolean, "Italic text."),
        A("color", TemplateAttributeKind.Color, "Text colour."),
        A("highlight", TemplateAttributeKind.Color, "A colour painted behind the text of the paragraph, like a highlighter: one rectangle per line part."),
        A("line-height", TemplateAttributeKind.Number, "Line height as a multiple of the font size."),
        R("space-before", "Space above the paragraph; em is of its font size, % of the width it has."),
        R("space-after", "Space below the paragraph; em is of its font size, % of the width it has."),
        A("max-lines", TemplateAttributeKind.WholeNumber, "The most lines the paragraph takes; longer text is cut and the last line kept ends with an ellipsis."),
        A("keep-with-next", TemplateAttributeKind.Boolean, "Keep the paragraph on the same page or column as the start of the block after it."),
        A("lang", TemplateAttributeKind.Text, "The language of the text when it differs from the document's (BCP 47): for hyphenation, and written as /Lang on its structure element in a tagged document."),
        // Left out, the first paragraph after a heading, a drop cap, or the first paragraph at the
        // start of a column or story stays flush; set, it indents from that position too.
        A("text-indent", TemplateAttributeKind.Length, "Indent of the first line; negative for a hanging indent; em is of the paragraph's font size, % of its width. As the CSS property, it wins over the indent of the classes. A paragraph after a heading or at the start of a column or story stays flush unless text-indent-first is true.", v => AxtValues.RelativeLength(v)),
        A("text-indent-first", TemplateAttributeKind.Boolean, "Indent this paragraph also after a heading, at the start of a column or story and with a drop cap."),
    };

    // A reduced set of the text styling attributes, with descriptions that name the target.
    private static TemplateAttributeDefinition[] ListTextAttributes(string target) => new[]
    {
        Classes(),
        A("size", TemplateAttributeKind.Length, "Font size of " + target + "."),
        Choice("align", "Paragraph alignment of " + target + ".", AxtValues.AlignValues, v => AxtValues.Align(v)),
        A("bold", TemplateAttributeKind.Boolean, "Bold text in " + target + "."),
        A("italic", TemplateAttributeKind.Boolean, "Italic text in " + target + "."),
        A("color", TemplateAttributeKind.Color, "Text colour of " + target + "."),
        A("line-height", TemplateAttributeKind.Number, "Line height of " + target + ", as a multiple of the font size."),
        A("marker-color", TemplateAttributeKind.Color, "Colour of the bullet or number of " + target + "; the text colour by default."),
    };

    // The attributes every heading accepts: its styling, the number it is given and the entry it
    // makes in a table of contents. keep-with-next keeps a heading with the text after it.
    private static TemplateAttributeDefinition[] HeadingAttributes() => new[]
    {
        Classes(),
        Choice("align", "Alignment.", AxtValues.AlignValues, v => AxtValues.Align(v)),
        A("color", TemplateAttributeKind.Color, "Text colour."),
        A("highlight", TemplateAttributeKind.Color, "A colour painted behind the text of the heading, like a highlighter: one rectangle per line part."),
        A("numbered", TemplateAttributeKind.Boolean, "Whether the heading gets its number from the <numbering> of the styles; false leaves it unnumbered (front matter, a preface) without touching the counters.") with { Default = "true" },
        A("toc", TemplateAttributeKind.Boolean, "Whether the heading is listed in tables of contents.") with { Default = "true" },
        A("toc-title", TemplateAttributeKind.Text, "A shorter title for tables of contents."),
        A("keep-with-next", TemplateAttributeKind.Boolean, "Whether the heading stays on the same page or column as the start of the block after it.") with { Default = "true" },
        A("lang", TemplateAttributeKind.Text, "The language of the text when it differs from the document's (BCP 47): for hyphenation, and written as /Lang on its structure element in a tagged document."),
    };

    // A section break's start; next when nothing is said.
    private static TemplateAttributeDefinition SectionStart(string what) => Choice("start", $"The page {what} starts on: next (the default), right or odd (a right-hand, odd page), left or even (a left-hand, even page). On the wrong side a blank page goes in first, with the master, header and footer of {what}; page numbers count it.", AxtValues.SectionStartValues, v => AxtValues.SectionStart(v)) with { Default = "next", Bindable = false };

    // The attributes that fit a picture into its box.
    private static TemplateAttributeDefinition[] PictureFitAttributes() => new[]
    {
        Choice("fit", "How the picture fills the box of width and height, like CSS object-fit: fill stretches it (the default), contain shows all of it with free space, cover fills the box and clips what sticks out, none keeps its natural size and clips it.", AxtValues.PictureFitValues, v => AxtValues.PictureFit(v)) with { Default = "fill" },
        A("crop", TemplateAttributeKind.Text, "The part of the picture to show, as one to four lengths or percentages from the top, right, bottom and left edges, such as 10% 0 5% 0; percentages are of the picture's height (top, bottom) or width (left, right). The crop applies before the fit.", v => PictureCrop.Parse(v)),
        A("position", TemplateAttributeKind.Text, "With fit contain, cover or none: where the picture sits in the box, like CSS object-position: left, center, right, top, bottom or percentages, horizontal first.", v => FittedPicture.ParsePosition(v)) with { Default = "center" },
    };

    // The attributes of an inline picture; what names it in the descriptions.
    private static TemplateAttributeDefinition[] InlinePictureAttributes(string what) => new[]
    {
        A("src", TemplateAttributeKind.Resource, "Resource address of the " + what + ": a path, a data URI, or a URL when URL loading is on. Takes bindings, as the src of a block <image> does.") with { Required = true },
        A("width", TemplateAttributeKind.Length, "Width; with only a height, the width follows the aspect ratio. With neither, the " + what + " has its natural size."),
        A("height", TemplateAttributeKind.Length, "Height; with only a width, the height follows the aspect ratio."),
        Choice("valign", "Where the " + what + " sits against the text: its bottom on the baseline, its middle at half the x-height, its top at the top of the text or its bottom at the bottom of the text.", AxtValues.InlineAlignValues, v => AxtValues.InlineAlign(v)) with { Default = "baseline" },
        A("baseline-shift", TemplateAttributeKind.Length, "With valign baseline: how far the bottom of the " + what + " sits above the baseline; negative lowers it.") with { Default = "0" },
        A("alt", TemplateAttributeKind.Text, "Alternative text: what the " + what + " shows, for assistive technology in a tagged document. Left out, empty or white space only, it is decoration (an artifact)."),
    };

    // A page numbering start.
    private static TemplateAttributeDefinition[] PageNumberingAttributes() => new[]
    {
        Choice("page-numbering", "Starts a logical page numbering with this flow or page: the page labels viewers show, {page.label}, page references and tables of contents use it.", AxtValues.NumberStyleValues, v => AxtValues.NumberStyle(v)) with { Bindable = false },
        Fixed("page-start", TemplateAttributeKind.WholeNumber, "With page-numbering: the number of the first page.") with { Default = "1" },
        Fixed("page-prefix", TemplateAttributeKind.Text, "With page-numbering: text before every number, such as 'A-'."),
    };

    // The masters of the first, last, left-hand and right-hand pages of what the rules cover.
    private static TemplateAttributeDefinition[] MasterRuleAttributes(string what) => new[]
    {
        Fixed("master-first", TemplateAttributeKind.Name, "The master of the first page of " + what + ", with its size, margins, header, footer and layers; it wins over the other rules on a page that is first and last."),
        Fixed("master-last", TemplateAttributeKind.Name, "The master of the last page of " + what + ". When the content left for that page does not fit on it, the content goes on to more pages on this master."),
        Fixed("master-left", TemplateAttributeKind.Name, "The master of the left-hand (even) pages of " + what + "."),
        Fixed("master-right", TemplateAttributeKind.Name, "The master of the right-hand (odd) pages of " + what + "."),
    };

    // The attributes of a list of entries: the title above them and the leaders between the titles
    // and the page numbers.
    private static TemplateAttributeDefinition[] ListAttributes() => new[]
    {
        A("title", TemplateAttributeKind.Text, "The title above the entries; by default the words for it in the document language; empty for none."),
        Choice("leader", "Dot leaders between the titles and the page numbers.", AxtValues.LeaderValues, v => AxtValues.Leader(v)) with { Default = "dots", Bindable = false },
    };

    // The attributes that position content on the page or layer.
    private static TemplateAttributeDefinition[] PlaceAttributes() => new[]
    {
        Point("anchor", "Where the content sits on the page or in the content area; with relative-to, the point of the element it is placed at, also on a baseline (last-baseline 1) or at fractions of the box (at(0.25 1))."),
        R("x", "Offset from the anchor, or the left edge of the content area without an anchor; % is of the width of the area it is placed in (the sheet on a layer, the element's box with relative-to), em of the font size."),
        R("y", "Offset from the anchor, or the top edge of the content area without an anchor; % is of the height of the area it is placed in, em of the font size."),
        R("width", "Width of the placed content; % is of the width of the area it is placed in, em of the font size."),
    };

    // The attributes placing content next to an element by id or zone.
    private static TemplateAttributeDefinition[] RelativeAttributes() => new[]
    {
        A("relative-to", TemplateAttributeKind.Text, "The id of an element to place the content next to, instead of on the page, or zone:name for a zone of the master (a letter zone such as zone:address-window, or a region); its page decides where the content goes. On a layer it cannot be combined with avoid, when or visibility. page (on a place element) counts x, y and anchor from the edges of the page instead of the margins, as a layer does.") with { Invariant = true },
        Point("origin", "With relative-to: the point of the placed content that lands on the anchor point of the element; the same as anchor by default. Baselines and at(x y) as for anchor."),
        A("offset", TemplateAttributeKind.Text, "With relative-to: how far to move from the anchor point, x to the right and y down: one length, or two; % is of the width (x) or height (y) of the element's box, em of the base font size.", v => AxtValues.RelativePair(v)),
        Choice("box", "With relative-to: whether the anchor is measured on the element's outer box or its content.", AxtValues.BoxValues, v => AxtValues.Box(v)) with { Default = "border" },
        Choice("fragment", "With relative-to, for an element on several pages: its first, last or every fragment.", AxtValues.FragmentValues, v => AxtValues.Fragment(v)) with { Default = "first" },
        A("clamp", TemplateAttributeKind.Boolean, "With relative-to: move the content back onto the sheet when it would stick out."),
        Choice("z-order", "With relative-to, or on a place element in the flow: draw the content above or below the page content (behind, as behind text in a word processor).", AxtValues.ZOrderValues, v => AxtValues.ZOrder(v)) with { Default = "front" },
    };

    // The attributes of an item placed on a layer: on which pages and media it shows, and how it is
    // marked in a tagged document.
    private static TemplateAttributeDefinition[] LayerItemAttributes() => new[]
    {
        Choice("when", "On which pages the item shows.", AxtValues.WhenValues, v => v) with { Default = "all" },
        Choice("visibility", "Whether the item shows on screen, in print or both.", AxtValues.VisibilityValues, v => AxtValues.Visibility(v)) with { Default = "always" },
        Choice("artifact", "On a layer, what the item is marked as in a tagged document: a background, pagination or layout artifact, or none to make placed content part of the reading order. Placed content is pagination and a watermark a pagination watermark by default. Content placed next to an element in the flow takes a background, pagination or layout artifact too; it is never part of the reading order.", AxtValues.ArtifactValues, v => AxtValues.Artifact(v)),
    };

    // The fold attributes: the kind of fold, the space kept free around the folds, and the
    // on-screen guides.
    private static TemplateAttributeDefinition[] FoldAttributes() => new[]
    {
        Choice("fold", "Folds the pages into panels, for leaflets: bi-fold (two panels), tri-fold (three, the one folded in narrower) or z-fold (three of the same width). Odd pages are the outside of the sheet, even pages the inside, with the panels mirrored. Fill the panels of a fixed page with <fold-panel>, or with <frame> and its panel attribute.", AxtValues.FoldValues, v => AxtValues.Fold(v)) with { Bindable = false },
        Fixed("fold-margin", TemplateAttributeKind.Length, "With fold: the space kept free on both sides of every fold and at the page edges inside the panels; 6 mm by default."),
        Fixed("fold-guides", TemplateAttributeKind.Boolean, "With fold: show the folds as thin lines on screen; they do not print.") with { Default = "true" },
    };

    /// <summary>
    /// Gathers the attributes of a fixed page in a set order: the five margin attributes, then
    /// background, overflow and spacing, then the three page numbering attributes, eleven in all.
    /// overflow defaults to the value fail unless the template picks another value from
    /// AxtValues.OverflowValues, and its value is read through AxtValues.Overflow.
    /// </summary>
    private static TemplateAttributeDefinition[] FixedPageAttributes()
    {
        // The List constructor copies the margin array, and the collection initializer then calls
        // Add for each entry after construction, so background, overflow and spacing follow the
        // margins in the written order. A List is used instead of an array initializer so that the
        // page numbering set can be appended with AddRange.
        var attributes = new List<TemplateAttributeDefinition>(MarginAttributes())
        {
            A("background", TemplateAttributeKind.Color, "Background colour of the page."),
            // What happens when content does not fit.
            Choice("overflow", "What happens when content does not fit.", AxtValues.OverflowValues, v => AxtValues.Overflow(v)) with { Default = "fail" },
            A("spacing", TemplateAttributeKind.Length, "Space between the blocks of the page."),
        };
        // The page numbering start of the fixed pages.
        attributes.AddRange(PageNumberingAttributes());
        // ToArray copies the eleven entries into a new array sized to fit; the list itself is not
        // kept, so each call hands its caller a separate array.
        return attributes.ToArray();
    }

    /// <summary>
    /// Five declarations: the margin shorthand, read with the Margin kind, and one Length per side.
    /// By the CSS order its description names, one value sets all four sides, two set top and
    /// bottom then left and right, three set top, then left and right, then bottom, and four go
    /// top, right, bottom, left. In this file the set feeds FixedPageAttributes.
    /// </summary>
    private static TemplateAttributeDefinition[] MarginAttributes() => new[]
    {
        A("margin", TemplateAttributeKind.Margin, "Page margins: one to four lengths in CSS order."),
        A("margin-top", TemplateAttributeKind.Length, "Top margin."),
        A("margin-right", TemplateAttributeKind.Length, "Right margin."),
        A("margin-bottom", TemplateAttributeKind.Length, "Bottom margin."),
        A("margin-left", TemplateAttributeKind.Length, "Left margin."),
    };
}

/*
 * Holds the static catalog of CSS properties, at-rules, pseudo-classes, pseudo-elements and
 * content forms that the template style sheets recognise, plus helpers that turn single CSS
 * components into lengths and background keywords. The by-name index is filled by a field
 * initializer that reads All, so it relies on All being declared earlier in this file; placed
 * above All, it would see a null list. The index skips Page-group entries, which keeps the two
 * "margin" entries from making ToDictionary throw on a duplicate key. RepeatKeyword matches
 * exactly and case-sensitively, while LowerIdent lower-cases with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The CSS properties and at-rules the template style sheets understand, with their grouping flags.
/// </summary>
internal static partial class CssProperties
{
    /// <summary>
    /// The style keys whose values child elements inherit.
    /// </summary>
    public static readonly IReadOnlySet<string> InheritedKeys = new HashSet<string>(new[]
    {
        "font", "size", "bold", "italic", "color", "line-height", "align", "underline", "strike", "hyphenate", "direction", "writing-mode", "text-orientation",
    }, StringComparer.Ordinal);

    /// <summary>The font family names layout has faces for, in lower case.</summary>
    private static readonly string[] AvailableFamilies =
    [
        "helvetica", "arial", "sans-serif", "sans", "times", "times-roman", "times new roman", "serif", "courier", "courier new", "monospace", "mono",
    ];

    /// <summary>
    /// Every property we read, with its group, whether it is supported, a description and an example.
    /// </summary>
    public static IReadOnlyList<CssPropertyInfo> All { get; } =
    [
        Text("font-family", true, "Font family list; the first family layout has is used (Helvetica, Times, Courier, or sans-serif, serif, monospace). An unavailable first choice is reported with AXT0222.", "font-family: \"Inter\", Helvetica, sans-serif;"),
        Text("font-size", true, "Font size: a length, rem of the root size, em or a percentage of the size of the text around it, or a keyword from xx-small to xx-large.", "font-size: 10.5pt;"),
        Text("font-weight", true, "Bold from 600 or bold/bolder; normal, lighter and lower numbers are regular.", "font-weight: 700;"),
        Text("font-style", true, "italic or oblique for italic text, normal for upright text.", "font-style: italic;"),
        Text("font-feature-settings", true, "OpenType features by tag; smcp draws small caps, the standard faces have tabular figures already. Values other than on (1) turn a feature off.", "font-feature-settings: \"tnum\";"),
        Text("color", true, "Text colour.", "color: #333;"),
        Text("line-height", true, "Distance between baselines: a multiple, a percentage or em of the font size, normal (1.25), or a length such as 14pt.", "line-height: 1.4;"),
        Text("letter-spacing", true, "Extra space after every character; normal for none.", "letter-spacing: 0.02em;"),
        Text("text-align", true, "left, right, center or justify; start and end map to left and right.", "text-align: right;"),
        Text("vertical-align", true, "super raises the text as a superscript, baseline sets it on the baseline, a length raises it by that much; sub and the other keywords are reported.", "vertical-align: super;"),
        Text("text-indent", true, "Indent of the first line of a paragraph; negative for a hanging indent; em is of the paragraph's font size, a percentage of its width. The keyword each-line is reported; paragraphs after a heading and at the start of a column stay flush. CSS has no property to indent them too; set the attribute text-indent-first to true on the text element or on its class.", "text-indent: 1.5em;"),
        Text("text-decoration", true, "underline and line-through, or none; other decorations are reported.", "text-decoration: underline;"),
        Text("text-decoration-line", true, "The line part of text-decoration.", "text-decoration-line: line-through;"),
        Text("text-transform", true, "uppercase, lowercase or capitalize (the first letter of every word), or none. Inherited: it changes the text of the element and of everything inside it, bound values included; on :root, html, body, document or * it changes all text. Other keywords are reported.", "text-transform: uppercase;"),
        Text("hyphens", true, "auto hyphenates in the language of the text; manual and none do not.", "hyphens: auto;"),
        Text("white-space", true, "normal collapses spaces and line breaks; nowrap collapses them and keeps the text on one line; pre keeps every space and line break on unbroken lines; pre-wrap keeps them and still wraps; pre-line keeps the line breaks and collapses the spaces. With pre and pre-wrap, a line break right after the opening tag and the indentation before the closing tag are dropped. Inherited; on :root, html, body, document or * it applies to all text.", "white-space: pre-line;"),
        Text("direction", true, "Base direction of paragraphs: ltr or rtl.", "direction: rtl;"),
        Text("writing-mode", true, "horizontal-tb sets lines across the page; vertical-rl and vertical-lr set paragraphs in columns from top to bottom, the first on the right or on the left. A vertical paragraph is as wide as its columns and starts at the left edge; its columns are as long as the room left on the page. Inherited.", "writing-mode: vertical-rl;"),
        Text("text-orientation", true, "In vertical text: mixed sets letters of horizontal scripts sideways and ideographs, kana and full-width forms upright; upright sets every character upright; sideways turns the whole text a quarter clockwise. Inherited.", "text-orientation: upright;"),
        Text("text-combine-upright", true, "In vertical text: all sets the text of the element, such as a two-digit number, upright across the column in the space of one character (tate-chu-yoko); none sets it as usual. digits 2 (to 4) sets every run of up to that many digits in the text upright that way, so it can go on a paragraph.", "text-combine-upright: all;"),
        Box("margin", true, "One to four lengths in CSS order; the top margin is the space before, the bottom margin the space after, and the left and right margins indent the block. auto on the left or right is reported with AXT0244 and counts as 0.", "margin: 6pt 10mm 3pt;"),
        Box("margin-top", true, "Space before the element; em is of its font size, a percentage of the width it has.", "margin-top: 4mm;"),
        Box("margin-bottom", true, "Space after the element; em is of its font size, a percentage of the width it has.", "margin-bottom: 2mm;"),
        Box("margin-left", true, "Left indent of a paragraph, heading, list, table, grid, box, image, code or chart: the block keeps this far from the left edge of its column and gets narrower. Negative pulls it out, up to the edge of the column. em is of its font size, a percentage of the column width. Nested margins add up. On inline elements such as span and on custom elements it is reported with AXT0244; put a custom element in a box to indent it.", "margin-left: 10mm;"),
        Box("margin-right", true, "Right indent of a block, like margin-left on the right.", "margin-right: 10mm;"),
        Box("padding", true, "Padding inside a box or cell: one to four lengths in CSS order (top, right, bottom, left). One value, or four equal ones, is also the cell padding of a table without a padding attribute. em is of its font size, a percentage of the width it has.", "padding: 4pt 8pt;"),
        Box("padding-top", true, "Padding above the content of a box or cell.", "padding-top: 2pt;"),
        Box("padding-right", true, "Padding right of the content of a box or cell.", "padding-right: 2pt;"),
        Box("padding-bottom", true, "Padding below the content of a box or cell.", "padding-bottom: 2pt;"),
        Box("padding-left", true, "Padding left of the content of a box or cell.", "padding-left: 2pt;"),
        Box("border", true, "Width, style and colour of a box's border; none removes a border CSS gave the element. solid, dashed, dotted, double, groove, ridge, inset and outset are drawn.", "border: 0.5pt dashed #ccc;"),
        Box("border-width", true, "Border width; one to four values in CSS order, one per side; thin, medium and thick are 0.75, 2.25 and 3.75 pt.", "border-width: 1pt 0;"),
        Box("border-style", true, "solid, dashed, dotted, double, groove, ridge, inset or outset, or none to remove the border; one to four values in CSS order, one per side.", "border-style: solid dashed;"),
        Box("border-color", true, "Border colour; one to four values in CSS order, one per side.", "border-color: surface-300;"),
        Box("border-top", true, "Width, style and colour of the top border of a box, like border for one side; the other sides keep theirs.", "border-top: 1pt solid black;"),
        Box("border-right", true, "Width, style and colour of the right border of a box, like border for one side; the other sides keep theirs.", "border-right: 1pt solid black;"),
        Box("border-bottom", true, "Width, style and colour of the bottom border of a box, like border for one side; the other sides keep theirs.", "border-bottom: 1pt solid black;"),
        Box("border-left", true, "Width, style and colour of the left border of a box, like border for one side; the other sides keep theirs.", "border-left: 1pt solid black;"),
        Box("border-top-style", true, "The style of the top border alone, like border-style for one side: solid, dashed, dotted, double, groove, ridge, inset or outset, or none; the other sides keep theirs.", "border-top-style: dashed;"),
        Box("border-right-style", true, "The style of the right border alone, like border-top-style.", "border-right-style: dotted;"),
        Box("border-bottom-style", true, "The style of the bottom border alone, like border-top-style.", "border-bottom-style: double;"),
        Box("border-left-style", true, "The style of the left border alone, like border-top-style.", "border-left-style: none;"),
        Box("border-radius", true, "Corner radius of a box; one to four values in CSS order (top left, top right, bottom right, bottom left). Horizontal / vertical radii give elliptical corners. Write lengths; percentages are not supported.", "border-radius: 6pt 6pt 0 0;"),
        Box("border-top-left-radius", true, "The radius of the top left corner alone: one length, or a horizontal and a vertical radius for an elliptical corner. The other corners keep theirs. Write lengths; percentages are not supported.", "border-top-left-radius: 8pt 4pt;"),
        Box("border-top-right-radius", true, "The radius of the top right corner alone, like border-top-left-radius.", "border-top-right-radius: 6pt;"),
        Box("border-bottom-right-radius", true, "The radius of the bottom right corner alone, like border-top-left-radius.", "border-bottom-right-radius: 6pt;"),
        Box("border-bottom-left-radius", true, "The radius of the bottom left corner alone, like border-top-left-radius.", "border-bottom-left-radius: 0;"),
        Box("background-color", true, "Background colour of a box or cell; on a table row, head or foot, the fill of its cells; on text, a heading or a span, a highlight painted behind the text.", "background-color: surface-50;"),
        Box("background", true, "A background colour with a gradient or a picture: linear-gradient(), radial-gradient(), conic-gradient() and their repeating forms, with stop positions in percent, or url() of a PNG, JPEG or other raster picture or of an SVG drawing, which is drawn as vector content. A picture takes the repeat and position values of the longhand properties, and the size after a slash: url(logo.png) no-repeat center / contain. The gradient and the picture span the box, over the colour and under the border; round corners clip them. Several layers separated by commas paint the first on top, each a gradient or a picture with its own repeat, position and size, and only the last takes the colour: url(stamp.svg) no-repeat right top / 20mm, linear-gradient(#fff, #eee). A background has at most 32 layers; a longer list is reported and dropped, and so is a longhand list of more than 32 values. The parts the shorthand leaves out go back to their initial values.", "background: url(logo.png) no-repeat center / contain #fff;"),
        Box("background-image", true, "A gradient or a picture behind a box, as in background, the picture raster or SVG; none for neither. Several images separated by commas are layers, the first on top; each takes its value of the lists of background-repeat, background-position and background-size. The picture is fetched with the images of the template; a relative address is relative to the style sheet.", "background-image: url(paper.png);"),
        Box("background-size", true, "The size of the background picture: cover fills the box and cuts off what sticks out, contain fits the picture inside the box, auto keeps its own size (a CSS pixel is 0.75pt), and one or two lengths or percentages of the box give the width and the height (auto keeps the proportions). Several values separated by commas size the layers, the first the top layer; a shorter list repeats.", "background-size: contain;"),
        Box("background-repeat", true, "repeat (the default) repeats the background picture across the box from its position; no-repeat draws it once; repeat-x and repeat-y repeat it along one axis; space repeats whole copies with even gaps, the first and the last at the edges; round scales the copies so a whole number fills the box. Two values set the horizontal and the vertical axis, such as repeat no-repeat. Several values separated by commas set the layers, the first the top layer; a shorter list repeats.", "background-repeat: repeat-x;"),
        Box("background-position", true, "Where the background picture sits in the box: left, center or right, and top, center or bottom; the default is the top-left corner. Lengths and percentages place it from the left and top edge, a percentage of the room the picture leaves (10% 20%); a keyword with a length places it from that edge (right 4mm top 2mm). Several values separated by commas place the layers, the first the top layer; a shorter list repeats.", "background-position: right 4mm top 2mm;"),
        Box("width", true, "The width of a box, border and padding included, as a length or a percentage of its column: the box keeps to the left and leaves the rest of the column free. On an image or an svg drawing, a length or a percentage of its column sets the width, and the height follows the aspect ratio. On a table or grid cell, it sets the width of its column when that column is auto or fr, as the automatic table layout of CSS does; the widest cell of a column counts. An element with float: left or right needs a width, as a length of more than zero. auto is the default width.", "width: 60mm;"),
        Box("height", true, "Height of a box, padding and border included: the box is at least this tall, and content that needs more room makes it taller. On a grid or row element, the smallest height of the grid; align-content shares it among the rows. On an image or an svg drawing, a length sets the height. Other elements ignore it.", "height: 20mm;"),
        Box("min-width", true, "The smallest width of a box, as a length or a percentage of its column; it wins over width and max-width. A box is never wider than its column. On an image or an svg drawing, a length or a percentage of its column scales a narrower picture up.", "min-width: 20mm;"),
        Box("min-height", true, "Smallest height of a box, padding and border included, and of a grid or row element. On an image or an svg drawing, it scales a shorter picture up. On a table row, head or foot, and on a table or grid cell, the least height of that row or cell, padding included; taller content still grows it. In CSS, em is of the font size of the rule, not of the cell. Other elements ignore it.", "min-height: 10mm;"),
        Box("max-width", true, "The largest width of a box, as a length or a percentage of its column; it wins over width. On an image or an svg drawing, a length or a percentage of its column scales a wider picture down, so max-width: 100% keeps it inside its column. none is no limit.", "max-width: 120mm;"),
        Box("max-height", true, "On an image or an svg drawing, a length scales a taller picture down. On a box, it limits the height and min-height it asks for; content that needs more room still makes the box taller. none is no limit.", "max-height: 40mm;"),
        Box("opacity", true, "Opacity from 0 to 1, or a percentage: the element is drawn as one transparency group. Applies to elements with a box of their own, such as text, boxes, tables, images and places.", "opacity: 0.6;"),
        LayoutProperty("display", true, "none leaves the element out (an empty cell for a table cell). grid lays out the children of a box as the cells of a grid on grid-template-columns. block stacks the cells of a grid element and the children of a row element one below the other. block on other elements is their own layout already. inline and inline-block on a text or heading element put its text into one paragraph with the inline content beside it. Its text settings and classes style that text; its paragraph settings do not apply. inline-block on boxes next to each other sets them side by side, each as wide as its content. On other elements, inline, inline-block and the other values are reported with AXT0244. Inside @media print or @media screen, none makes a layer item (a place or watermark element) show on the other medium only.", "display: grid;"),
        LayoutProperty("grid-template-columns", true, "Column tracks in the syntax of AXT tracks (lengths, percentages, fr, auto and repeat()), for a box with display: grid, and for the grid, row and table elements when they have no columns or tracks attribute. none is one column.", "grid-template-columns: 1fr 70mm;"),
        LayoutProperty("gap", true, "Row gap and column gap, or one gap for both: for a box with display: grid, a grid and a table; a row element uses the column gap. The attributes of the element win.", "gap: 2mm 4mm;"),
        LayoutProperty("row-gap", true, "Gap between grid or table rows.", "row-gap: 2mm;"),
        LayoutProperty("column-gap", true, "Gap between grid, row or table columns, and between the columns of an element with columns (12pt by default there).", "column-gap: 4mm;"),
        LayoutProperty("columns", true, "Sets the element in columns that run down side by side and continue on the next page, like the columns element: a column count from 1 to 12, or auto for none. A column width is reported with AXT0244; give a count. The element goes inside the columns, so a box keeps its border around its part in a column.", "columns: 2;"),
        LayoutProperty("column-count", true, "The column count of columns: 1 to 12, or auto for none.", "column-count: 3;"),
        LayoutProperty("column-width", false, "A column width: layout needs a count. Use column-count.", "column-width: 60mm;"),
        LayoutProperty("column-rule", true, "A rule in the middle of the gap between columns that hold content: a width (0.5pt by default), a style and a colour. none, or a style of none or hidden, draws no rule. solid, dashed, dotted, double, groove and ridge are drawn; inset draws as ridge and outset as groove, as CSS draws column rules.", "column-rule: 0.5pt dashed #ccc;"),
        LayoutProperty("column-rule-color", true, "The colour of the column rule.", "column-rule-color: surface-300;"),
        LayoutProperty("column-rule-style", true, "How the column rule is drawn: solid, dashed, dotted, double, groove, ridge, inset or outset; none or hidden draws no rule.", "column-rule-style: dotted;"),
        LayoutProperty("column-rule-width", true, "The width of the column rule; thin, medium and thick are 0.75, 2.25 and 3.75 pt.", "column-rule-width: 1pt;"),
        LayoutProperty("column-fill", true, "balance makes the columns of the last page equally long (the default); auto fills them one after the other.", "column-fill: auto;"),
        LayoutProperty("column-span", true, "all sets the element across all columns of the element with columns it sits in, like span-columns; none keeps it in one column.", "column-span: all;"),
        LayoutProperty("float", true, "left or right puts the element at that edge of the column, with the content after it wrapping around it, like the float element; it needs a width. inline-start and inline-end are left and right; none keeps the element in the flow.", "float: right;"),
        LayoutProperty("shape-outside", true, "On an element with float: the outline the text wraps along. none and the box keywords are its box, ellipse() and circle() the ellipse inside it, polygon() with percentages of its box a polygon of 3 to 256 corners. Other shapes and url() are reported with AXT0244.", "shape-outside: polygon(0 0, 100% 0, 50% 100%);"),
        LayoutProperty("shape-margin", true, "On an element with float: the space between the float and the text beside it; 8pt by default.", "shape-margin: 4mm;"),
        Text("initial-letter", true, "On a text element: a drop cap that reaches down the given number of lines, like the drop-cap element; the paragraph keeps its text, not the style of inline elements inside. normal for none. A second number (the sink) is reported with AXT0244.", "initial-letter: 3;"),
        LayoutProperty("align-items", true, "Vertical alignment of the cells of a grid, a row element or a box with display: grid in their row: start, center or end; stretch and normal keep the top. A vertical attribute of the cell wins.", "align-items: center;"),
        LayoutProperty("align-content", true, "How the rows of a grid with a height share the height they leave free: start, center, end, space-between, space-around or space-evenly. normal and stretch are start. A grid or row element takes its height from CSS height and min-height. A box with display: grid and a height spreads the rows in its content. baseline is reported with AXT0244.", "align-content: space-between;"),
        LayoutProperty("align-self", true, "Vertical alignment of one cell, winning over align-items: start, center or end; auto takes align-items.", "align-self: end;"),
        LayoutProperty("justify-items", true, "Horizontal alignment of the content of the cells of a grid, a row element or a box with display: grid: start (left), center or end (right). The cell fills its track, so this sets the text alignment inside it; text-align on the content wins.", "justify-items: center;"),
        LayoutProperty("justify-content", true, "How the columns of a grid, a row element or a box with display: grid share the width their tracks leave free: start, center, end, space-between, space-around or space-evenly. left and right are start and end; normal and stretch are start. Tracks leave room only when none of them is fr. With a value other than start, the grid takes its whole width.", "justify-content: space-between;"),
        LayoutProperty("justify-self", true, "Horizontal alignment of the content of one cell, winning over justify-items; auto takes justify-items.", "justify-self: end;"),
        Paging("break-before", true, "page (also always) starts a new page before a block; right (also recto) and left (also verso) start it on a right-hand (odd) or left-hand (even) page, with a blank page in between when needed; avoid (also avoid-page) keeps the block on the page of the block before it, when both fit on one page.", "break-before: page;"),
        Paging("break-after", true, "page (also always) starts a new page after a block; right (also recto) and left (also verso) continue on a right-hand or left-hand page; avoid (also avoid-page) keeps the block on the page of the block after it, when both fit on one page, such as a heading and its first paragraph.", "break-after: avoid;"),
        Paging("break-inside", true, "avoid keeps a block or table row on one page.", "break-inside: avoid;"),
        Paging("page-break-before", true, "The CSS 2 form of break-before.", "page-break-before: always;"),
        Paging("page-break-after", true, "The CSS 2 form of break-after.", "page-break-after: always;"),
        Paging("page-break-inside", true, "The CSS 2 form of break-inside.", "page-break-inside: avoid;"),
        Paging("box-decoration-break", true, "On a box: slice lets it break across pages, open at each cut and without padding there (split=\"open\"); clone repeats the border and padding on each part (split=\"closed\"). The split attribute wins.", "box-decoration-break: slice;"),
        Paging("orphans", true, "Fewest lines of a paragraph left at the bottom of a page or column.", "orphans: 2;"),
        Paging("widows", true, "Fewest lines of a paragraph carried to the top of a page or column.", "widows: 2;"),
        Transform("transform", "2D and 3D transform functions: matrix, matrix3d, translate, translateX/Y/Z, translate3d, scale, scaleX/Y/Z, scale3d, rotate, rotateX/Y/Z, rotate3d, skew, skewX/Y and perspective. The element is painted transformed and keeps its place in the layout; with perspective, paths are projected and text keeps its characters.", "transform: perspective(600px) rotateY(25deg);"),
        Transform("transform-origin", "The fixed point of the transform: keywords, lengths or percentages of the border box; the centre by default.", "transform-origin: left bottom;"),
        Transform("backface-visibility", "hidden leaves the element out when its transform turns it away from the viewer.", "backface-visibility: hidden;"),
        Transform("perspective", "A perspective for the transformed children of the element: a length, or none.", "perspective: 800px;"),
        Transform("perspective-origin", "The vanishing point of perspective, in the element's border box; the centre by default.", "perspective-origin: 50% 0;"),
        Transform("transform-style", "preserve-3d paints the transformed children from back to front by depth; flat keeps document order. A preserve-3d element that is itself transformed keeps its children in the same 3D space, so a card flip or a cube of rotated faces inside a rotated box renders in 3D.", "transform-style: preserve-3d;"),
        Anchored("anchor-name", "Names the element for anchor positioning, such as --totals; the name works like an id: place elements, relative-to and connect elements refer to it. On an element that cannot take an id, such as strong, it is reported with AXT0244.", "anchor-name: --totals;"),
        Anchored("position-anchor", "On a place element without relative-to: the anchor name of the element it is placed at. On other elements it is reported with AXT0244, like the anchor() insets and position-area: in style attributes and in rules whose subject names a type or an id, when the template loads.", "position-anchor: --totals;"),
        Anchored("position", "absolute or fixed, as anchor positioning asks; the placed content takes no room either way. Other values are reported.", "position: absolute;"),
        Anchored("top", "On a place element: anchor(side) or calc(anchor(side) + length) puts the top edge of the content at that edge of the anchor element (top, bottom, center, start, end or a percentage). A name in anchor(--name bottom) wins over position-anchor. Plain lengths are reported.", "top: calc(anchor(bottom) + 8mm);"),
        Anchored("bottom", "On a place element: puts the bottom edge of the content at anchor(side), moved up by the length of calc(anchor(side) + length).", "bottom: anchor(top);"),
        Anchored("left", "On a place element: puts the left edge of the content at anchor(side): left, right, center, start, end or a percentage.", "left: anchor(left);"),
        Anchored("right", "On a place element: puts the right edge of the content at anchor(side), moved left by the length of calc(anchor(side) + length).", "right: anchor(right);"),
        Anchored("position-area", "On a place element: one or two of top, bottom, left, right, center, span-top, span-bottom, span-left, span-right and span-all: the cell of the 3 × 3 grid around the anchor element the content goes in. An axis with span-all or no keyword centres the content on the anchor element. top and left insets win over it.", "position-area: bottom span-left;"),
        Generated("content", "In ::before and ::after rules of text, heading, caption, list item, cell and inline elements: strings, counter(name, style), counters(name, separator, style), attr(name), target-counter(attr(href), page) (the page of the element the attribute names, as {page-of(…)}), target-counter(attr(href), name) of a heading or caption counter (its number, as {ref(…)}), target-text(attr(href)) (its title) and string(name) or string(name, last) (as {first-mark(…)} and {last-mark(…)}). Counters of h1 to h6 and caption[kind=…] rules become the numbering of headings and captions, as the numbering element does: tables of contents, bookmarks and references get the same numbers. On toc, list-of and index, ::after with leader(dotted) or leader(space) sets the leaders of the entries. none on the ::before of a numbered heading leaves it unnumbered. Quotes, pictures and other forms are reported with AXT0244.", "content: counter(h1) \".\" counter(h2) \" \";"),
        Generated("counter-increment", "Adds to counters when an element starts, by 1 or the number after the name. A counter that h1 to h6 or caption[kind=…] increments is a heading or caption counter of the numbering.", "counter-increment: chapter;"),
        Generated("counter-reset", "Sets counters back to 0 or the number after the name when an element starts. The numbering resets the counters of lower heading levels and the per-chapter caption counters by itself.", "counter-reset: section figure;"),
        Generated("counter-set", "Sets counters to 0 or the number after the name when an element starts, after counter-reset and before counter-increment.", "counter-set: chapter 4;"),
        Generated("string-set", "Records a value for the page, as a mark element with key and value does: the text of the element with content(), strings, counters and attr(). string(name) in the content of another element reads it back. On text, heading and list item elements.", "string-set: chapter content();"),
        new CssPropertyInfo("size", CssPropertyGroup.Page, true,
            "In @page: the page size, a name such as A4 or letter with an optional landscape or portrait, or a width and a height.", "@page { size: A4 landscape; }"),
        new CssPropertyInfo("margin", CssPropertyGroup.Page, true,
            "In @page: one to four page margins in CSS order; also margin-top, margin-right, margin-bottom and margin-left.",
            "@page { margin: 20mm 15mm; }"),
    ];

    /// <summary>At-rules we read, with their meaning.</summary>
    private static readonly (string Rule, string Meaning)[] AtDirectives =
    [
        ("@import", "Imports another style sheet through the template resolver."),
        ("@media", "print and all rules style the PDF. Inside @media print, display: none on a layer item (a place or watermark element) makes it screen-only; inside @media screen, display decides whether a layer item shows on screen, and the other properties are not applied."),
        ("@page", "Page size and margins of the default master, or of a named master: @page letter { … }. @page :left and :right with mirrored margins make facing pages; @page :first gives the first page of each section its own size and margins. :blank never matches."),
        ("@font-face", "Registers a font file under a family name: font-family and src: url(…), read through the template's file provider (data URIs, relative paths, allowed URLs)."),
    ];

    /// <summary>Pseudo-classes we match, with their meaning.</summary>
    private static readonly (string Rule, string Meaning)[] PseudoClasses =
    [
        (":root", "The document element."),
        (":first-child", "The first element among its siblings."),
        (":last-child", "The last element among its siblings."),
        (":only-child", "An element without element siblings."),
        (":empty", "An element without child elements or text."),
        (":nth-child", "Elements at positions An+B: odd, even, 3n+1."),
        (":nth-last-child", "Like :nth-child, counted from the end."),
    ];

    /// <summary>The value forms content can use, and whether we act on them.</summary>
    private static readonly (string Form, bool Supported, string Meaning)[] GeneratedForms =
    [
        ("\"text\"", true, "The text."),
        ("counter(name, style)", true, "The counter in decimal, lower-roman, upper-roman, lower-alpha or upper-alpha (-latin too), or nothing with none. Counters of h1 to h6 and caption[kind=…] become the numbering of headings and captions."),
        ("counters(name, \".\", style)", true, "The counter, as counter(): counters are not nested per element."),
        ("attr(name)", true, "The attribute value as text."),
        ("target-counter(attr(href), page)", true, "The page of the element the attribute names: {page-of(…)}."),
        ("target-counter(attr(href), h2)", true, "With a heading or caption counter: the number of that element, {ref(…)}."),
        ("target-text(attr(href))", true, "The title of the element: {title-of(…)}."),
        ("leader(dotted)", true, "In the ::after of toc, list-of and index: dot leaders; leader(space) for none. solid and other strings are drawn as dots."),
        ("string(name)", true, "{first-mark('name')}; string(name, last) is {last-mark('name')}. start and first-except are read as first."),
        ("content()", true, "In string-set: the text of the element, as the value of a mark element with a key."),
        ("none, normal", true, "No generated content; none on the ::before of a numbered heading leaves it unnumbered."),
        ("open-quote, close-quote", false, "Nothing; write the quotation mark as a string."),
        ("url(…), image()", false, "Nothing; put pictures in text with the inline element."),
        ("element(), running() and other functions", false, "Nothing; running elements are the header and footer of a master."),
    ];

    /// <summary>Pseudo-elements we generate, with their meaning.</summary>
    private static readonly (string Rule, string Meaning)[] PseudoElements =
    [
        ("::before", "Generated content before the text of the element, from the content property. :before works too."),
        ("::after", "Generated content after the text of the element, from the content property; on toc, list-of and index, leader() sets the leaders. :after works too."),
    ];

    /// <summary>The properties other than those of @page, by name.</summary>
    private static readonly Dictionary<string, CssPropertyInfo> ByName =
        All.Where(p => p.Group != CssPropertyGroup.Page).ToDictionary(p => p.Name, StringComparer.Ordinal);

    /// <summary>
    /// A non-negative length or a percentage of the parent, or null for a keyword.
    /// </summary>
    private static Length? OptionalLength(CssComponent part, CssMapContext context)
    {
        // Any identifier counts as a keyword with no length here, for example auto or none, so the
        // caller gets null and decides what the keyword means. The check runs before any
        // conversion, so a keyword never reaches RelativeToParent or CssValues.Length from this
        // method. Numbers, dimensions and percentages skip this branch and go on to the conversion
        // below.
        if (part.Is(CssTokenKind.Ident))
        {
            // Null here means "a keyword", not "no value", so a caller that read null as zero
            // would turn every keyword into a zero length.
            return null;
        }
        // The part is handed over as a one-element list. A result whose unit is Percent is kept as
        // a percentage rather than turned into points. Any other result, null included, is not
        // used beyond the test below, and the part is converted to points instead.
        Length? p = RelativeToParent([part]);
        // The property pattern is false both for a null result and for a unit other than Percent,
        // so only a percentage keeps its relative form. The with expression copies the context's
        // length settings with Percent cleared and leaves context unchanged, so the conversion to
        // points has no percentage basis; percentages are handled only by the first branch.
        // Example: 50% comes back from RelativeToParent as a percentage Length, while 10mm goes
        // through CssValues.Length to about 28.35 points and then through Length.FromPoints.
        Length value = p is { Unit: LengthUnit.Percent }
            ? p.Value
            : Length.FromPoints(CssValues.Length(part, context.Lengths with { Percent = null }));
        // The value, either a percentage or points, goes to NonNegative together with the original
        // part as a one-element list. This step is the difference from RequiredLength, which
        // returns its value without it.
        return NonNegative(value, [part]);
    }

    /// <summary>The repeat of one background-repeat keyword, or null for another word.</summary>
    internal static PictureRepeat? RepeatKeyword(string keyword) =>
        keyword switch
        {
            "repeat" => PictureRepeat.Repeat,
            "no-repeat" => PictureRepeat.NoRepeat,
            "space" => PictureRepeat.Space,
            "round" => PictureRepeat.Round,
            _ => null,
        };

    /// <summary>The error for a background position of parts the property does not understand.</summary>
    private static FormatException PositionError(IReadOnlyList<CssComponent> parts) =>
        new("'" + CssComponent.ToCss(parts) +
            "' is not a background position; write for example center, right top, 10% 20%, 4mm 2mm or right 4mm top 2mm.");

    /// <summary>The lower-cased ident of a value, or null for another kind.</summary>
    internal static string? LowerIdent(CssComponent part) =>
        part.Is(CssTokenKind.Ident) ? part.Token.Value.ToLowerInvariant() : null;

    /// <summary>A length, or a percentage of the parent.</summary>
    private static Length RequiredLength(CssComponent part, CssMapContext context)
    {
        // Unlike OptionalLength, there is no keyword check first. An identifier therefore goes
        // straight to RelativeToParent and, failing the percentage test, to CssValues.Length, and
        // whatever that does with a keyword is what the caller sees. The return type is a plain
        // Length, so nothing here returns null.
        Length? p = RelativeToParent([part]);
        // This is the same test as in OptionalLength: a null result and any unit other than
        // Percent both fail it, so only a percentage of the parent comes back unconverted.
        if (p is { Unit: LengthUnit.Percent })
        {
            // The percentage is returned as it is, still relative to the parent, so it is not yet
            // a number of points.
            return p.Value;
        }
        // Every other component is converted to points against a copy of the context's lengths
        // with Percent cleared, as in OptionalLength. No NonNegative step follows here, so this
        // method applies no sign check of its own; a negative length such as -4pt gets whatever
        // CssValues.Length returns for it.
        return Length.FromPoints(CssValues.Length(part, context.Lengths with { Percent = null }));
    }

    /// <summary>The border widths and colours per side, and one width for all sides.</summary>
    internal sealed partial class BorderState
    {
        /// <summary>
        /// Holds the border width of each side as doubles, kept apart from Width so that widths
        /// given per side and one width given for all sides can both be held.
        /// </summary>
        public double[] SideWidths { get; set; }

        /// <summary>
        /// Holds the colour of each side in an array of its own, separate from the widths, so a
        /// side's colour can be set without touching its width, as the border-color longhand sets
        /// colours only.
        /// </summary>
        public PdfColor[] SideColors { get; set; }

        /// <summary>
        /// Holds one width for all sides. The nullable type lets null mean "no single width
        /// stored", which is different from a width of 0 such as the one in border: 0.
        /// </summary>
        public double? Width { get; set; }
    }
}

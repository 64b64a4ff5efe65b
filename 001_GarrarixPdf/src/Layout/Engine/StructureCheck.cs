using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout.Engine
{
    /// <summary>
    /// What a piece of description holds, for the checks that refuse structure where it
    /// cannot work: in repeated headers and footers, in dynamic content and in content
    /// placed relative to an element.
    /// </summary>
    internal static class StructureCheck
    {
        /// <summary>
        /// Header and footer repeat on every page, so the structure a page holds is not
        /// part of the flow: a footnote would give each page a * and nothing to footnote
        /// it with, and a heading, caption or list there would be registered again for
        /// each page with page windows and numbers that mean nothing. This checks
        /// everything a header and footer could hold and is not out of flow.
        /// </summary>
        public const StructureContent NotInRepeated =
            StructureContent.Footnotes | StructureContent.Endnotes | StructureContent.SideNotes | StructureContent.IndexTerms |
            StructureContent.Headings | StructureContent.Captions | StructureContent.Lists | StructureContent.EndnoteLists |
            StructureContent.Marks | StructureContent.Tallies;

        /// <summary>
        /// Dynamic is laid out after the body is, so none of its structure reaches the
        /// first phase: a heading keeps its wrong output number, a table of contents is
        /// drawn empty, a footnote and endnote get no number.
        /// </summary>
        public const StructureContent NotInDynamic =
            StructureContent.Footnotes | StructureContent.Endnotes | StructureContent.IndexTerms |
            StructureContent.Headings | StructureContent.Captions | StructureContent.Lists | StructureContent.EndnoteLists;

        /// <summary>
        /// Content placed relative to an element is laid out after the whole flow, on
        /// the pages the body has already decided: a heading, caption or list there
        /// would be registered a second time and misnumber the rest of the document,
        /// and a page mark, page total or tally would record the wrong page.
        /// Footnotes and endnotes resolve anywhere; side notes do not.
        /// </summary>
        public const StructureContent NotInRelative =
            StructureContent.SideNotes | StructureContent.IndexTerms |
            StructureContent.Headings | StructureContent.Captions | StructureContent.Lists | StructureContent.EndnoteLists |
            StructureContent.Marks | StructureContent.Tallies;

        /// <summary>
        /// The flags of all nodes are ORed together; an empty list gives None.
        /// </summary>
        public static StructureContent Find(IReadOnlyList<Node> nodes)
        {
            var found = StructureContent.None;
            foreach (var node in nodes)
                found |= Find(node);
            return found;
        }

        private static StructureContent Find(Node node)
        {
            // Nesting can go as deep as the description does. This throws
            // InsufficientExecutionStackException before the recursion could overflow the stack
            // and end the process.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            switch (node)
            {
                case TextNode text:
                    return Find(text);
                case DropCapNode drop:
                    return Find(drop.Paragraph);
                // A generated list counts as Lists, whatever it would gather.
                case TocNode:
                    return StructureContent.Lists;
                case EndnotesNode:
                    return StructureContent.EndnoteLists;
                // Children gives nothing for a table, so its cells are walked here. Head,
                // KnownBody and Foot must not be null, or Concat throws; GridCells may be null.
                case TableNode table:
                {
                    var total = StructureContent.None;
                    foreach (var row in table.Spec.Head.Concat(table.Spec.KnownBody).Concat(table.Spec.Foot))
                        foreach (var cell in row.Cells)
                            total |= Find(cell.Content);
                    foreach (var cell in table.Spec.GridCells ?? new List<CellSpec>())
                        total |= Find(cell.Content);
                    return total;
                }
            }
            // A node type neither matched above nor known to Children holds no structure and adds
            // None.
            var children = Children(node);
            return children == null ? StructureContent.None : Find(children);
        }

        private static StructureContent Find(TextNode text)
        {
            // A heading level wins over a caption, so a text that has both counts only as
            // Headings. A level of zero or less is no heading.
            var total = text.HeadingLevel > 0 ? StructureContent.Headings
                      : text.Caption.HasValue ? StructureContent.Captions
                      : StructureContent.None;
            // A span without a field gives a null kind, which maps to None. So does any field kind
            // not listed here.
            foreach (var span in text.Spans)
                total |= span.Field?.Kind switch
                {
                    FieldKind.Footnote => StructureContent.Footnotes,
                    FieldKind.Endnote => StructureContent.Endnotes,
                    FieldKind.SideNote => StructureContent.SideNotes,
                    FieldKind.IndexTerm => StructureContent.IndexTerms,
                    FieldKind.Mark => StructureContent.Marks,
                    FieldKind.Tally => StructureContent.Tallies,
                    _ => StructureContent.None,
                };
            return total;
        }

        /// <summary>Where a node's children are, when the node's type alone does not give them away.</summary>
        private static IReadOnlyList<Node> Children(Node node)
        {
            // This is checked before the switch, so any node that is a BoxNode uses the box's
            // children, whatever other type it also is.
            if (node is BoxNode box) return box.Children;
            switch (node)
            {
                case IndentNode indent: return indent.Children;
                case ContainerNode container: return container.Children;
                case PlaceNode place: return place.Children;
                case ColumnsNode columns: return columns.Children;
                case SpanColumnsNode spanning: return spanning.Children;
                case FloatNode floats: return floats.Children;
                case RotateNode rotated: return rotated.Children;
                case ShapeNode shape: return shape.Children;
                case BackdropNode backdrop: return backdrop.Children;
                // Only a RelativePlaceSpec exposes content. Its content is walked, so structure
                // inside relative content nested elsewhere is found too.
                case RelativeNode { Spec: RelativePlaceSpec spec }: return spec.Content;
                default: return null;
            }
        }

        /// <summary>
        /// A message lists the names in this order. A flag missing from this table is never named.
        /// </summary>
        private static readonly (StructureContent, string)[] Words =
        {
            (StructureContent.Footnotes, "footnotes"), (StructureContent.Endnotes, "endnotes"),
            (StructureContent.SideNotes, "side notes"), (StructureContent.IndexTerms, "index terms"),
            (StructureContent.Headings, "headings"), (StructureContent.Captions, "captions"),
            (StructureContent.Lists, "tables of contents, lists or indexes"), (StructureContent.EndnoteLists, "lists of endnotes"),
            (StructureContent.Marks, "marks"), (StructureContent.Tallies, "tallies"),
        };

        public static string Describe(StructureContent found)
        {
            var words = new List<string>();
            foreach (var (flag, name) in Words)
                if ((found & flag) != 0) words.Add(name);
            // found must hold at least one flag from Words; with none, words[^1] throws. Two names
            // are joined by "and": "footnotes and headings". Three give "footnotes, headings and
            // captions".
            return words.Count == 1
                ? words[0]
                : string.Join(", ", words.Take(words.Count - 1)) + " and " + words[^1];
        }

        /// <summary>
        /// The refusal for a header or footer that holds structure, on the master it
        /// would repeat on.
        /// </summary>
        public static string Repeated(string slot, string master, StructureContent found) =>
            $"The {slot} of {(master == null ? "the default master" : "the master '" + master + "'")} holds {Describe(found)}. " +
            "Headers and footers repeat on every page and are no part of the flow, so these get no number, note, entry or page there: " +
            "a footnote shows * with no note. Put them in the flow; for a running heading use {Running.Heading(level: 1)} " +
            "or a mark read with Running.FirstMark(...).";

        public static string Dynamic(StructureContent found) =>
            $"Dynamic(...) content holds {Describe(found)}. It is built while its page is laid out, after heading numbers, notes and lists were read from the description, so these get no number, note or entry: a heading is not numbered and not in the table of contents, a footnote shows * with no note, and a table of contents is empty. Add them outside Dynamic(...); for content that changes per page use a when: condition or a field.";

        /// <summary>
        /// The message says footnotes and endnotes work there, which matches NotInRelative leaving
        /// both out. placement opens the sentence as given.
        /// </summary>
        public static string Relative(string placement, StructureContent found) =>
            $"{placement} places content that holds {Describe(found)}. Content placed relative to an element is laid out once the " +
            "pages are final, so these get no number, entry or page: page references, marks and tallies in it do not reach fields. " +
            "Footnotes and endnotes work there. Put the others in the flow, or place the content with Place(...) at a fixed position.";

    }
}

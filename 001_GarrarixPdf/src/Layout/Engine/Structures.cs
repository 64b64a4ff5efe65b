using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine
{
    /// <summary>
    /// What a generated list asks for: which kind of list, down to which depth, from which
    /// part of the document, which kind of caption it gathers, what the title reads, and
    /// whether entries get dot leaders and links. Immutable and a value.
    /// </summary>
    internal sealed record TocSpec(TocKind Kind, int Depth, TocScope Scope, CaptionKind Caption,
                                   string Title, bool Leaders, bool Links);

    /// <summary>
    /// A generated list - a table of contents, an index or a list of captions - where the
    /// description places it in the flow.
    /// </summary>
    internal sealed class TocNode : Node
    {
        public TocNode(TocSpec spec) { Spec = spec; }
        public TocSpec Spec { get; }
        /// <summary>
        /// Contents and Index have fixed names. Every other kind is named by its caption kind, e.g.
        /// "ListOf(Table)".
        /// </summary>
        public override string Describe() => Spec.Kind switch
        {
            TocKind.Contents => "TableOfContents",
            TocKind.Index => "Index",
            _ => "ListOf(" + Spec.Caption + ")",
        };
    }

    /// <summary>
    /// One entry of a generated list: its number, title and page, set with an indent and
    /// a hang, optionally with dot leaders and a link to the entry it lists.
    /// </summary>
    internal sealed class LeaderNode : Node
    {
        public LeaderNode(string number, IReadOnlyList<TextSpan> title, TextSpan page,
                          StyleRequest style, double indent, double hang, bool leaders, StructureEntry link = null)
        {
            Number = number; Title = title; Page = page;
            Style = style; Indent = indent; Hang = hang; Leaders = leaders; Link = link;
        }

        public string Number { get; }
        public IReadOnlyList<TextSpan> Title { get; }
        public TextSpan Page { get; }
        public StyleRequest Style { get; }
        public double Indent { get; }
        public double Hang { get; }
        public bool Leaders { get; }
        public StructureEntry Link { get; }
        /// <summary>
        /// The constructor does not set Entry, unlike Link. It stays null unless an initializer
        /// sets it.
        /// </summary>
        public StructureEntry Entry { get; init; }

        /// <summary>
        /// The title's spans are joined by their ToString text and shortened by Node.Excerpt before
        /// they are quoted.
        /// </summary>
        public override string Describe() => "Entry(\"" + Node.Excerpt(string.Concat(Title.Select(t => t.ToString()))) + "\")";
    }
}

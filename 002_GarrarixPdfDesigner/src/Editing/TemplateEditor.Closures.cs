/*
 * Small state-holding classes whose methods carry out single template edits and the filters those
 * edits need. PageMoveEdit.Move moves a run of blocks to a new position, wrapping it in new page
 * breaks chosen by how the source and destination sections relate, then lets the editor tidy
 * breaks in each unit it touched. SectionSetupEdit.Apply writes a page setup onto the section's
 * break or unit and onto the right master, copying a master that other units share. The wrapper
 * and letter-zone classes set attributes or call the editor's rewrap and unwrap helpers. The rest
 * are predicate holders plus static delegate slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
    private sealed partial class PageMoveEdit
    {
        internal Garrarix.Pdf.Templates.Syntax.AxtNode Move()
        {
            // These sets and maps use reference equality, so two elements with equal content stay
            // distinct. They are all filled before or during the move and then handed to
            // TidyBreaks.
            HashSet<AxtElement> forced = new(ReferenceEqualityComparer.Instance);
            HashSet<AxtElement> built = new(ReferenceEqualityComparer.Instance);
            // For each section break, records the master in effect before it. This is captured
            // before any block moves, so TidyBreaks can compare against the layout as it was
            // before the move.
            Dictionary<AxtElement, string> masterBefore = new(ReferenceEqualityComparer.Instance);
            // When source and target are one unit it is scanned once; otherwise both are scanned.
            AxtElement[] units = sameUnit ? new[] { body } : new[] { body, target };
            foreach (AxtElement unit in units)
                    {
                        foreach (AxtElement br in unit.Elements().Where(IsSectionBreak))
                            masterBefore[br] = TemplateEditor.MasterNameBefore(unit, br);
                    }
            Dictionary<AxtElement, AxtElement?> receivingBefore = new(ReferenceEqualityComparer.Instance);
            // The last block of each unit if it is a plain break, else null, taken before the
            // move. When body and target are the same element, the target entry overwrites this
            // one.
            receivingBefore[body] = blocks.Count > 0 && IsPlainBreak(blocks[^1])
                ? blocks[^1]
                : null;
            receivingBefore[target] = targetBlocks.Count > 0 && IsPlainBreak(targetBlocks[^1])
                ? targetBlocks[^1]
                : null;
            // The block just before the insertion index and the block now at it. afterTarget is
            // null when inserting at the end, which means the chain is appended.
            AxtElement? prevBE = at > 0 ? targetBlocks[at - 1] : null;
            AxtElement? afterTarget = at < targetBlocks.Count ? targetBlocks[at] : null;
            // The blocks directly before and after the moved range [first, last] in the source are
            // forced, because the move makes them neighbours.
            if (first > 0) forced.Add(blocks[first - 1]);
            if (last + 1 < blocks.Count) forced.Add(blocks[last + 1]);
            // True when the destination section is empty (Start equals End) but owns a break.
            bool newSecond = dst.Start == dst.End && dst.BreakIndex >= 0;
            bool fix = editor.SameNamedMaster(src.Master, dst.Master);
            string? assignMaster = null;
            bool assignFlowMaster = false;
            // Chain elements are inserted before this element; null means they are appended to the
            // target.
            AxtElement? boundary = afterTarget;
            List<AxtElement> chain;
            // Same-named masters: the run is framed by two master-less breaks. Moving [A, B] gives
            // [break, A, B, break], so gap is sized to 2 + count.
            if (fix)
            {
                AxtElement b = NewPageBreak(null);
                List<AxtElement> rest = moving;
                List<AxtElement> gap = new(2 + rest.Count);
                // SetCount gives the list its final length without adding items, so the span below
                // can be filled in place.
                CollectionsMarshal.SetCount(gap, 2 + rest.Count);
                Span<AxtElement> s = CollectionsMarshal.AsSpan(gap);
                int n = 0;
                s[n++] = b;
                Span<AxtElement> restSpan = CollectionsMarshal.AsSpan(rest);
                restSpan.CopyTo(s.Slice(n, restSpan.Length));
                n += restSpan.Length;
                s[n++] = NewPageBreak(null);
                chain = gap;
            }
            else if (newSecond)
            {
                // An empty destination section already has its break, so the run moves with no
                // added breaks.
                chain = moving.ToList();
            }
            else if (at == 0)
            {
                // Moving to index 0: the run goes first and a break carrying the destination's
                // master follows it. [A] becomes [A, break(dstMaster)], and the target's flow
                // master then becomes the source master.
                AxtElement rec = NewPageBreak(BreakMaster(dst));
                List<AxtElement> subject = moving;
                List<AxtElement> added = new(1 + subject.Count);
                CollectionsMarshal.SetCount(added, 1 + subject.Count);
                Span<AxtElement> s = CollectionsMarshal.AsSpan(added);
                int n = 0;
                subject.CopyTo(s.Slice(n, subject.Count));
                n += subject.Count;
                s[n] = rec;
                chain = added;
                built.Add(rec);
                assignMaster = src.Master;
                assignFlowMaster = true;
            }
            else if (at == dst.Start && dst.BreakIndex >= 0)
            {
                // Inserting at the start of a section that has a break: the chain goes before that
                // break, led by a new break with the source master. The existing break then still
                // opens the destination section after the moved run.
                boundary = targetBlocks[dst.BreakIndex];
                AxtElement sep = NewPageBreak(BreakMaster(src));
                List<AxtElement> subject = moving;
                List<AxtElement> added = new(1 + subject.Count);
                CollectionsMarshal.SetCount(added, 1 + subject.Count);
                Span<AxtElement> s = CollectionsMarshal.AsSpan(added);
                int n = 0;
                s[n++] = sep;
                Span<AxtElement> tailSpan = CollectionsMarshal.AsSpan(subject);
                tailSpan.CopyTo(s.Slice(n, tailSpan.Length));
                n += tailSpan.Length;
                chain = added;
            }
            else
            {
                // General case: a leading break with the source master. A trailing break with the
                // destination master is added only when the insertion is inside the destination
                // section (at < dst.End). For example, at 5 with End 8 gives [break(src), A, B,
                // break(dst)]; at 8 gives no trailing break.
                AxtElement rec = NewPageBreak(BreakMaster(src));
                List<AxtElement> subject = moving;
                List<AxtElement> added = new(1 + subject.Count);
                CollectionsMarshal.SetCount(added, 1 + subject.Count);
                Span<AxtElement> s = CollectionsMarshal.AsSpan(added);
                int n = 0;
                s[n++] = rec;
                Span<AxtElement> tailSpan = CollectionsMarshal.AsSpan(subject);
                tailSpan.CopyTo(s.Slice(n, tailSpan.Length));
                n += tailSpan.Length;
                chain = added;
                if (at < dst.End)
                    chain.Add(NewPageBreak(BreakMaster(dst)));
            }
            // Elements without a parent were just created and are attached; existing ones are
            // relocated. Each goes before the same boundary, so chain order is kept.
            foreach (AxtElement m in chain)
            {
                        bool isNew = m.Parent is null;
                        if (boundary is not null)
                        {
                            if (isNew) boundary.AddBeforeSelf(m);
                            else m.MoveBefore(boundary);
                        }
                        else if (isNew) target.AppendChild(m);
                        else m.MoveTo(target);
            }
            // Every page break in the chain, new or moved, is forced. Section breaks are also
            // marked as built.
            foreach (AxtElement br in chain.Where(IsPageBreak))
                    {
                        forced.Add(br);
                        if (IsSectionBreak(br)) built.Add(br);
                    }
            if (assignFlowMaster)
                editor.SetFlowMaster(target, assignMaster);
            if (prevBE is not null) forced.Add(prevBE);
            if (boundary is not null) forced.Add(boundary);
            // Tidies the target, passing the plain break that ended it before the move.
            editor.TidyBreaks(target, forced, built, masterBefore,
                receivingBefore[target]);
            if (!sameUnit)
                {
                    if (emptiesSource)
                    {
                        // The source body is removed whole; each master it
                        // named is then pruned.
                        List<string> leftMasters = body.Descendants()
                            .Prepend(body)
                            .Select(e => e.GetAttribute("master"))
                            .OfType<string>()
                            .ToList();
                        // The master names are gathered before the body is removed.
                        body.Remove();
                        foreach (string name in leftMasters)
                            editor.PruneMaster(name);
                    }
                    else editor.TidyBreaks(body, forced, built, masterBefore,
                        receivingBefore[body]);
                }
            // Returns the first moved element, so moving must not be empty.
            return moving[0];
        }

        /// <summary>
        /// Builds the markup as text, escaping the master name, reindents it with this edit's
        /// indent and newline, and parses it under the editor's limits. A null master gives a bare
        /// page-break.
        /// </summary>
        internal Garrarix.Pdf.Templates.Syntax.AxtElement NewPageBreak(string? master) =>
            Garrarix.Pdf.Templates.Syntax.AxtElement.Parse(
                TemplateEditor.Reindent(
                    master is null ? "<page-break/>" : "<page-break master=\"" + TemplateEditor.AttributeEscape(master) + "\"/>",
                    indent, newline),
                TemplateEditor.Limits);

        /// <summary>
        /// Uses the section's own master, falling back to BreakMasterOfFirst for the section.
        /// </summary>
        internal string? BreakMaster(TemplateEditor.FlowSection s) => s.Master ?? editor.BreakMasterOfFirst(s);
    }

    /// <summary>
    /// Predicate holder matching elements whose name attribute equals name.
    /// </summary>
    private sealed class MasterNameFilter
    {
        public string name;

        internal bool IsNamed(Garrarix.Pdf.Templates.Syntax.AxtElement m) =>
            m.GetAttribute("name") == name;
    }

    /// <summary>
    /// Field holder for one page-setup edit. sharing counts the units using the section's master,
    /// and before is the snapshot passed to EngineProblem.
    /// </summary>
    private sealed class SectionSetupEdit
    {
        public PageSection section;

        public SectionSetup setup;

        public Garrarix.Pdf.Templates.Syntax.AxtElement? breakElement;

        public Garrarix.Pdf.Templates.Syntax.AxtElement unit;

        public bool wholeDocument;

        public List<Garrarix.Pdf.Templates.Syntax.AxtElement> masters;

        public List<Garrarix.Pdf.Templates.Syntax.AxtElement> pages;

        public TemplateEditor editor;

        public bool pageChanged;

        public int sharing;

        public List<Garrarix.Pdf.Templates.Syntax.AxtElement>? run;

        public byte[] before;

        internal bool IsOtherFlowSection(PageSection s) => s != section && !s.IsFixedPage;

        /// <summary>True for sections rendered through the given master name.</summary>
        internal bool UsesTargetMaster(PageSection s) =>
            s.Master == TemplateEditor.NameOrNull(setup.Master);

        internal Garrarix.Pdf.Templates.Syntax.AxtNode Apply()
        {
            // Starts as the current master. If the setup names another, the reference is written
            // on the break element, or on the unit when there is no break.
            string? targetName = section.Master;
            if (setup.Master != section.Master)
            {
                targetName = TemplateEditor.NameOrNull(setup.Master);
                TemplateEditor.SetOrRemove(breakElement ?? unit, "master", targetName);
            }
            // Whole-document setup also creates the target master for a flow section when none
            // exists by that name.
            if (wholeDocument)
            {
                // Apply to every master and page root, bound to a section or not.
                foreach (AxtElement m in masters.Concat(pages))
                    TemplateEditor.SetPageAttributes(m, setup);
                if (!section.IsFixedPage
                    && editor.MasterNamed(targetName) is null)
                {
                    TemplateEditor.SetPageAttributes(
                        editor.NewMaster(targetName, null), setup);
                }
            }
            else if (pageChanged)
            {
                // A fixed page carries its page attributes on the unit itself; flow sections carry
                // them on a master.
                if (section.IsFixedPage)
                {
                    TemplateEditor.SetPageAttributes(unit, setup);
                }
                else
                {
                    AxtElement? existing = editor.MasterNamed(targetName);
                    if (existing is null || sharing > 1)
                    {
                        // Create a new master: either no master exists under the
                        // existing name, or the master is used by multiple units
                        // and editing it would leak changes to the others.
                        string newName =
                            existing is null && sharing <= 1
                                ? targetName
                                : editor.UniqueMasterName();
                        existing = editor.NewMaster(newName, existing);
                        // The reference is repointed only when a unique name was generated.
                        if (newName != targetName)
                            TemplateEditor.SetOrRemove(
                                breakElement ?? unit, "master", newName);
                    }
                    TemplateEditor.SetPageAttributes(existing, setup);
                    TemplateEditor.SetOrRemove(existing, "facing",
                        setup.Facing ? "true" : null);
                }
            }
            if (section.IsFixedPage)
            {
                // Only fixed pages get a background. The trimmed value goes through NameOrNull
                // before SetOrRemove sets or drops the attribute.
                string? value = TemplateEditor.NameOrNull(setup.Background.Trim());
                TemplateEditor.SetOrRemove(unit, "background", value);
            }
            if (!section.StartsWithBreak)
            {
                // A start cannot exist without a numbering style.
                string? style = TemplateEditor.NameOrNull(setup.PageNumbering.Trim());
                TemplateEditor.SetOrRemove(unit, "page-numbering", style);
                TemplateEditor.SetOrRemove(unit, "page-start",
                    style is null ? null : TemplateEditor.NameOrNull(setup.PageStart.Trim()));
            }
            // Columns are clamped to 1–4, so 0 becomes 1 and 7 becomes 4.
            editor.SetColumnsNow(run, unit,
                Math.Clamp(setup.Columns, 1, 4),
                setup.ColumnGap.Trim());
            // Returns the break element when there is one, since that is where the master
            // reference lives.
            return breakElement ?? unit;
        }

        /// <summary>
        /// Delegates to EngineProblem with the snapshot taken before the edit.
        /// </summary>
        internal string? Problem() => editor.EngineProblem(before);
    }

    private sealed class WrapperEdit
    {
        public TemplateEditor editor;

        public AxtElement wrapper;

        public AxtElement content;

        internal AxtNode Unwrap()
        {
            // UnwrapNow may return null; the standard attribute is then left alone and null is
            // returned.
            AxtElement? p = editor.UnwrapNow(wrapper);
            p?.RemoveAttribute("standard");
            return p;
        }

        internal AxtNode ClearStandard()
        {
            content.RemoveAttribute("standard");
            return content;
        }
    }

    private sealed class WrapperPlacement
    {
        public string side;

        public string floatWidth;

        public IReadOnlyList<KeyValuePair<string, string>> place;

        public TemplateEditor.WrapperEdit edit;

        /// <summary>
        /// Only changes the side of the current wrapper; the wrapper kind stays the same.
        /// </summary>
        internal AxtNode SetSide()
        {
            edit.wrapper.SetAttribute("side", side);
            return edit.wrapper;
        }

        /// <summary>
        /// Replaces the wrapper with a float carrying the side and floatWidth.
        /// </summary>
        internal AxtNode ToFloat() => edit.editor.Rewrap(
            edit.content, edit.wrapper, "float",
            [
                new KeyValuePair<string, string>("side", side),
                new KeyValuePair<string, string>("width", floatWidth),
            ]);

        /// <summary>
        /// Replaces the wrapper with a place wrapper using the prepared attribute pairs.
        /// </summary>
        internal AxtNode ToPlace() => edit.editor.Rewrap(edit.content, edit.wrapper, "place", place);
    }

    private sealed class LetterZoneEdit
    {
        public TemplateEditor editor;

        public LetterZoneBox zone;

        public AxtElement window;

        public AxtElement element;

        internal AxtNode MarkWindow()
        {
            // Tags the window element with the zone's standard.
            window.SetAttribute("standard", zone.Standard);
            return window;
        }

        internal AxtNode PlaceInZone()
        {
            // Setting the zone and passing null for x, y, width and anchor, so zone placement
            // replaces explicit position attributes.
            TemplateEditor.SetOrRemove(element,
            [
                new KeyValuePair<string, string>("zone", zone.Key),
                new KeyValuePair<string, string>("x", null!),
                new KeyValuePair<string, string>("y", null!),
                new KeyValuePair<string, string>("width", null!),
                new KeyValuePair<string, string>("anchor", null!),
            ]);
            return element;
        }
    }

    private sealed class LetterZoneUnwrap
    {
        public AxtElement around;

        public TemplateEditor.LetterZoneEdit zoneEdit;

        internal AxtNode Unwrap()
        {
            // The unwrapped element is tagged with the zone's standard, unlike WrapperEdit.Unwrap,
            // which removes it.
            AxtElement? p = zoneEdit.editor.UnwrapNow(around);
            p?.SetAttribute("standard", zoneEdit.zone.Standard);
            return p;
        }
    }

    /// <summary>
    /// Predicate pair for one master name: elements that refer to it and the master element that
    /// defines it.
    /// </summary>
    private sealed class MasterUsage
    {
        public string name;

        internal bool UsesMaster(AxtElement e) => e.GetAttribute("master") == name;

        internal bool IsMaster(AxtElement m) => m.GetAttribute("name") == name;
    }

    private sealed class MovingSelection
    {
        public HashSet<AxtElement> all;

        /// <summary>True when an ancestor is also in the moving set.</summary>
        internal bool HasMovingAncestor(AxtElement element)
        {
            // Walks the parent chain up to the root, so each call costs time in proportion to the
            // element's depth.
            for (AxtElement? a = element.Parent as AxtElement; a is not null; a = a.Parent as AxtElement)
                if (all.Contains(a)) return true;
            return false;
        }

        /// <summary>
        /// Keeps only selected elements with no selected ancestor, so each subtree is handled once.
        /// </summary>
        internal bool IsTopmost(AxtElement e) => !HasMovingAncestor(e);
    }

    private sealed class ClassFilter
    {
        public string name;

        /// <summary>Exact match against the <c>class</c> attribute's space-separated names.</summary>
        internal bool HasClass(AxtElement e) =>
            ClassTokens(e).Contains(name, StringComparer.Ordinal);
    }

    private sealed class DirectiveOpenFilter
    {
        public List<SourcePosition> spots;

        /// <summary>
        /// True for an <c>AXT0103</c> diagnostic on the line of a collected
        /// directive-open position, at its column or one column before it.
        /// </summary>
        internal bool IsDirectiveOpenError(TemplateDiagnostic d) =>
            d.Code == "AXT0103" && spots.Any(s => s.Line == d.Line && (d.Column == s.Column || d.Column == s.Column - 1));
    }

    /// <summary>
    /// Static, so each delegate stored here is shared by every TemplateEditor instance.
    /// </summary>
    private static class DelegateCache
    {
        public static Func<char, bool> CharTest;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, Garrarix.Pdf.Designer.Services.SourcePosition> PositionOf;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, bool> FirstElementTest;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, bool> SecondElementTest;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, bool> ThirdElementTest;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, IEnumerable<Garrarix.Pdf.Templates.Syntax.AxtElement>> ChildSelector;

        public static Func<string, bool> TextTest;

        public static Converter<Garrarix.Pdf.Templates.Syntax.AxtElement, Garrarix.Pdf.Designer.Services.SourcePosition> PositionConverter;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, string> TextSelector;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, IEnumerable<Garrarix.Pdf.Templates.Syntax.AxtElement>> DescendantSelector;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, int> FirstNumberSelector;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, int> SecondNumberSelector;

        public static Func<Garrarix.Pdf.Templates.Syntax.AxtElement, bool> FourthElementTest;
    }
}


/*
 * Resolves CSS for one element frame at a time: it asks the rule index for candidate rules, keeps
 * the ones whose selectors match, adds the inline style last, and cascades them into a single
 * declaration list. Declarations without an `Apply` action are written straight onto the frame's
 * layout fields. Declarations with one are either passed down to children or interned into a
 * generated style name. `Resolve`, `AlignClass` and `Name` share the `_names` table and the
 * `Generated` list, so every registered style gets a distinct name. Inheritance reads
 * `frame.ParentFrame.PassDown`, so a parent must be resolved before its children for its
 * declarations to reach them.
 */
#pragma warning disable CS0649
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    private sealed partial class CssRenderState
    {
        /// <summary>
        /// Matches the rules against one element and cascades what matched into the shapes the
        /// renderer already reads. The element's own <c>style</c> attribute is the last cascade
        /// step, so it overrides the matched rules.
        ///
        /// <para><c>stylable</c> says whether the element may get a generated style name. When it
        /// is false, only the inherited declarations are passed down to its children.</para>
        /// </summary>
        public void Resolve(CssFrame frame, bool stylable)
        {
            // Without rules that need matching, only a stylable element carrying two or more
            // of the sheet's classes is looked at.
            if (!_css.NeedsMatching && !(stylable && CountSheetClasses(frame) >= 2))
                return;

            // The index narrows the sheet to candidate rules; `Matches` decides which apply.
            var matched = new List<(IReadOnlyList<CssCompiledDeclaration> Declarations,
                                    int Specificity, int Order)>();

            // Stays true while every matched rule is the same single-class selector whose
            // declarations are all plain styling ones.
            string? singleClass = null;
            // Lets the element skip a generated name when the sheet's class rule already covers
            // everything that matched.
            bool sheetOwnsClasses = true;

            // The index only narrows the list by name, id and classes, so each candidate is still
            // tested against the full selector below.
            foreach (int index in _css.Index.Candidates(frame.Name, frame.Id, frame.Classes))
            {
                CssStyleRule rule = _css.Rules[index];
                if (!rule.Selector.Matches(frame))
                    continue;
                matched.Add((rule.Declarations, rule.Selector.Specificity, rule.Order));
                // For example, two matched `.card` rules keep the flag true, while `.a` followed
                // by `.b`, a non-class selector, or any `!important` or layout declaration turns
                // it off.
                string? their = rule.Selector.SingleClass;
                if (their is null || (singleClass is not null && their != singleClass)
                    || rule.Declarations.Any(d => d.Important || d.Apply is null))
                    sheetOwnsClasses = false;
                // Remembers the first single class seen, which later rules are compared against.
                singleClass ??= their;
            }

            // The element's own inline style — last, so it outranks every matched rule
            // whatever the specificity.
            IReadOnlyList<CssCompiledDeclaration>? inline = frame.Element.InlineStyle;
            if (inline != null && inline.Count > 0)
            {
                // Inline style means the result is no longer just the sheet's class, so the
                // shortcut is turned off.
                matched.Add((inline, 1000000, int.MaxValue));
                sheetOwnsClasses = false;
            }

            // The cascade result is reused below by the switch, by the `fill`/padding/margin
            // lookups, and by pass-down and naming.
            var own = CompiledCss.Cascade(matched);

            // Declarations with no `Apply` action are layout settings and only reach the frame
            // through this switch; declarations with an action go into the generated style further
            // down.
            foreach (CssCompiledDeclaration declaration in own.Where(d => d.Apply is null))
            {
                switch (declaration.Key)
                {
                    case "display":
                        frame.Display = (string)declaration.Value;
                        // Only the exact value "none" hides the element; any other display value
                        // leaves it shown.
                        frame.Hidden = frame.Display == "none";
                        break;
                    case "break-before":
                        // A value of `true` or a `BreakTo` forces a break, and only a `BreakTo`
                        // carries a target. The string "avoid" gives BreakBefore false, target 0
                        // and AvoidBreakBefore true.
                        frame.BreakBefore = declaration.Value is true or BreakTo;
                        frame.BreakBeforeTo = declaration.Value is BreakTo to ? to : 0;
                        frame.AvoidBreakBefore = declaration.Value as string == "avoid";
                        break;
                    case "break-after":
                        frame.BreakAfter = declaration.Value is true or BreakTo;
                        frame.BreakAfterTo = declaration.Value is BreakTo from ? from : 0;
                        frame.AvoidBreakAfter = declaration.Value as string == "avoid";
                        break;
                    case "text-transform":
                        frame.TextTransform = (string)declaration.Value;
                        break;
                    case "white-space":
                        frame.WhiteSpace = (string)declaration.Value;
                        break;
                    case "grid-template-columns":
                        frame.GridColumns = (string)declaration.Value;
                        break;
                    case "row-gap":
                        frame.RowGap = (double)declaration.Value;
                        break;
                    case "column-gap":
                        frame.ColumnGap = (double)declaration.Value;
                        break;
                    case "align-items":
                        // These nullable casts let a null value clear the alignment, where a plain
                        // enum cast would throw.
                        frame.AlignItems = (VerticalAlign?)declaration.Value;
                        break;
                    case "align-self":
                        frame.AlignSelf = (VerticalAlign?)declaration.Value;
                        break;
                    case "justify-items":
                        frame.JustifyItems = (Align?)declaration.Value;
                        break;
                    case "justify-self":
                        frame.JustifySelf = (Align?)declaration.Value;
                        break;
                    case "justify-content":
                        frame.JustifyContent = (GridDistribution)declaration.Value;
                        break;
                    case "align-content":
                        frame.AlignContent = (GridDistribution)declaration.Value;
                        break;
                    case "break-inside":
                        frame.AvoidBreak = (bool)declaration.Value;
                        break;
                    case "box-decoration-break":
                        frame.BoxSplit = (BoxSplit)declaration.Value;
                        break;
                    case "opacity":
                        frame.Opacity = (double)declaration.Value;
                        break;
                    case "height":
                        frame.Height = (double)declaration.Value;
                        break;
                    case "min-height":
                        frame.MinHeight = (double)declaration.Value;
                        break;
                    case "transform":
                        frame.Transform = (string)declaration.Value;
                        break;
                    case "transform-origin":
                        frame.TransformOrigin = (string)declaration.Value;
                        break;
                    case "backface-visibility":
                        frame.BackfaceHidden = (bool)declaration.Value;
                        break;
                    case "perspective":
                        frame.Perspective = (double)declaration.Value;
                        break;
                    case "perspective-origin":
                        frame.PerspectiveOrigin = (string)declaration.Value;
                        break;
                    case "transform-style":
                        frame.Preserve3D = (bool)declaration.Value;
                        break;
                    case "anchor-name":
                        frame.AnchorName = (string)declaration.Value;
                        break;
                    case "position-anchor":
                        frame.PositionAnchor = (string)declaration.Value;
                        break;
                    case "bottom" or "top" or "left" or "right":
                        (frame.Insets ??= new())[declaration.Key] = (CssAnchorInset)declaration.Value;
                        break;
                    case "position-area":
                        frame.PositionArea = (CssPositionArea)declaration.Value;
                        break;
                    case "width-points":
                        // `as double?` gives null for any value that is not a double, so such a
                        // value clears the width instead of throwing.
                        frame.Width = declaration.Value as double?;
                        break;
                    case "min-width-points":
                        frame.MinWidth = declaration.Value as double?;
                        break;
                    case "max-width-points":
                        frame.MaxWidth = declaration.Value as double?;
                        break;
                    case "width-percent":
                        frame.WidthPercent = declaration.Value as double?;
                        break;
                    case "min-width-percent":
                        frame.MinWidthPercent = declaration.Value as double?;
                        break;
                    case "max-width-percent":
                        frame.MaxWidthPercent = declaration.Value as double?;
                        break;
                    case "max-height":
                        frame.MaxHeight = (double)declaration.Value;
                        break;
                    case "column-count":
                        { int number = (int)declaration.Value; frame.ColumnCount = number > 0 ? number : null; }
                        break;
                    case "column-rule-style":
                        frame.ColumnRuleStyle = declaration.Value as BorderStyle?;
                        // The rule style is either a `BorderStyle` or the string "none"; in the
                        // second case the style becomes null and the rule is marked hidden.
                        frame.ColumnRuleHidden = declaration.Value as string == "none";
                        break;
                    case "column-rule-color":
                        frame.ColumnRule = declaration.Value as PdfColor? ;
                        break;
                    case "column-rule-width":
                        frame.ColumnRuleWidth = (double)declaration.Value;
                        break;
                    case "column-fill":
                        frame.ColumnBalance = (bool)declaration.Value;
                        break;
                    case "column-span":
                        frame.SpanAll = (bool)declaration.Value;
                        break;
                    case "float":
                        frame.Float = (Side?)declaration.Value;
                        break;
                    case "shape-outside":
                        frame.ShapeOutside = declaration.Value;
                        break;
                    case "shape-margin":
                        frame.ShapeMargin = (double)declaration.Value;
                        break;
                    case "initial-letter":
                        { int n = (int)declaration.Value; frame.InitialLetter = n > 0 ? n : null; }
                        break;
                    case "counter-set" or "counter-reset" or "counter-increment":
                        (frame.Counters ??= new()).Add((declaration.Key,
                            (IReadOnlyList<CssCounterChange>)declaration.Value));
                        break;
                    case "string-set":
                        frame.StringSet = (IReadOnlyList<CssStringSet>)declaration.Value;
                        break;
                }
            }
            // Before and After are only recomputed when the sheet has pseudo-element rules;
            // otherwise the frame keeps its current values.
            if (_css.PseudoRules.Count > 0)
            {
                frame.Before = Pseudo(frame, CssPseudoElement.Before);
                frame.After = Pseudo(frame, CssPseudoElement.After);
            }

            // `fill`, `padding` and the margins each take the LAST declaration of their key,
            // and are cleared when there is none.
            frame.Fill = own.LastOrDefault(d => d.Key == "fill")?.Value as PdfColor?;

            // A single number such as 4 gives Padding 4 and CellPadding (4, 4). A pair such as (2,
            // 6) gives Padding null and CellPadding (2, 6). Anything else clears both.
            object? padding = own.LastOrDefault(d => d.Key == "padding")?.Value;
            frame.Padding = padding is double all ? all : null;
            frame.CellPadding = padding switch
            {
                double every => (every, every),
                ValueTuple<double, double> pair => pair,
                _ => null,
            };

            // A non-`Length` value or a missing declaration leaves the margin null.
            frame.MarginLeft = own.LastOrDefault(d => d.Key == "margin-left")?.Value as Length?;
            frame.MarginRight = own.LastOrDefault(d => d.Key == "margin-right")?.Value as Length?;

            // An element that is not stylable only passes its inherited declarations down to
            // its children, merged over what its parent passed down.
            Dictionary<string, CssCompiledDeclaration>? dictionary = frame.ParentFrame?.PassDown;
            // This branch is the only place in this method that sets `PassDown`.
            if (!stylable)
            {
                Dictionary<string, CssCompiledDeclaration>? pd = null;
                // Only inherited styling declarations are passed on; layout declarations and
                // non-inherited keys stop at this element.
                foreach (var kv in own.Where(d => d.Apply is not null && CssProperties.InheritedKeys.Contains(d.Key)))
                {
                    // The parent's dictionary is copied before it is changed, so the parent and
                    // its other children keep their own view of it.
                    pd ??= dictionary == null
                        ? new Dictionary<string, CssCompiledDeclaration>(StringComparer.Ordinal)
                        : new Dictionary<string, CssCompiledDeclaration>(dictionary, StringComparer.Ordinal);
                    pd[kv.Key] = kv;
                }
                // With nothing new to add, the parent's dictionary is shared by reference rather
                // than copied.
                frame.PassDown = pd ?? dictionary;
                return;
            }

            // Nothing inherited, and either nothing matched or only the sheet's own single
            // class did: no generated name.
            if (dictionary is null && (own.Count == 0 || sheetOwnsClasses)) return;

            // The parent's passed-down declarations the element's own do not replace come
            // first, then the element's own styling declarations.
            var settings = new List<CssCompiledDeclaration>();
            if (dictionary is not null)
                settings.AddRange(dictionary.Values.Where(d => !own.Any(o => o.Key == d.Key)));
            // Every entry in settings has a non-null `Apply`, since both sources filter for it,
            // which is what lets `Name` use `d.Apply!`.
            settings.AddRange(own.Where(d => d.Apply is not null));
            // Identical setting lists share one generated name through `Name`.
            if (settings.Count > 0) frame.Generated = Name(settings);
        }

        /// <summary>
        /// The generated name whose style sets the given horizontal alignment, registered
        /// once per alignment.
        /// </summary>
        public string AlignClass(Align align)
        {
            // The key is also the returned name, built from the enum member name in lower case. It
            // cannot clash with the keys in `Name`, which contain only digits and commas.
            string key = "axt-css-justify-" + align.ToString().ToLowerInvariant();
            if (!_names.ContainsKey(key))
            {
                _names[key] = key;
                // The entry applies a single alignment action, and `Name` counts it when numbering
                // new names.
                Generated.Add((key, [s => s.Align(align)]));
            }
            return key;
        }

        /// <summary>How many of this element's classes the sheet declares.</summary>
        private int CountSheetClasses(CssFrame frame)
        {
            int n = 0;
            // A class listed twice on the element is counted twice.
            foreach (var c in frame.Classes)
                if (_css!.ClassNames.Contains(c))
                    n++;
            return n;
        }

        /// <summary>Interns a declaration set under a generated name, so identical sets
        /// share one entry and are reused.</summary>
        private string Name(List<CssCompiledDeclaration> settings)
        {
            // One ordinal per declaration, keyed by reference, joined into the lookup key.
            string key = string.Join(',', settings.Select(d =>
                _ids.TryGetValue(d, out int i) ? i : _ids[d] = _ids.Count));
            // For example, if the first two declarations ever seen get ids 0 and 1 and a new one
            // gets 2, the key is "0,1,2". Ids are handed out in first-seen order as `_ids.Count`,
            // so the same instances in the same order always produce the same key.
            if (_names.TryGetValue(key, out string? name))
                return name;
            // The number comes from the size of the shared `Generated` list, which already
            // includes `AlignClass` entries. With two entries registered, the next name is
            // "axt-css-3".
            name = "axt-css-" + (Generated.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _names[key] = name;
            // The stored actions keep the order of `settings`, so inherited actions run before the
            // element's own.
            Generated.Add((name, [..settings.Select(d => d.Apply!)]));
            return name;
        }

    }
}

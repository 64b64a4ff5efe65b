using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Text;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Walks an HTML element tree and emits layout elements into a document or section.
/// </summary>
internal sealed partial class Renderer
{
    sealed partial class CssFrame : ICssElement
    {
        /// <summary>
        /// Only these two values count as inline; a null display or any other value is treated as
        /// block.
        /// </summary>
        public bool IsInline => Display is "inline" or "inline-block";

        /// <summary><c>padding</c>.</summary>
        public double? Padding { get; set; }

        /// <summary>Table cell <c>padding</c>, kept apart from <c>td, th</c> UA padding so a cellpadding attribute can still win the host defaults.</summary>
        public (double Left, double Right)? CellPadding { get; set; }

        /// <summary><c>text-transform</c> in effect, climbing to the first ancestor that set one.</summary>
        public string InheritedTextTransform
        {
            get
            {
                // The walk starts at this frame and returns null when no frame in the chain sets a
                // transform.
                for (CssFrame frame = this; frame != null; frame = frame.ParentFrame)
                    if (frame.TextTransform != null) return frame.TextTransform;
                return null;
            }
        }

        /// <summary><c>white-space</c> in effect, climbing to the first ancestor with one set.</summary>
        public string InheritedWhiteSpace
        {
            get
            {
                // Same walk as the text-transform climb: this frame first, then each parent, null
                // if none sets white-space.
                for (CssFrame frame = this; frame != null; frame = frame.ParentFrame)
                    if (frame.WhiteSpace != null) return frame.WhiteSpace;
                return null;
            }
        }

        /// <summary><c>break-inside: avoid</c> on this block.</summary>
        public bool AvoidBreak { get; set; }

        /// <summary><c>box-decoration-break: clone</c>: the box repaints its own surface after a page break like single-page elements; only block frames can clone a page box.</summary>
        public BoxSplit? BoxSplit { get; set; }

        /// <summary><c>background-color</c>.</summary>
        public PdfColor? Fill { get; set; }

        /// <summary><c>opacity</c> (0..1).</summary>
        public double? Opacity { get; set; }

        /// <summary>Explicit <c>height</c>.</summary>
        public double? Height { get; set; }

        /// <summary><c>min-height</c>; paints stretch the box, text fills the slack below its content.</summary>
        public double? MinHeight { get; set; }

        public string Transform { get; set; }

        /// <summary><c>transform-origin</c> keywords (e.g. "top left").</summary>
        public string TransformOrigin { get; set; }

        /// <summary><c>backface-visibility: hidden</c> - the surface drops out once rotated past edge-on.</summary>
        public bool BackfaceHidden { get; set; }

        /// <summary><c>perspective</c>, in points, cascaded down from the nearest ancestor (0 = none).</summary>
        public double Perspective { get; set; }

        /// <summary><c>perspective-origin</c> keywords (e.g. "left 30%").</summary>
        public string PerspectiveOrigin { get; set; }

        /// <summary><c>transform-style: preserve-3d</c>; the renderer only ever draws flat quads, so a preserved frame keeps its children's transforms and drops out early.</summary>
        public bool Preserve3D { get; set; }

        /// <summary><c>anchor-name: --a</c>.</summary>
        public string AnchorName { get; set; }

        /// <summary><c>position-anchor: --x</c>.</summary>
        public string PositionAnchor { get; set; }

        /// <summary><c>top: anchor(--x start)</c> etc., keyed by properties.</summary>
        public Dictionary<string, CssAnchorInset> Insets { get; set; }

        /// <summary><c>position-area: top span-right</c>.</summary>
        public CssPositionArea PositionArea { get; set; }

        /// <summary><c>width</c>.</summary>
        public double? Width { get; set; }

        /// <summary><c>min-width</c>.</summary>
        public double? MinWidth { get; set; }

        /// <summary><c>max-width</c>.</summary>
        public double? MaxWidth { get; set; }

        /// <summary><c>width: …%</c>, resolved against the parent's width when measured.</summary>
        public double? WidthPercent { get; set; }

        /// <summary><c>min-width: …%</c>.</summary>
        public double? MinWidthPercent { get; set; }

        /// <summary><c>max-width: …%</c>.</summary>
        public double? MaxWidthPercent { get; set; }

        /// <summary><c>max-height</c>.</summary>
        public double? MaxHeight { get; set; }

        // Multi-Column Layout

        /// <summary><c>column-count</c> / <c>columns</c>.</summary>
        public int? ColumnCount { get; set; }

        /// <summary><c>column-rule-color</c>.</summary>
        public PdfColor? ColumnRule { get; set; }

        /// <summary><c>column-rule-width</c>.</summary>
        public double? ColumnRuleWidth { get; set; }

        /// <summary><c>column-rule-style</c>.</summary>
        public BorderStyle? ColumnRuleStyle { get; set; }

        /// <summary>An explicit non-visible <c>column-rule-style</c>: hides a shorthand rule where the host default (<c>table { rules="cols" }</c>) would show one.</summary>
        public bool ColumnRuleHidden { get; set; }

        /// <summary><c>column-fill</c>: <see langword="true"/> for balance.</summary>
        public bool? ColumnBalance { get; set; }

        /// <summary><c>column-span: all</c>: the flow breaks around the box, which spans the full body width.</summary>
        public bool SpanAll { get; set; }

        // Shapes

        /// <summary><c>float</c>: the box leaves the flow at the edge and text wraps beside it.</summary>
        public Side? Float { get; set; }

        /// <summary><c>shape-outside</c>: a basic shape resolved at measure time into the float's wrap ring.</summary>
        public object ShapeOutside { get; set; }

        /// <summary><c>shape-margin</c>.</summary>
        public double? ShapeMargin { get; set; }

        /// <summary><c>initial-letter</c>: the leading glyph paints this many line boxes tall.</summary>
        public int? InitialLetter { get; set; }

        /// <summary><c>margin-left</c> cascaded onto this box.</summary>
        public Length? MarginLeft { get; set; }

        /// <summary><c>margin-right</c> cascaded onto this box.</summary>
        public Length? MarginRight { get; set; }

        /// <summary>
        /// Class matching is ordinal and case-sensitive.
        /// </summary>
        public bool HasClass(string name) => Array.IndexOf(Classes, name) >= 0;

        /// <summary>
        /// The class attribute is rebuilt from the class list with single spaces, and an empty list
        /// reads as absent.
        /// </summary>
        public string Attribute(string name) => name == "class"
            ? (Classes.Length > 0 ? string.Join(' ', Classes) : null) : attribute(name);

        /// <summary>Its cascade box sits at an anchor rather than in the flow.</summary>
        public bool IsAnchored => PositionAnchor != null || Insets is { Count: > 0 } || PositionArea != null;

        /// <summary>Declarations passed down to the element's descendants.</summary>
        public Dictionary<string, CssCompiledDeclaration> PassDown { get; set; }

        public CssContent Before { get; set; }
        public CssContent After { get; set; }
        /// <summary>
        /// Name holds the property (counter-reset, counter-set or counter-increment), because Count
        /// filters on it; entries sharing a property apply in list order.
        /// </summary>
        public List<(string Name, IReadOnlyList<CssCounterChange> Changes)> Counters { get; set; }

        /// <summary>Whether <see cref="CssRenderState.Count" /> already counted this frame; a scoped render re-walking a shared subtree must not bump its counters twice.</summary>
        public bool Counted { get; set; }

        /// <summary><c>string-set</c> captured from the frame's own content, published with the block at page start.</summary>
        public IReadOnlyList<CssStringSet> StringSet { get; set; }
    }

    sealed partial class CssRenderState
    {
        readonly CompiledCss _css;
        /// <summary>
        /// Declarations are keyed by instance, so two equal declarations from different rules keep
        /// separate ids.
        /// </summary>
        readonly Dictionary<CssCompiledDeclaration, int> _ids = new(ReferenceEqualityComparer.Instance);
        readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
        /// <summary>
        /// Counters live in one flat map for the whole render; a value set once stays until
        /// something changes it.
        /// </summary>
        readonly Dictionary<string, int> _counters = new(StringComparer.Ordinal);

        public CssRenderState(CompiledCss css)
        {
            _css = css;
            Generated = [];
        }

        /// <summary>Frame of the element currently being rendered.</summary>
        public CssFrame Top { get; set; }

        /// <summary>Current value of a counter; unset counters resolve to zero until their scope is counted.</summary>
        public int Counter(string name) => _counters.GetValueOrDefault(name);

        /// <summary>Applies a frame's counter declarations in order: <c>counter-reset</c>, then <c>counter-set</c>, then <c>counter-increment</c>.</summary>
        public void Count(CssFrame frame)
        {
            // Marking happens before any change is applied, so a re-walk of the same frame is a
            // no-op; a frame with no counter declarations is never marked.
            if (frame.Counted || frame.Counters is null) return;
            frame.Counted = true;

            // The fixed order runs reset, then set, then increment, whatever order the stylesheet
            // wrote them in. For example, reset to 5 plus increment by 1 leaves 6, not 5.
            foreach (string property in new[] { "counter-reset", "counter-set", "counter-increment" })
            {
                foreach (var change in frame.Counters.Where(c => c.Name == property))
                {
                    foreach (var counter in change.Changes)
                        _counters[counter.Name] = property == "counter-increment"
                            ? _counters.GetValueOrDefault(counter.Name) + counter.Value
                            : counter.Value;
                }
            }
        }

        CssContent Pseudo(CssFrame frame, CssPseudoElement which)
        {
            CssCompiledDeclaration winner = null;
            (bool Important, int Specificity, int Order) key = default;

            // The index only narrows the rules; each candidate still needs its pseudo-element and
            // full selector to match.
            var candidates = _css.PseudoIndex.Candidates(frame.Name, frame.Id, frame.Classes);
            foreach (int ruleIndex in candidates)
            {
                var rule = _css.PseudoRules[ruleIndex];
                if (rule.Selector.PseudoElement != which || !rule.Selector.Matches(frame)) continue;
                foreach (var declaration in rule.Declarations)
                {
                    var candidateKey = (declaration.Important, rule.Selector.Specificity, rule.Order);
                    // Tuples compare Important first, then specificity, then order. So (true, 1,
                    // 0) beats (false, 100, 9), and an equal key lets the later declaration take
                    // over.
                    if (winner is not null && candidateKey.CompareTo(key) < 0) continue;
                    key = candidateKey;
                    winner = declaration;
                }
            }

            // Null when no rule matched or the winning value is not content.
            return winner?.Value as CssContent;
        }

        /// <summary><c>::before</c>/<c>::after</c> content mints background boxes at this point of the walk, in document order, so boxes sharing a selector or leaf box pair up by ordinal.</summary>
        public List<(string Background, List<Action<IStyle>> Cascade)> Generated { get; }

        /// <summary>Some <c>chart</c> rule matching the frame, patching the template theme.</summary>
        public ChartTheme ChartTheme(CssFrame frame, ChartTheme start, IReadOnlyList<ChartSeries> series)
        {
            if (_css.ChartRules.Count == 0 && _css.SeriesRules.Count == 0) return null;

            var theme = start;
            var changed = false;
            foreach (var declaration in Matched(_css.ChartRules, _css.ChartIndex, frame, []))
            {
                // Chart declarations carry theme transforms, applied in cascade order. A value of
                // another type throws here.
                theme = ((Func<ChartTheme, ChartTheme>)declaration.Value)(theme);
                changed = true;
            }

            var overrides = new List<ChartSeriesStyle>();
            for (var index = 0; index < series.Count && _css.SeriesRules.Count > 0; index++)
            {
                var name = series[index].Name;
                var rules = Matched(_css.SeriesRules, _css.SeriesIndex,
                    new CssChartSeries(frame, name, index, series.Count), ["series"]);
                if (rules.Count == 0) continue;

                var style = new ChartSeriesStyle();
                foreach (var declaration in rules)
                    style = ((Func<ChartSeriesStyle, ChartSeriesStyle>)declaration.Value)(style);

                // A name the chart carries by more than one (stacked) series is addressed by position instead.
                var duplicate = series.Count(x => string.Equals(x.Name, name, StringComparison.Ordinal)) > 1;
                // The template's existing entry for this series fills each field the CSS left
                // unset. It may be null, leaving those fields null.
                var matchedTemplate = theme.Override(name, index);
                overrides.Add(new ChartSeriesStyle
                {
                    Name = duplicate ? null : name,
                    Index = duplicate ? index : null,
                    Color = style.Color ?? matchedTemplate?.Color,
                    Marker = style.Marker ?? matchedTemplate?.Marker,
                    Dash = style.Dash ?? matchedTemplate?.Dash,
                    LineWidth = style.LineWidth ?? matchedTemplate?.LineWidth,
                });
            }

            if (overrides.Count > 0)
            {
                // Each override already folded in the template's values, and the overrides are
                // placed ahead of the theme's own entries.
                theme = theme with
                {
                    SeriesStyles = [.. overrides, .. theme.SeriesStyles]
                };
                changed = true;
            }

            // Null means no rule applied, and is also returned when the stylesheet has no chart or
            // series rules. Callers keep their own theme in that case.
            return changed ? theme : null;
        }

        static List<CssCompiledDeclaration> Matched(
            IReadOnlyList<CssStyleRule> rules, CssRuleIndex index, ICssElement element,
            IReadOnlyList<string> classes)
        {
            var matched = new List<(IReadOnlyList<CssCompiledDeclaration>, int, int)>();
            // A frame supplies its own classes; any other element, such as a chart series, is
            // indexed by the list passed in.
            foreach (var ruleIndex in index.Candidates(element.Name, element.Id, element is CssFrame frame ? frame.Classes : classes))
            {
                var rule = rules[ruleIndex];
                if (rule.Selector.Matches(element)) matched.Add((rule.Declarations, rule.Selector.Specificity, rule.Order));
            }

            return CompiledCss.Cascade(matched);
        }

        /// <summary>Screen <c>display</c> for a frame: cascaded <c>display: none</c> rules from <c>@media screen</c> and <c>all</c> blocks, overridden by inline styles; paged output drops them.</summary>
        public string ScreenDisplay(CssFrame frame)
        {
            // Without media rules, the frame's cascaded display already is the screen value.
            if (!_css.HasMediaRules) return frame.Display;

            var matched = new List<(IReadOnlyList<CssCompiledDeclaration>, int, int)>();
            Match(_css.Rules, _css.Index);
            Match(_css.ScreenRules, _css.ScreenIndex);
            var inline = frame.Element.InlineStyle;
            if (inline != null && inline.Count > 0)
                matched.Add((inline.Where(d => d.Key == "display").ToList(), 1_000_000, int.MaxValue));

            // Null when no display was declared anywhere or its value is not a string.
            return CompiledCss.Cascade(matched).FirstOrDefault(d => d.Key == "display")?.Value as string;

            void Match(IReadOnlyList<CssStyleRule> rules, CssRuleIndex index)
            {
                foreach (int ruleIndex in index.Candidates(frame.Name, frame.Id, frame.Classes))
                {
                    var rule = rules[ruleIndex];
                    // The display check runs before selector matching, so rules that cannot affect
                    // display skip the match. Excluding only Print keeps both screen and all
                    // rules.
                    if (rule.Medium != CssMedium.Print && rule.Declarations.Any(d => d.Key == "display")
                        && rule.Selector.Matches(frame))
                        matched.Add((rule.Declarations.Where(d => d.Key == "display").ToList(), rule.Selector.Specificity, rule.Order));
                }
            }
        }
    }
}

using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Css;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Templates
{
    internal sealed partial class Renderer
    {
        private static Garrarix.Pdf.Layout.RichText Build(List<Piece> pieces)
        {
            // Literal text is appended as is. Anything with a class or style becomes a styled
            // span.
            var text = new Garrarix.Pdf.Layout.RichText(0, pieces.Count);
            foreach (var piece in pieces)
                switch (piece.Kind)
                {
                    case SegmentKind.PageNumber: text.AppendFormatted(Rich.Page.Number); break;
                    case SegmentKind.PageCount: text.AppendFormatted(Rich.Page.Count); break;
                    case SegmentKind.Field: text.AppendFormatted(Styled(piece.Span, piece.Classes, piece.Style)); break;
                    default:
                        if (piece.Classes is null && piece.Style is null) text.AppendLiteral(piece.Text);
                        else
                        {
                            var span = Garrarix.Pdf.Layout.Rich.Styled(piece.Text, piece.Classes);
                            if (piece.Style is { } style)
                            {
                                if (style.Color is { } color) span = span.Color(color);
                                if (style.Size is { } size) span = span.Size(size);
                                if (style.Bold is { } bold) span = span.Bold(bold);
                                if (style.Italic is { } italic) span = span.Italic(italic);
                                if (style.Underline is { } underline) span = span.Underline(underline);
                                if (style.Strike is { } strike) span = span.Strike(strike);
                                if (style.Highlight is { } high) span = span.Highlight(high);
                                if (style.Font is { } face) span = span.Font(face);
                                if (style.Lang is { } lang) span = span.Lang(lang);
                                if (style.Link is { } link) span = span.WithLink(link);
                            }
                            text.AppendFormatted(span);
                        }
                        break;
                }
            return text;
        }

        /// <summary>The text's own style, or a pulled class, over a bound field's span.</summary>
        private static Garrarix.Pdf.Layout.TextSpan Styled(Garrarix.Pdf.Layout.TextSpan span, string? classes, SpanStyle? style)
        {
            // A bound field's own class wins. The pulled class is used only when the field has
            // none, and the copy keeps the field's object and note-label flag.
            if (classes is not null && span.Classes is null)
                span = new Garrarix.Pdf.Layout.TextSpan(span.Text, classes, span.Field, span.Overrides, span.Hyperlink) { Object = span.Object, IsNoteLabel = span.IsNoteLabel };
            if (style is null) return span;
            if (style.Color is { } color) span = span.Color(color);
            if (style.Size is { } size) span = span.Size(size);
            if (style.Bold is { } bold) span = span.Bold(bold);
            if (style.Italic is { } italic) span = span.Italic(italic);
            if (style.Underline is { } underline) span = span.Underline(underline);
            if (style.Strike is { } strike) span = span.Strike(strike);
            if (style.Highlight is { } high) span = span.Highlight(high);
            if (style.Lang is { } lang) span = span.Lang(lang);
            if (style.Link is { } link) span = span.WithLink(link);
            return style.Font is { } font ? span.Font(font) : span;
        }

        // Joins two optional texts with a space; either one alone is returned as it is.
        private static string? Join(string? a, string? b) => a is null ? b : b is null ? a : a + " " + b;

        /// <summary>The host's translation for <paramref name="key"/> in this render's culture, if it has one.</summary>
        private bool Translate(string key, out string? text)
        {
            // Without a localizer this returns false, with text left empty.
            text = string.Empty;
            var translate = _state.Options.Localizer;
            return translate is not null && translate.TryTranslate(key, _state.Culture, out text);
        }

        private IEnumerable<(CNode Node, Scope Scope)> Expand(IEnumerable<CNode> nodes, Scope scope)
        {
            // Chain state for if/elseif/else: null means no open chain, true means a branch
            // already ran, false means every test so far failed. Only a control element other than
            // these three resets it; a text node between them leaves the chain open.
            bool? previousIf = null;
            foreach (var node in nodes)
            {
                // Plain nodes count against MaxRenderedNodes. Control elements themselves are
                // never counted, only what they expand to.
                if (node is not CElement element) { Count(node); yield return (node, scope); continue; }
                switch (element.Kind)
                {
                    case ElementKind.For:
                        previousIf = null;
                        foreach (var item in Loop(element, scope)) yield return item;
                        break;
                    case ElementKind.If:
                        var condition = Eval(element["test"], scope);
                        previousIf = TemplateValues.Truthy(condition);
                        if (previousIf.Value) foreach (var item in Expand(element.Children, scope)) yield return item;
                        break;
                    case ElementKind.ElseIf:
                        // An elseif with no failed if before it is skipped without evaluating its
                        // test, so its binding is never resolved.
                        if (previousIf != false) break;
                        previousIf = TemplateValues.Truthy(Eval(element["test"], scope));
                        if (previousIf.Value) foreach (var item in Expand(element.Children, scope)) yield return item;
                        break;
                    case ElementKind.Else:
                        // The chain closes after else, so a second else directly after it never
                        // renders.
                        if (previousIf == false) foreach (var item in Expand(element.Children, scope)) yield return item;
                        previousIf = null;
                        break;
                    case ElementKind.Slot:
                        previousIf = null;
                        // A caller-scoped slot reads the caller's scope. With no caller it falls
                        // back to the current one.
                        foreach (var item in Expand(element.Children, element.CallerScope ? scope.Caller ?? scope : scope)) yield return item;
                        break;
                    case ElementKind.Component:
                        previousIf = null;
                        foreach (var item in Expand(element.Children, ComponentScope(element, scope))) yield return item;
                        break;
                    case ElementKind.GenderSwitch:
                        previousIf = null;
                        var gender = GenderBranch(element, scope);
                        if (gender is not null) foreach (var item in Expand(gender.Children, scope)) yield return item;
                        break;
                    case ElementKind.Switch:
                        previousIf = null;
                        var chosen = Eval(element["value"], scope);
                        CElement? branch = null;
                        // The first case whose value matches wins. The default is used only when
                        // none matches, wherever it sits among the children.
                        foreach (var candidate in element.Children.OfType<CElement>())
                            if (candidate.Kind == ElementKind.Case && TemplateValues.Same(chosen, Eval(candidate["when"], scope))) { branch = candidate; break; }
                        branch ??= element.Children.OfType<CElement>().FirstOrDefault(b => b.Kind == ElementKind.Default);
                        if (branch is not null) foreach (var item in Expand(branch.Children, scope)) yield return item;
                        break;
                    default:
                        previousIf = null;
                        Count(node);
                        yield return (node, scope);
                        break;
                }
            }
        }

        /// <summary>
        /// What fills a component's params: each attribute's value in the caller's scope, or null
        /// where the caller did not give it.
        /// </summary>
        private static Scope ComponentScope(CElement element, Scope scope)
        {
            // Every declared attribute is set, to null when the caller omitted it. A param
            // therefore never shows a same-named value from outside.
            var result = scope.ForComponent();
            foreach (var definition in element.Definition.Attributes)
            {
                var attribute = element[definition.Name];
                // An unbound attribute keeps its parsed literal. A bound one with no value becomes
                // null.
                var value = attribute is null ? null : attribute.Bound?.Value(scope, attribute.Pos, attribute.Definition.FormatsInvariant) ?? attribute.Parsed;
                result = result.With(definition.Name, value);
            }
            return result;
        }

        private void Count(CNode node)
        {
            var limit = _state.Options.Limits.MaxRenderedNodes;
            // Pre-increment: a limit of 500 allows exactly 500 nodes, and the 501st throws.
            if (++_state.RenderedNodes > limit)
                throw Fail(node.Pos, "AXT0312", $"This render produces more than {limit} elements and text nodes (TemplateLimits.MaxRenderedNodes).");
        }

        private IEnumerable<(CNode Node, Scope Scope)> Loop(CElement element, Scope scope)
        {
            foreach (var iteration in LoopScopes(element, scope))
                foreach (var item in Expand(element.Children, iteration))
                    yield return item;
        }

        /// <summary>Validates <paramref name="element"/>'s binding and returns its one scope per entry.</summary>
        private List<Scope> LoopScopes(CElement element, Scope scope)
        {
            var each = element["each"]!;
            var source = Eval(each, scope);
            IEnumerable<object?>? list;
            // A placeholder source is treated as an empty list rather than failing as a non-list.
            if (source is TemplatePlaceholder) list = [];
            else if ((list = TemplateValues.Items(source)) is null)
                throw Fail(each.Pos, "AXT0307", $"<{element.Definition.Name} each=\"{each.Raw}\"> needs a list, but the value is {UnaryExpr.Describe(source)}.");
            var items = list;
            // Under placeholders an empty list gets one placeholder item, so the loop body still
            // renders once.
            if (_state.Placeholders && !items.Any()) items = [new TemplatePlaceholder((string)each.Parsed!)];

            // `Take(limit + 1)`, not `Count()`: a binding that answers with a sequence that never ends
            // would otherwise hang the render before the cap.
            var limit = _state.Options.Limits.MaxLoopIterations;
            // Takes only what the remaining budget allows, plus one to detect overflow. With a
            // limit of 100 and 95 used, at most 6 items are read, and 95 + 6 > 100 throws. The
            // budget is shared by every loop in the render, nested ones included.
            var materialised = items.Take(Math.Max(limit - _state.LoopIterations, 0) + 1).ToList();
            if (_state.LoopIterations + materialised.Count > limit)
                throw Fail(element.Pos, "AXT0308", $"The loops of this render run more than {limit} times (TemplateLimits.MaxLoopIterations).");
            _state.LoopIterations += materialised.Count;
            var name = (string)each.Parsed!;
            var scopes = new List<Scope>(materialised.Count);
            for (var i = 0; i < materialised.Count; i++)
            {
                // For three items the middle one gets index 1, number 2, count 3, first false,
                // last false.
                var meta = new Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["index"] = i, ["number"] = i + 1, ["count"] = materialised.Count,
                    ["first"] = i == 0, ["last"] = i == materialised.Count - 1
                };
                // The loop variable and `loop` shadow any outer names. In a nested loop the inner
                // `loop` hides the outer one.
                scopes.Add(scope.With(name, materialised[i]).With("loop", meta));
            }
            return scopes;
        }

        // A binding that does not resolve is NOT "false". Collapsing it to the default would render
        // the opposite branch and print nothing.
        private static object? Eval(CAttr attribute, Scope scope) => attribute.Expr.Eval(scope);

        /// <summary>The <c>&lt;when gender&gt;</c> that fits the record's stated gender, else <c>&lt;otherwise&gt;</c>.</summary>
        private static CElement? GenderBranch(CElement element, Scope scope)
        {
            object? value = null;
            // With no value attribute, the scope's `record` is used. With neither, the gender is
            // unknown and only otherwise can render.
            if (element["value"] is { } bound) value = Eval(bound, scope);
            else if (scope.TryGet("record", out var record)) value = record;
            var gender = StatedGender.Of(value, scope.State.Culture) switch
            {
                StatedGenderKind.Female => "female",
                StatedGenderKind.Male => "male",
                _ => null,
            };

            CElement? fallback = null;
            foreach (var branch in element.Children.OfType<CElement>())
            {
                // The first matching when wins, even if an otherwise comes before it.
                if (branch.Kind == ElementKind.When && gender is not null && branch["gender"]?.Parsed is string stated && stated == gender) return branch;
                // Only the first otherwise counts as the fallback.
                if (branch.Kind == ElementKind.Otherwise && fallback is null) fallback = branch;
            }
            return fallback;
        }
        private object? Value(CElement e, string name, Scope s)
        {
            var attribute = e[name];
            if (attribute is null) return null;
            if (attribute.Bound is null) return attribute.Parsed;
            var value = attribute.Bound.Value(s, attribute.Pos, attribute.Definition.FormatsInvariant);
            // An empty string counts as absent, the same as an unbound value.
            if (value is null || value is string { Length: 0 }) return null;

            // Under PlaceholderSubstitution a binding renders as its own marker. A plain text attribute
            // keeps that text; every other kind takes its absent value rather than fail to parse it.
            if (_state.Placeholders && Placeholder(attribute, value))
                return attribute.Definition.Kind == TemplateAttributeKind.Text && attribute.Definition.Parser is null
                    && attribute.Definition.Name is not ("id" or "relative-to" or "from" or "to")
                    ? TemplateValues.Text(value, _state.Culture) : null;

            // A value that resolved to a number is kept as the number for a length or a colour;
            // a whole number only when it is whole.
            if (attribute.Definition.Kind is TemplateAttributeKind.RelativeLength or TemplateAttributeKind.Color
                && TemplateValues.TryNumber(value, out var numeric))
                return numeric;
            // 3.0 becomes 3. A fractional 3.5 falls through and is parsed from its text, where the
            // parser decides.
            if (attribute.Definition.Kind == TemplateAttributeKind.WholeNumber
                && TemplateValues.TryNumber(value, out var whole) && whole == Math.Floor(whole))
                return (int)whole;

            // A boolean attribute keeps the bool its expression answered.
            if (attribute.Definition.Kind == TemplateAttributeKind.Boolean && value is bool flag) return flag;

            // A Binding without a parser keeps its value as it is.
            if (attribute.Definition.Kind == TemplateAttributeKind.Binding && attribute.Definition.Parser is null)
                return value;

            // Text attributes with a parser read the value in the culture the attribute asks for.
            // Without a parser the value is returned as it is, which need not be a string.
            if (attribute.Definition.Kind == TemplateAttributeKind.Text)
            {
                if (attribute.Definition.Parser is not null)
                {
                    var invariant = attribute.Definition.FormatsInvariant;
                    return Parse(attribute, TemplateValues.Text(value, invariant ? CultureInfo.InvariantCulture : _state.Culture));
                }
                return value;
            }

            // Every other kind is parsed from invariant text, so a number formats with '.'
            // whatever the render's culture.
            var parsed = Parse(attribute, TemplateValues.Text(value, CultureInfo.InvariantCulture));

            // A class= the binding assembles (class="{style}") is only known once the value is built —
            // but a name nothing defines would render and do nothing. Name it here, at the element.
            if (attribute.Definition.Kind == TemplateAttributeKind.Classes && parsed is string assembled)
                foreach (var className in assembled.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (!_template.Classes.Contains(className))
                        throw Fail(attribute.Pos, "AXT0107", $"There is no style class '{className}' (from the binding '{attribute.Raw}').");
            return parsed;
        }

        /// <summary>True when the binding's value is PlaceholderSubstitution's, or its own text back.</summary>
        private static bool Placeholder(CAttr attribute, object? value) =>
            value is TemplatePlaceholder || value is string text && attribute.Raw.Contains('{', StringComparison.Ordinal) && HasPlaceholderText(text);

        /// <summary>True when the resolved text is PlaceholderSubstitution's one own marker.</summary>
        private static bool HasPlaceholderText(string text)
        {
            var open = text.IndexOf('{', StringComparison.Ordinal);
            // Needs at least one character between the braces: "{name}" matches, "{}" does not.
            return open >= 0 && text.IndexOf('}', open + 1) > open + 1;
        }

        private object Parse(CAttr attribute, string text)
        {
            // Only a FormatException is turned into AXT0309. Other exceptions from a parser pass
            // through unchanged.
            try
            {
                // A parser that reads host cultures reads this render's options, instead of falling back to the invariant one.
                return attribute.Definition.OptionsParser is { } parser ? parser(text, _state.Options) : attribute.Definition.Parse(text);
            }
            catch (FormatException exception)
            {
                // Point at the attribute, and say what it contains *and* why it failed.
                throw Fail(attribute.Pos, "AXT0309", $"The attribute '{attribute.Definition.Name}' from '{attribute.Raw}': {exception.Message}", exception);
            }
        }

        // A <page-break/> that names a master switches the letter standard to that master's.
        private void PageBreak(IContent c, CElement e, Scope s)
        {
            // The master changes the letter standard before the break is written, so the new page
            // already uses it.
            var master = Str(e, "master", s);
            if (master is not null) _letter = LetterOf(master);
            // An omitted `to` leaves the side to the builder's opposite flag.
            var side = Value(e, "to", s) is BreakTo to ? to : BreakTo.Either;
            // A section break needs the concrete ContentBuilder. On any other IContent,
            // new-section is ignored and a plain page break is written.
            if (Bool(e, "new-section", s) == true && c is ContentBuilder director)
                director.SectionBreak(side, master, Bool(e, "suppress-master-content", s) == true);
            else if (side != BreakTo.Either) c.PageBreak(side, master, Bool(e, "suppress-master-content", s) == true);
            else c.PageBreak(master);
        }

        /// <summary>What a <c>page-break-before/after: always</c> is written with, from the side it leaves an extra page on.</summary>
        private static void CssBreak(IContent c, BreakTo side)
        {
            // `Either` leaves the builder's opposite flag deciding the side.
            if (side == BreakTo.Either) c.PageBreak((string?)null);
            else c.PageBreak(side, null, false);
        }

        /// <summary>
        /// A string value is kept as is. Any other value is formatted in the invariant culture or
        /// the render's culture, as the attribute's definition asks.
        /// </summary>
        private string? Str(CElement e, string name, Scope s) =>
            (Value(e, name, s) is var v && v is null
                ? null
                : v as string ?? TemplateValues.Text(v!, e[name]!.Definition.FormatsInvariant ? CultureInfo.InvariantCulture : _state.Culture));

        /// <summary>
        /// Only a plain number counts. A Length value yields null here; RelativeLength takes both.
        /// </summary>
        private double? Length(CElement e, string name, Scope s) => Value(e, name, s) is double value ? value : null;

        private Length? RelativeLength(CElement e, string name, Scope s) => Value(e, name, s) switch
        {
            Length length => length,
            double absolute => Garrarix.Pdf.Layout.Length.FromPoints(absolute),
            _ => null,
        };

        /// <summary>
        /// A block's box edges: a box's <c>padding</c> goes to the builder's sides, and the margins
        /// apply to what was added since <paramref name="added"/>.
        /// </summary>
        private void BlockBox(ContentBuilder builder, int added, CElement e, Scope s)
        {
            // Only a box takes padding. Other elements' padding attributes are not read here.
            if (e.Kind == ElementKind.Box)
                builder.PaddingSides(RelativeLength(e, "padding-top", s), RelativeLength(e, "padding-right", s),
                    RelativeLength(e, "padding-bottom", s), RelativeLength(e, "padding-left", s));
            // A styled element's margins come through EnterCss's generated rule — applying them here
            // too would apply them twice. Other elements fall back to their frame's margins.
            var frame = StylableKinds.Contains(e.Kind) ? null : FrameOf(e);
            builder.MarginsSince(added, RelativeLength(e, "margin-left", s) ?? frame?.MarginLeft,
                RelativeLength(e, "margin-right", s) ?? frame?.MarginRight);
        }

        private double? Number(CElement e, string name, Scope s) => Value(e, name, s) is double d ? d : null;

        /// <summary>
        /// Only a whole number that Value turned into an int. A fractional number yields null.
        /// </summary>
        private int? Int(CElement e, string name, Scope s) => Value(e, name, s) is int i ? i : null;

        /// <summary>
        /// A bool from an attribute not defined as Boolean still yields null.
        /// </summary>
        private bool? Bool(CElement e, string name, Scope s) =>
            e.Definition.Attribute(name)?.Kind == TemplateAttributeKind.Boolean && Value(e, name, s) is bool b ? b : null;

        private PdfColor? Color(CElement e, string name, Scope s) => Value(e, name, s) is PdfColor c ? c : null;

        /// <summary>The element's own class names, with what the stylesheet generated for it.</summary>
        private string? Classes(CElement e, Scope s)
        {
            var element = e;

            var classes = Value(element, "class", s) as string;
            // An empty class string counts as no class before the generated names are added.
            return WithGenerated(element, classes is { Length: > 0 } ? classes : null);
        }

        /// <summary>The Southeast Asian dictionary word breaker, where its word lists are available.</summary>
        private static Garrarix.Pdf.Text.DictionaryWordBreaker DictionaryWords()
        {
            // Fails at the element that needs dictionary word breaking, rather than breaking those
            // scripts wrongly.
            if (!Garrarix.Pdf.Text.DictionaryWordBreaker.IsSupported)
                throw new FeatureUnavailableException("Garrarix.Pdf.WordBreakDictionaries", "The Thai, Lao, Myanmar and Khmer word lists");
            return Garrarix.Pdf.Text.DictionaryWordBreaker.SoutheastAsian;
        }

        /// <summary>
        /// Runs a construction step and reports its failure by the element that asked for it, so
        /// the template's author can find the line. A <see cref="TemplateException"/> gets by
        /// untouched: it already names its own element and its own line.
        /// </summary>
        private static void Guard(CElement element, Action action)
        {
            try { action(); }
            catch (TemplateException) { throw; }
            catch (Exception exception) when (exception is ArgumentException or FormatException
                or InvalidOperationException or System.IO.InvalidDataException or NotSupportedException or ArithmeticException)
            { throw Fail(element.Pos, "AXT0310", $"<{element.Definition.Name}>: {exception.Message}", exception); }
        }

        private static Action<Garrarix.Pdf.Layout.IStyles> GuardStyles(CElement element, Action<Garrarix.Pdf.Layout.IStyles> styles) =>
            sheet => Guard(element, () => styles(sheet));

        private static Action<Garrarix.Pdf.Layout.IStyle> GuardStyle(CElement element, Action<Garrarix.Pdf.Layout.IStyle> style) =>
            s => Guard(element, () => style(s));

        private static TemplateException Fail(SourcePos pos, string code, string message, Exception? inner = null) =>
            new(new[] { new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template) }, inner);

        /// <summary>Starts the stylesheet's matching state when its rules need one.</summary>
        private void StartCss()
        {
            var sheet = _template.Css;
            // With no rule that needs matching and fewer than two class names, no matching state
            // is kept and EnterCss returns null.
            if (sheet is not null && (sheet.NeedsMatching || sheet.ClassNames.Count >= 2))
                _css = new CssRenderState(sheet);
        }

        /// <summary>Registers what the stylesheet's rules generated, so a class names a style to apply.</summary>
        private void FinishCss(IDocumentBuilder d, CElement root)
        {
            if (_css is { Generated.Count: > 0 } css)
                d.Styles(styles => { foreach (var (name, apply) in css.Generated) styles.Class(name, GuardStyle(root, s => apply.ForEach(a => a(s)))); });
        }

        /// <summary>
        /// Enters an element's stylesheet frame, resolved from its classes and its place among its
        /// siblings, or returns <c>null</c> when the render has no stylesheet state.
        /// </summary>
        private Renderer.CssFrame? EnterCss(CElement element, Scope scope, int index, int count, bool counting = true)
        {
            var state = _css;
            if (state is null) return null;
            // The new frame's parent is the current top of the stack.
            // The element's class names, not its stylesheet rules: the same names are what a
            // selector matched, and what COUNTS one of its descendants.
            var raw = Value(element, "class", scope) as string;
            var frame = new CssFrame(element, state.Top, index, count, name => AttributeText(element, name, scope))
            {
                Classes = raw is { Length: > 0 } ? raw.Split(' ', StringSplitOptions.RemoveEmptyEntries) : [],
            };
            state.Resolve(frame, StylableKinds.Contains(element.Kind));
            state.Top = frame;
            // With counting false the frame is resolved and pushed, but not counted among its
            // siblings.
            if (counting) state.Count(frame);
            return frame;
        }
    }
}

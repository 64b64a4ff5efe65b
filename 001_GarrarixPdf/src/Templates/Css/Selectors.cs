using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Templates.Css;

// The CSS selector engine: a PDF is static, so every selector
// is resolvable once the tree has been parsed.  Type, .class, #id, attribute,
// descendant and child combinators, :root, :first-child, :last-child,
// :only-child, :empty, :nth-child(An+B) and :nth-last-child(An+B) all work,
// as do the two generated-content pseudo-elements, ::before and ::after.
// Dynamic pseudo-classes (:hover and friends) have nothing to match in a PDF
// and are reported as an error instead of silently matching nothing.

// One complex selector: alternating compounds joined by combinators,
// stored right to left -- Compounds[0] is the key (the element the rule's
// declarations apply to), and each later compound is the ancestor the
// previous one must have, related by its Combinator.
internal sealed record CssSelector(
    IReadOnlyList<CssCompound> Compounds, string Text,
    CssPseudoElement PseudoElement = CssPseudoElement.None)
{
    /// <summary>
    /// A pseudo-element adds 1, the weight of one type. For example, "p.note::before" has 1 class
    /// and 1 type, giving 101 + 1 = 102.
    /// </summary>
    public int Specificity { get; } = Compute(Compounds)
        + (PseudoElement == CssPseudoElement.None ? 0 : 1);

    // A bare tag (body, document, html), :root or '*': the base layer the
    // cascade applies first.
    public bool IsBase => PseudoElement == CssPseudoElement.None && Compounds.Count == 1
        && (Compounds[0].Parts.Count == 0
            || Compounds[0].Parts.Count == 1 && (Compounds[0].Parts[0] is CssPseudoSelector {
                Kind: CssPseudo.Root } || Compounds[0].Parts[0] is CssTypeSelector {
                Name: "document" or "body" or "html" }));

    // The class of a bare .class selector, or null.  Context rules
    // (.catalog h2, .contents .level-1) are not single classes.
    public string SingleClass => PseudoElement == CssPseudoElement.None && Compounds.Count == 1
        && Compounds[0].Parts is { Count: 1 } parts
        && parts[0] is CssClassSelector { Name: var name } ? name : null;

    public bool Matches(ICssElement element)
    {
        if (!Compounds[0].Matches(element))
        {
            return false;
        }

        // A combinator can be satisfied by several ancestors (a
        // descendant combinator picks the nearest matching one), so
        // backtrack: when a suffix fails, try the next ancestor.
        HashSet<(int Index, ICssElement Who)> failed = null;
        // The key compound is already checked, so matching continues from the first ancestor
        // compound.
        return MatchFrom(1, element, ref failed);
    }

    private bool MatchFrom(int index, ICssElement element, ref HashSet<(int Index, ICssElement Who)> failed)
    {
        if (index >= Compounds.Count)
        {
            return true;
        }

        // Each combinator is stored on the compound nearer the key. So Compounds[index -
        // 1].Combinator is what links Compounds[index - 1] to Compounds[index].
        var combinator = Compounds[index - 1].Combinator;
        var compound = Compounds[index];

        // A '~' compound never matches here: the element tree has no
        // sibling axis.
        if (combinator == CssCombinator.Sibling)
        {
            // Because of this, Matches never returns true for a selector containing '~'.
            return false;
        }

        if (combinator == CssCombinator.Child)
        {
            // A child combinator allows only the direct parent, so there is no other candidate to
            // backtrack to.
            return element.Parent is { } parent && compound.Matches(parent)
                && MatchFrom(index + 1, parent, ref failed);
        }

        for (var ancestor = element.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            // Skipping is sound because whether the rest of the selector matches depends only on
            // the compound index and the ancestor it starts from. A pair that failed once fails
            // again, so later outer ancestors do not repeat the same search.
            if (failed is not null && failed.Contains((index, ancestor)))
            {
                continue;
            }
            if (compound.Matches(ancestor))
            {
                if (MatchFrom(index + 1, ancestor, ref failed))
                {
                    return true;
                }
                (failed ??= new(ElementKeyComparer.Instance)).Add((index, ancestor));
            }
        }
        return false;
    }

    // Compares elements by identity, not by value.
    private sealed class ElementKeyComparer : IEqualityComparer<(int Index, ICssElement Who)>
    {
        public static ElementKeyComparer Instance { get; } = new();
        /// <summary>
        /// Pairs are keyed by reference, so two distinct elements that compare equal are never
        /// mixed up.
        /// </summary>
        public bool Equals((int Index, ICssElement Who) x, (int Index, ICssElement Who) y)
            => x.Index == y.Index && ReferenceEquals(x.Who, y.Who);
        public int GetHashCode((int Index, ICssElement Who) obj)
            => HashCode.Combine(obj.Index, RuntimeHelpers.GetHashCode(obj.Who));
    }

    private static int Compute(IReadOnlyList<CssCompound> compounds)
    {
        var ids = 0;
        var classes = 0;
        var types = 0;
        foreach (var part in compounds.SelectMany(c => c.Parts))
        {
            switch (part)
            {
                case CssIdSelector:
                    ids++;
                    break;
                case CssTypeSelector:
                    types++;
                    break;
                // Pseudo-classes and attribute selectors weigh as classes. '*' adds no part, so it
                // weighs nothing.
                default:
                    classes++;
                    break;
            }
        }
        // Each count is capped at 99 so a bucket never carries into the next one. For example, 1
        // id, 2 classes and 3 types give 10203.
        return Math.Min(ids, 99) * 10_000 + Math.Min(classes, 99) * 100 + Math.Min(types, 99);
    }

    public override string ToString() => Text;

}

// Parses the selector prelude of a rule.  Names, class names and ids arrive
// as tokens; attribute selectors as bracket blocks, and pseudo-class
// functions keep their argument components.
internal static class CssSelectorParser
{
    // Returns null on error, with the position of the failing selector.
    public static List<CssSelector> ParseList(
        IReadOnlyList<CssComponent> prelude,
        out string error,
        out SourcePos errorPos)
    {
        var selectors = new List<CssSelector>();
        var start = 0;
        error = null;

        // An empty prelude has no first position to index.
        errorPos = prelude.Count > 0 ? prelude[0].Pos : default;
        // The loop runs one step past the end so that the text after the last comma is parsed as
        // well. A trailing comma therefore yields an empty selector and an error.
        for (var i = 0; i <= prelude.Count; i++)
        {
            if (i < prelude.Count && !prelude[i].Is(CssTokenKind.Comma))
            {
                continue;
            }
            var selector = Parse(prelude.Skip(start).Take(i - start).ToList(), out error, out var pos);
            start = i + 1;
            if (selector is null)
            {
                errorPos = pos;
                // The first failing selector rejects the whole list; selectors already parsed are
                // dropped.
                return null;
            }
            selectors.Add(selector);
        }
        return selectors;
    }

    private static CssSelector Parse(List<CssComponent> components, out string error, out SourcePos pos)
    {
        // The rendered text is used in every error message and as ToString.
        var text = CssComponent.ToCss(components);

        error = null;
        pos = components.Count > 0 ? components[0].Pos : default;
        var compounds = new List<CssCompound>();
        var parts = new List<CssSimpleSelector>();
        var combinator = CssCombinator.None;

        // A pseudo-element ends the selector: no other component may
        // follow it.
        var pseudoElement = CssPseudoElement.None;
        var any = false;

        // Resetting 'any' lets the next compound start with a type name.
        void Close(CssCombinator c)
        {
            compounds.Add(new CssCompound(parts.ToArray(), c));
            parts.Clear();
            any = false;
        }

        var i = 0;
        // Leading whitespace is skipped so it does not become a Descendant combinator before the
        // first compound, which would be reported as starting with a combinator.
        while (i < components.Count && components[i].IsWhitespace)
        {
            i++;
        }
        if (i == components.Count)
        {
            // An empty selector comes from an extra comma.
            error = "A selector is empty; remove the extra comma.";
            return null;
        }

        for (; i < components.Count; i++)
        {
            var component = components[i];
            pos = component.Pos;
            // Only whitespace may follow a pseudo-element; that whitespace leaves Descendant
            // pending, which the end check accepts.
            if (pseudoElement != CssPseudoElement.None && !component.IsWhitespace)
            {
                error = $"A pseudo-element must end the selector: '{text}'.";
                return null;
            }
            // Whitespace sets Descendant only when no combinator is pending, while '>' always
            // overrides. So "a > b", "a >b" and "a> b" all give Child.
            if (component.IsWhitespace || component.IsDelim('>'))
            {
                if (component.IsDelim('>'))
                {
                    combinator = CssCombinator.Child;
                }
                else if (combinator == CssCombinator.None)
                {
                    combinator = CssCombinator.Descendant;
                }
                continue;
            }
            if (component.IsDelim('~'))
            {
                combinator = CssCombinator.Sibling;
                continue;
            }
            // The adjacent-sibling combinator '+' is not supported; '~' is
            // accepted only in the form checked below.
            if (component.IsDelim('+'))
            {
                error =
                    $"The sibling combinator '{component.Token.Value}' in '{text}' is not supported; use descendant (space) or child (>) combinators.";
                return null;
            }

            // A pending combinator closes the previous compound only when a new simple selector
            // starts. Trailing whitespace therefore leaves Descendant pending without closing
            // anything.
            if (combinator != CssCombinator.None)
            {
                if (!any)
                {
                    error = $"'{text}' starts with a combinator.";
                    return null;
                }
                Close(combinator);
                combinator = CssCombinator.None;
            }

            switch (component.Kind)
            {
                case CssComponentKind.Token when component.Token.Kind == CssTokenKind.Ident:
                    // A type name is accepted only at the start of a compound; 'any' is still
                    // false right after a combinator closes the previous one.
                    if (any)
                    {
                        error = $"An element name must come first in a compound selector: '{text}'.";
                        return null;
                    }
                    parts.Add(new CssTypeSelector(component.Token.Value));
                    break;

                case CssComponentKind.Token when component.IsDelim('*'):
                    if (any)
                    {
                        error = $"'*' must come first in a compound selector: '{text}'.";
                        return null;
                    }
                    // '*' adds no part, so its compound has no parts and only the check on 'any'
                    // applies.
                    break;

                case CssComponentKind.Token when component.IsDelim('.'):
                    if (i + 1 >= components.Count || !components[i + 1].Is(CssTokenKind.Ident))
                    {
                        error = $"A class name must follow '.' in '{text}'.";
                        return null;
                    }
                    parts.Add(new CssClassSelector(components[++i].Token.Value));
                    break;

                case CssComponentKind.Token when component.Token.Kind == CssTokenKind.Hash:
                    if (!component.Token.IsIdHash)
                    {
                        error = $"'#{component.Token.Value}' is not a valid id selector.";
                        return null;
                    }
                    parts.Add(new CssIdSelector(component.Token.Value));
                    break;

                // This case must stay ahead of the plain ':' case below. When PseudoElementAt
                // returns false, it has left error null, and the colon is parsed as a
                // pseudo-class.
                case CssComponentKind.Token when component.Token.Kind == CssTokenKind.Colon
                    && PseudoElementAt(components, i, text, out var pseudoElementKind, out var extra, out error):
                    // ::before or ::after, or an error for another name
                    // after '::'.
                    if (error is not null)
                    {
                        return null;
                    }
                    pseudoElement = pseudoElementKind;
                    // This advances to the name, and the loop's i++ then steps past it. Continuing
                    // skips setting 'any', so a bare "::before" closes into a compound with no
                    // parts, like '*'.
                    i += extra;
                    continue;

                case CssComponentKind.Token when component.Token.Kind == CssTokenKind.Colon:
                    var pseudo = Pseudo(components, ref i, text, out error);
                    if (pseudo is null)
                    {
                        return null;
                    }
                    parts.Add(pseudo);
                    break;

                case CssComponentKind.Block when component.Token.Kind == CssTokenKind.LeftBracket:
                    var attribute = Attribute(component, text, out error);
                    if (attribute is null)
                    {
                        return null;
                    }
                    parts.Add(attribute);
                    break;

                default:
                    error = $"'{component}' is not supported in the selector '{text}'.";
                    return null;
            }

            any = true;
        }

        // A pending Descendant here comes only from trailing whitespace, so it is accepted; a
        // dangling '>' or '~' is an error.
        if (combinator is CssCombinator.Child or CssCombinator.Sibling)
        {
            error = $"'{text}' ends with a combinator.";
            return null;
        }
        Close(CssCombinator.None);

        // Stored right to left: Compounds[0] is the key, and each later one
        // is an ancestor related by the combinator written before it.
        var rightToLeft = new List<CssCompound>(compounds.Count);
        // Reversing shifts each combinator by one place, so it stays on the compound nearer the
        // key. For example, "a > b" is parsed as [a (Child), b (None)] and stored as [b (Child), a
        // (None)].
        for (var c = compounds.Count - 1; c >= 0; c--)
        {
            var joins = c > 0 ? compounds[c - 1].Combinator : CssCombinator.None;
            rightToLeft.Add(compounds[c] with { Combinator = joins });
        }

        // '~' is accepted only as "appendix ~ h1::before", the numbering of
        // appendix chapters.
        if (rightToLeft.Any(o => o.Combinator == CssCombinator.Sibling))
        {
            // Only this exact shape is accepted: an h1 key joined by '~' to a lone appendix
            // compound, with a pseudo-element present.
            if (pseudoElement != CssPseudoElement.None
                && rightToLeft is [{ Parts: [CssTypeSelector { Name: "h1" }], Combinator: CssCombinator.Sibling },
                    { Parts: [CssTypeSelector { Name: "appendix" }] }])
            {
                return new CssSelector(rightToLeft, text, pseudoElement);
            }
            error =
                $"The sibling combinator '~' in '{text}' is not supported; it is read only in "
                + $"appendix ~ h1::before, the numbering of appendix chapters. Use descendant "
                + $"(space) or child (>) combinators.";
            return null;
        }

        return new CssSelector(rightToLeft, text, pseudoElement);
    }

    // Both ':before' and '::before' name the pseudo-element.  Returns true
    // when the colon at 'i' starts a pseudo-element, with its kind and how
    // far the caller must advance, or with an error for an unknown name
    // after '::'.
    private static bool PseudoElementAt(
        List<CssComponent> components, int i, string text, out CssPseudoElement element,
        out int width, out string error)
    {
        element = CssPseudoElement.None;
        width = 0;
        error = null;

        // Both one and two colons are accepted before "before" or "after". The width returned is 1
        // or 2, the distance from the colon to the name.
        var doubled = i + 1 < components.Count && components[i + 1].Is(CssTokenKind.Colon);
        var nameAt = doubled ? i + 2 : i + 1;
        var name = nameAt < components.Count && components[nameAt].Is(CssTokenKind.Ident)
            ? components[nameAt].Token.Value.ToLowerInvariant()
            : null;
        if (name is "before" or "after")
        {
            var kind = name == "before" ? CssPseudoElement.Before : CssPseudoElement.After;
            var consumed = nameAt - i;
            element = kind;
            width = consumed;
            return true;
        }

        // '::' commits a selector to the generated-content pseudo-
        // elements, so an unknown name is an error, not a pseudo-class
        // that happens to contain a colon.
        if (doubled)
        {
            // When no identifier follows "::", the next component is shown as written; at the end
            // of the selector nothing is shown.
            var shown = name ?? (nameAt < components.Count ? CssComponent.ToCss([components[nameAt]]) : string.Empty);
            error = $"The pseudo-element '::{shown}' in '{text}' is not supported; ::before and ::after are.";
            return true;
        }
        return false;
    }

    private static CssPseudoSelector Pseudo(List<CssComponent> components, ref int i, string text, out string error)
    {
        error = null;
        if (i + 1 >= components.Count)
        {
            error = $"A pseudo-class name must follow ':' in '{text}'.";
            return null;
        }

        var next = components[++i];
        if (next.Is(CssTokenKind.Colon))
        {
            error = $"Pseudo-elements ('::…') are not supported: '{text}'.";
            return null;
        }

        if (next.Is(CssTokenKind.Ident))
        {
            var name = next.Token.Value.ToLowerInvariant();
            switch (name)
            {
                case "root":
                    return new(CssPseudo.Root, 0, 0);
                case "first-child":
                    return new(CssPseudo.FirstChild, 0, 0);
                case "last-child":
                    return new(CssPseudo.LastChild, 0, 0);
                case "only-child":
                    return new(CssPseudo.OnlyChild, 0, 0);
                case "empty":
                    return new(CssPseudo.Empty, 0, 0);
                default:
                    error = $"The pseudo-class ':{next.Token.Value}' is not supported. Supported: "
                        + $":root, :first-child, :last-child, :only-child, :empty, :nth-child() and :nth-last-child(); a PDF has no dynamic states such as :hover.";
                    return null;
            }
        }

        var function = next.FunctionName;
        if (function is "nth-child" or "nth-last-child")
        {
            if (!Nth(next.Children, out var a, out var b))
            {
                error = $"'{next}' is not an An+B expression; write odd, even, 3, 2n or 3n+1.";
                return null;
            }
            return new(next.FunctionName == "nth-child" ? CssPseudo.NthChild : CssPseudo.NthLastChild, a, b);
        }

        error = $"The pseudo-class ':{next}' is not supported in '{text}'.";
        return null;
    }

    // An+B: "odd", "even", a plain integer, or "n" followed by an optional
    // +/- integer; interior whitespace is not significant.
    internal static bool Nth(IReadOnlyList<CssComponent> arguments, out int a, out int b)
    {
        a = 0;
        b = 0;

        // Spaces are removed and the text lower-cased, so "2n + 1" and "ODD" both parse.
        var argument = CssComponent.ToCss(arguments).Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        switch (argument)
        {
            case "odd":
                (a, b) = (2, 1);
                return true;
            case "even":
                (a, b) = (2, 0);
                return true;
            case "":
                return false;
        }

        var n = argument.IndexOf('n', StringComparison.Ordinal);
        if (n < 0)
        {
            // Without 'n', a stays 0 and the selector matches one position only, for example "3"
            // matches the third child.
            return int.TryParse(argument, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out b);
        }

        // The factor defaults to 1 or -1 when only a sign is written. For example, "-n+3" gives a
        // = -1 and b = 3.
        var factor = argument[..n];
        if (factor is "" or "+")
        {
            a = 1;
        }
        else if (factor == "-")
        {
            a = -1;
        }
        else if (!int.TryParse(factor, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out a))
        {
            return false;
        }
        var offset = argument[(n + 1)..];
        // An offset must carry a sign and at least one digit, so "3n1" and "3n+" are rejected. An
        // empty offset leaves b at 0.
        return offset.Length == 0 || (offset[0] is '+' or '-' && offset.Length > 1
            && int.TryParse(offset, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out b));
    }

    private static CssAttributeSelector Attribute(CssComponent block, string text, out string error)
    {
        error = null;
        var children = block.Children.Where(c => !c.IsWhitespace).ToList();
        if (children.Count == 0 || !children[0].Is(CssTokenKind.Ident))
        {
            error = $"An attribute selector needs an attribute name: '{text}'.";
            return null;
        }

        var attribute = children[0].Token.Value;
        if (children.Count == 1)
        {
            return new(attribute, CssAttributeMatch.Exists, string.Empty);
        }

        CssAttributeMatch match;
        int value;
        // A plain '=' puts the value at index 2. The two-character operators arrive as a delimiter
        // followed by '=', which puts the value at index 3.
        if (children[1].IsDelim('='))
        {
            match = CssAttributeMatch.Equals;
            value = 2;
        }
        else if (children.Count > 2 && children[2].IsDelim('=') && children[1].Kind == CssComponentKind.Token
            && children[1].Token.Kind == CssTokenKind.Delim
            && children[1].Token.Value[0] is ('~' or '|' or '^' or '$' or '*') and var op)
        {
            match = op switch
            {
                '~' => CssAttributeMatch.Includes,
                '|' => CssAttributeMatch.DashMatch,
                '^' => CssAttributeMatch.Prefix,
                '$' => CssAttributeMatch.Suffix,
                _ => CssAttributeMatch.Substring
            };
            value = 3;
        }
        else
        {
            error = $"'{block}' is not a supported attribute selector.";
            return null;
        }

        // Exactly one value must follow the operator, so anything after it, such as a case flag,
        // is rejected.
        if (children.Count != value + 1 || !children[value].Is(CssTokenKind.Ident) && !children[value].Is(CssTokenKind.String))
        {
            error = $"The attribute selector '{block}' needs one value, a name or a quoted string; flags such as 'i' are not supported.";
            return null;
        }
        return new(attribute, match, children[value].Token.Value);
    }
}

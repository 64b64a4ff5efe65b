/*
 * Each simple selector record tests one trait of an ICssElement: its name, its classes through
 * HasClass, its id, a named attribute, or its position among siblings through Parent, Index and
 * Count. CssCompound combines its parts with AND. A compound with no parts matches every element
 * and prints as "*". Each record's ToString writes the selector back out as CSS text.
 */
namespace Garrarix.Pdf.Templates.Css;

// Selectors apply to any ICssElement, so the same matching serves the single-file stylesheet
// and the multi-page composer's document tree. Matching is right-to-left (the rightmost
// compound is the subject) over a stylesheet-sized rule set - correctness and simplicity
// over the engine's hot path, which never consults selectors per box.

internal abstract record CssSimpleSelector
{
    public abstract bool Matches(ICssElement element);
}

internal sealed record CssTypeSelector(string Name) : CssSimpleSelector
{
    public override bool Matches(ICssElement element)
    {
        return element.Name == Name;
    }

    public override string ToString()
    {
        return Name;
    }
}

internal sealed record CssClassSelector(string Name) : CssSimpleSelector
{
    public override bool Matches(ICssElement element)
    {
        return element.HasClass(Name);
    }

    public override string ToString()
    {
        return "." + Name;
    }
}

internal sealed record CssIdSelector(string Name) : CssSimpleSelector
{
    public override bool Matches(ICssElement element)
    {
        return element.Id == Name;
    }

    public override string ToString()
    {
        return "#" + Name;
    }
}

internal sealed record CssAttributeSelector(string Name, CssAttributeMatch Match, string Value) : CssSimpleSelector
{
    public override bool Matches(ICssElement element)
    {
        // A missing attribute (null) fails every operator, Exists included, while an attribute
        // present with an empty value still passes Exists.
        var actual = element.Attribute(Name);

        if (actual == null)
        {
            return false;
        }

        // Includes, Prefix, Suffix and the default arm require a non-empty Value, so [a^=""] never
        // matches. DashMatch with Value "en" matches "en" and "en-GB" but not "english". Every
        // comparison is ordinal and case-sensitive.
        return Match switch
        {
            CssAttributeMatch.Exists => true,
            CssAttributeMatch.Equals => actual == Value,
            CssAttributeMatch.Includes => Value.Length > 0
                && actual.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(Value, StringComparer.Ordinal),
            CssAttributeMatch.DashMatch => actual == Value || actual.StartsWith(Value + "-", StringComparison.Ordinal),
            CssAttributeMatch.Prefix => Value.Length > 0 && actual.StartsWith(Value, StringComparison.Ordinal),
            CssAttributeMatch.Suffix => Value.Length > 0 && actual.EndsWith(Value, StringComparison.Ordinal),
            _ => Value.Length > 0 && actual.Contains(Value, StringComparison.Ordinal),
        };
    }

    public override string ToString()
    {
        return Match == CssAttributeMatch.Exists ? $"[{Name}]" : $"[{Name}{Operator}\"{Value}\"]";
    }

    private string Operator => Match switch
    {
        CssAttributeMatch.Includes => "~=",
        CssAttributeMatch.DashMatch => "|=",
        CssAttributeMatch.Prefix => "^=",
        CssAttributeMatch.Suffix => "$=",
        CssAttributeMatch.Substring => "*=",
        _ => "=",
    };
}

internal sealed record CssPseudoSelector(CssPseudo Kind, int A = 0, int B = 0) : CssSimpleSelector
{
    public override bool Matches(ICssElement element)
    {
        return Kind switch
        {
            CssPseudo.Root => element.Parent == null,
            CssPseudo.FirstChild => element.Parent != null && element.Index == 0,
            CssPseudo.LastChild => element.Parent != null && element.Index == element.Count - 1,
            CssPseudo.OnlyChild => element.Parent != null && element.Count == 1,
            CssPseudo.Empty => element.IsEmpty,
            CssPseudo.NthChild => element.Parent != null && Nth(element.Index + 1),
            _ => element.Parent != null && Nth(element.Count - element.Index),
        };
    }

    private bool Nth(int n)
    {
        // When A is 0 the pattern names a single position, B.
        if (A == 0)
        {
            return n == B;
        }

        // The code matches when n equals A*k+B for some k of zero or more. The long arithmetic
        // keeps n - B from overflowing int. With A=2 and B=1, n=5 gives delta 4, which divides
        // evenly with quotient 2, so it matches. With A=-1 and B=3, positions 1 to 3 match, while
        // n=4 gives a quotient of -1 and fails.
        var delta = (long)n - B;

        return delta % A == 0 && delta / A >= 0;
    }

    public override string ToString()
    {
        return Kind switch
        {
            CssPseudo.Root => ":root",
            CssPseudo.FirstChild => ":first-child",
            CssPseudo.LastChild => ":last-child",
            CssPseudo.OnlyChild => ":only-child",
            CssPseudo.Empty => ":empty",
            CssPseudo.NthChild => $":nth-child({A}n+{B})",
            _ => $":nth-last-child({A}n+{B})",
        };
    }
}

/// <summary>
/// One compound selector (element plus modifiers) with the combinator that links it to the
/// compound on its right.
/// </summary>
internal sealed record CssCompound(IReadOnlyList<CssSimpleSelector> Parts, CssCombinator Combinator)
{
    public bool Matches(ICssElement element)
    {
        // The loop returns false at the first part that fails.
        foreach (var part in Parts)
        {
            if (!part.Matches(element))
            {
                return false;
            }
        }

        return true;
    }

    public override string ToString()
    {
        return Parts.Count == 0 ? "*" : string.Concat(Parts);
    }
}

using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// Matching a selector against an element needs the element's siblings, which
/// LINQ to XML does not keep. The context materialises them on first use.
/// </summary>
internal sealed class SvgSelectorContext
{
    private readonly long _maxSteps;
    private long _steps;
    private readonly Dictionary<XElement, (XElement? Previous, XElement? Next)> _siblings;
    private readonly HashSet<XContainer> _indexed;

    /// <summary>
    /// Initialises an empty context that allows at most
    /// <paramref name="maxSteps"/> selector steps.
    /// </summary>
    public SvgSelectorContext(long maxSteps)
    {
        this._maxSteps = maxSteps;
        // Keyed by reference, so two elements with equal content keep separate entries.
        this._siblings = new(ReferenceEqualityComparer.Instance);
        this._indexed = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// The selector steps charged so far, across every sheet and every
    /// element, so the limit holds for the whole rendering.
    /// </summary>
    public long Steps => this._steps;

    /// <summary>
    /// Charges <paramref name="steps"/> steps; throws once the total passes
    /// the limit.
    /// </summary>
    public void Charge(int steps)
    {
        this._steps += steps;
        // The total only grows, so once it passes the limit every later charge throws as well.
        if (this._steps > this._maxSteps)
        {
            throw new SvgException(string.Create(CultureInfo.InvariantCulture,
                $"Matching the style sheets takes more than {this._maxSteps} selector steps, the limit set in SvgOptions.MaxCssMatchSteps."));
        }
    }

    /// <summary>The element's previous sibling, or null for the first one.</summary>
    public XElement? Previous(XElement element) => this.Siblings(element).Previous;

    /// <summary>The element's next sibling, or null for the last one.</summary>
    public XElement? Next(XElement element) => this.Siblings(element).Next;

    private (XElement? Previous, XElement? Next) Siblings(XElement element)
    {
        if (this._siblings.TryGetValue(element, out (XElement? Previous, XElement? Next) neighbours))
        {
            return neighbours;
        }

        // The parent, or the document for the root element; each container
        // is indexed once.
        XContainer? container = element.Parent ?? (XContainer?)element.Document;
        // An element with neither parent nor document gets no neighbours and so counts as both
        // first and last child. An already indexed container that lacks the element gives none
        // either.
        if (container is null || !this._indexed.Add(container))
        {
            return default;
        }

        XElement? previous = null;
        foreach (XElement child in container.Elements())
        {
            // Each child is stored with no next sibling and patched when the following child is
            // read; the last child keeps null.
            this._siblings[child] = (previous, null);
            if (previous is not null)
            {
                this._siblings[previous] = (this._siblings[previous].Previous, child);
            }
            previous = child;
        }

        // One pass indexes every sibling, so later lookups in the same container are dictionary
        // hits.
        return this._siblings.GetValueOrDefault(element);
    }
}

/// <summary>
/// A compiled selector: compounds joined by the descendant, child
/// (<c>&gt;</c>), adjacent sibling (<c>+</c>) and general sibling
/// (<c>~</c>) combinators.
/// </summary>
internal sealed class SvgSelector
{
    /// <summary>
    /// The most compounds one selector may have.
    /// </summary>
    internal const int MaxCompounds = 16;

    /// <summary>
    /// The steps one selector may take against one element; past it the
    /// match fails.
    /// </summary>
    internal const int MatchBudget = 4096;

    private readonly Compound[] _parts;
    private readonly char[] _combinators;

    private SvgSelector(Compound[] parts, char[] combinators)
    {
        this._parts = parts;
        this._combinators = combinators;
        // For g.a > #b: tag 1, class 10 and id 100 give 111.
        this.Specificity = parts.Sum(p => (p.Id is null ? 0 : 100)
            + (p.Classes.Length + p.Attributes.Length + p.Pseudo.Length) * 10
            + (p.Tag is not null ? 1 : 0));
    }

    /// <summary>
    /// Sums the specificity of the selector: ids, then classes with
    /// attribute selectors and pseudo-classes, then tag names.
    /// </summary>
    public int Specificity { get; }

    /// <summary>
    /// The subject compound: the one the declaration block applies to.
    /// </summary>
    public Compound Subject => this._parts[0];

    /// <summary>
    /// True for a single compound with no attribute tests or pseudo-classes.
    /// </summary>
    public bool IsSimple => this._parts.Length == 1
        && this._parts[0].Attributes.Length == 0 && this._parts[0].Pseudo.Length == 0;

    /// <summary>
    /// Parses one selector. Returns <see langword="null"/> for anything outside
    /// the implemented subset.
    /// </summary>
    public static SvgSelector? Parse(string text)
    {
        var parts = new List<Compound>();
        var combinators = new List<char>();
        int i = 0;
        // pending is the combinator seen since the last compound: '\0' for none, ' ' for
        // whitespace alone.
        char pending = '\0';

        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                // Whitespace before the first compound is ignored, and an explicit > + ~ replaces
                // a pending space.
                if (parts.Count > 0 && pending == '\0')
                {
                    pending = ' ';
                }
                i++;
                continue;
            }
            if (c == '>' || c == '+' || c == '~')
            {
                // A leading combinator, or two of > + ~ in a row, rejects the selector.
                if (parts.Count == 0 || (pending != '\0' && pending != ' '))
                {
                    return null;
                }
                pending = c;
                i++;
                continue;
            }

            // A character the last compound stopped at without consuming, such as a comma or a
            // parenthesis, lands here and rejects the selector.
            if (parts.Count > 0 && pending == '\0')
            {
                return null;
            }
            Compound? compound = Compound.Parse(text, ref i);
            // The compound past MaxCompounds rejects the whole selector instead of truncating it.
            if (compound is null || parts.Count == MaxCompounds)
            {
                return null;
            }
            if (parts.Count > 0)
            {
                combinators.Add(pending);
            }
            parts.Add(compound);
            pending = '\0';
        }

        // Empty or whitespace-only text and a trailing combinator reject; trailing whitespace is
        // dropped.
        if (parts.Count == 0 || pending == '>' || pending == '+' || pending == '~')
        {
            return null;
        }
        // Right to left is the matching order.
        parts.Reverse();
        // combinators[k] joins parts k and k+1, so both lists reverse together: a > b + c becomes
        // parts c, b, a with combinators +, >.
        combinators.Reverse();

        return new SvgSelector(parts.ToArray(), combinators.ToArray());
    }

    /// <summary>
    /// Matches the selector against <paramref name="element"/>, reading its
    /// siblings from the context when a sibling combinator asks. The work is
    /// charged to the document's budget through
    /// <see cref="SvgSelectorContext.Charge"/>, so <c>MaxCssMatchSteps</c>
    /// covers every selector on every sheet.
    /// </summary>
    public bool Matches(XElement element, SvgSelectorContext context)
    {
        // Spending this per-element budget only fails the match; the context's document-wide limit
        // is what throws.
        int budget = MatchBudget;
        try
        {
            return this.Match(element, 0, context, ref budget);
        }
        finally
        {
            // In finally so failed and aborted matches still count. budget can end at -1 after the
            // last decrement; clamping keeps the charge at most MatchBudget.
            context.Charge(MatchBudget - Math.Max(budget, 0));
        }
    }

    /// <summary>
    /// Descendant and ~ combinators retry every ancestor or earlier sibling for each compound,
    /// which grows combinatorially with nesting; the shared budget caps it.
    /// </summary>
    private bool Match(XElement element, int index, SvgSelectorContext context, ref int budget)
    {
        // Every step makes progress: a compound's on one element, or one
        // walk step's over an ancestor or a sibling. So the step bound is a
        // budget across the recursion.
        if (--budget < 0 || !this._parts[index].Matches(element, context))
        {
            return false;
        }
        if (index == this._parts.Length - 1)
        {
            return true;
        }
        // The combinator sits between this part and the one that follows it.
        switch (this._combinators[index])
        {
            case '>':
                // Only the direct parent, or only the immediately preceding sibling, is tried.
                return element.Parent is { } parent && this.Match(parent, index + 1, context, ref budget);
            case '+':
                return context.Previous(element) is { } previous && this.Match(previous, index + 1, context, ref budget);
            case '~':
                // Stops once the budget is spent, so no further siblings are tried after
                // exhaustion.
                for (XElement? p = context.Previous(element); p is not null && budget > 0; p = context.Previous(p))
                {
                    if (this.Match(p, index + 1, context, ref budget))
                    {
                        return true;
                    }
                }
                return false;
            default:
                // Descendant: every ancestor up to the root, under the same budget guard.
                for (XElement? a = element.Parent; a is not null && budget > 0; a = a.Parent)
                {
                    if (this.Match(a, index + 1, context, ref budget))
                    {
                        return true;
                    }
                }
                return false;
        }
    }

    /// <summary>
    /// One compound selector: an optional tag, any number of classes,
    /// attribute tests and pseudo-classes, all applying to the same element.
    /// </summary>
    internal sealed class Compound
    {
        /// <summary>The element's tag name, or <c>null</c> for <c>*</c>.</summary>
        public string? Tag { get; private init; }

        /// <summary>The required id, or null.</summary>
        public string? Id { get; private init; }

        /// <summary>
        /// Every required class name; <c>.a.b</c> wants both.
        /// </summary>
        public string[] Classes { get; private init; } = Array.Empty<string>();

        /// <summary>
        /// Every attribute test the element has to pass.
        /// </summary>
        public AttributeTest[] Attributes { get; private init; } = Array.Empty<AttributeTest>();

        /// <summary>
        /// Lower-cased <c>first-child</c> / <c>last-child</c> tests.
        /// </summary>
        public string[] Pseudo { get; private init; } = Array.Empty<string>();

        /// <summary>
        /// Reads one compound from <paramref name="text"/> at
        /// <paramref name="i"/>; <see langword="null"/> if the text is not in
        /// the subset.
        /// </summary>
        public static Compound? Parse(string text, ref int i)
        {
            string? tag = null;
            string? id = null;
            var classes = new List<string>();
            var attributes = new List<AttributeTest>();
            var pseudo = new List<string>();

            int start = i;
            // * is consumed but leaves Tag null, so it matches any element.
            if (i < text.Length && text[i] == '*')
            {
                i++;
            }
            else if (Identifier(text, ref i) is { } name)
            {
                tag = name;
            }

            bool more = true;
            while (more && i < text.Length)
            {
                switch (text[i])
                {
                    case '#':
                        i++;
                        // A second id, as in #a#b, rejects the compound.
                        if (Identifier(text, ref i) is not { } value || id is not null)
                        {
                            return null;
                        }
                        id = value;
                        break;

                    case '.':
                        i++;
                        if (Identifier(text, ref i) is not { } className)
                        {
                            return null;
                        }
                        classes.Add(className);
                        break;

                    case '[':
                        if (Attribute(text, ref i) is not { } test)
                        {
                            return null;
                        }
                        attributes.Add(test);
                        break;

                    case ':':
                        i++;
                        // Only first-child and last-child, in any case; a functional form such as
                        // first-child( rejects.
                        if (Identifier(text, ref i) is not { } p
                            || p.ToLowerInvariant() is not ("first-child" or "last-child")
                            || (i < text.Length && text[i] == '('))
                        {
                            return null;
                        }
                        pseudo.Add(p.ToLowerInvariant());
                        break;

                    default:
                        more = false;
                        break;
                }
            }

            // Nothing consumed means no compound starts here; an empty compound would otherwise
            // match every element.
            if (i == start)
            {
                return null;
            }

            return new Compound
            {
                Tag = tag,
                Id = id,
                Classes = classes.ToArray(),
                Attributes = attributes.ToArray(),
                Pseudo = pseudo.ToArray(),
            };
        }

        /// <summary>
        /// Matches the compound against <paramref name="element"/>, siblings
        /// from the context when a pseudo-class asks.
        /// </summary>
        public bool Matches(XElement element, SvgSelectorContext context)
        {
            // Compares the local name ordinally and case-sensitively, ignoring the namespace.
            if (this.Tag is not null && element.Name.LocalName != this.Tag)
            {
                return false;
            }
            if (this.Id is not null && element.Attribute("id")?.Value != this.Id)
            {
                return false;
            }
            if (this.Classes.Length > 0)
            {
                // A missing class attribute reads as empty, so every required class fails.
                string list = element.Attribute("class")?.Value ?? string.Empty;
                foreach (string name in this.Classes)
                {
                    if (!HasClass(list, name))
                    {
                        return false;
                    }
                }
            }
            foreach (AttributeTest test in this.Attributes)
            {
                if (!test.Matches(element))
                {
                    return false;
                }
            }
            foreach (string pseudo in this.Pseudo)
            {
                bool ok = pseudo == "first-child"
                    ? context.Previous(element) is null
                    : context.Next(element) is null;
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        // class is a whitespace-separated list: only a whole name matches.
        private static bool HasClass(string list, string name)
        {
            static bool IsSpace(char c) => c is ' ' or '\t' or '\n' or '\r';
            // Each hit needs whitespace or a string end on both sides: for a in "ab a", the hit at
            // 0 fails on b and the one at 3 matches.
            for (int i = list.IndexOf(name, StringComparison.Ordinal); i >= 0;
                i = list.IndexOf(name, i + 1, StringComparison.Ordinal))
            {
                int end = i + name.Length;
                if ((i == 0 || IsSpace(list[i - 1])) && (end == list.Length || IsSpace(list[end])))
                {
                    return true;
                }
            }
            return false;
        }

        // An attribute selector: [name], [name=value] or [name op= value];
        // the value may be quoted.
        private static AttributeTest? Attribute(string text, ref int i)
        {
            int end = text.IndexOf(']', i);
            if (end < 0)
            {
                return null;
            }
            string clause = text[(i + 1)..end].Trim();
            i = end + 1;

            int equal = clause.IndexOf('=', StringComparison.Ordinal);
            if (equal < 0)
            {
                return IsIdentifier(clause) ? new AttributeTest(clause, '\0', string.Empty) : null;
            }
            char op = '=';
            int split = equal;
            // For lang|=en the operator is | and the name ends before it.
            if (equal > 0 && clause[equal - 1] is '~' or '|' or '^' or '$' or '*')
            {
                op = clause[equal - 1];
                split = equal - 1;
            }

            string name = clause[..split].Trim();
            string value = clause[(equal + 1)..].Trim();
            // A quoted value may hold anything, including nothing; an unquoted one must be an
            // identifier, so [a=] rejects.
            if (value.Length >= 2 && value[0] == value[^1] && (value[0] == '"' || value[0] == '\''))
            {
                value = value[1..^1];
            }
            else if (!IsIdentifier(value))
            {
                return null;
            }
            return IsIdentifier(name) ? new AttributeTest(name, op, value) : null;
        }

        // CSS names: letters, digits, '-', '_' and any non-ASCII character.
        private static string? Identifier(string text, ref int i)
        {
            int start = i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_'
                || text[i] > 0x7F))
            {
                i++;
            }
            return i > start ? text[start..i] : null;
        }

        private static bool IsIdentifier(string text) => text.Length > 0 && text.All(c
            => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c > 0x7F);
    }

    internal readonly record struct AttributeTest(string Name, char Op, string Value)
    {
        public bool Matches(XElement element)
        {
            // XName.Get throws for a name that is not an XML NCName, and identifiers allow some,
            // such as one starting with a digit; those attributes count as absent. Only attributes
            // in no namespace are read.
            string? actual = IsXmlName(this.Name) ? element.Attribute(XName.Get(this.Name))?.Value : null;
            if (actual is null)
            {
                return false;
            }
            // '\0' tests presence only. lang|=en matches en and en-GB but not english. ^ $ and *
            // with an empty value never match.
            return Op switch
            {
                '\0' => true,
                '=' => actual == Value,
                '~' => actual.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Contains(Value, StringComparer.Ordinal),
                '|' => actual == Value || actual.StartsWith(Value + "-", StringComparison.Ordinal),
                '^' => Value.Length > 0 && actual.StartsWith(Value, StringComparison.Ordinal),
                '$' => Value.Length > 0 && actual.EndsWith(Value, StringComparison.Ordinal),
                _ => Value.Length > 0 && actual.Contains(Value, StringComparison.Ordinal),
            };
        }

        private static bool IsXmlName(string name) => name.Length > 0
            && XmlConvert.IsStartNCNameChar(name[0])
            && name.AsSpan(1).ToArray() is var rest
            && rest.All(c => XmlConvert.IsNCNameChar(c));
    }
}

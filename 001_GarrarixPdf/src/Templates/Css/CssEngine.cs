using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>Synthetic series element of a chart, matched by series rules.</summary>
internal sealed class CssChartSeries : ICssElement
{
    private ICssElement _parent;
    private string _name;
    private int _index, _count;

    public CssChartSeries(ICssElement parent, string seriesName, int index, int count)
    {
        _parent = parent;
        _name = seriesName;
        _index = index;
        _count = count;
    }

    public string Name => "series";
    /// <summary>
    /// With no id, id selectors never match a series.
    /// </summary>
    public string Id => null;
    public ICssElement Parent => _parent;
    public int Index => _index;
    public int Count => _count;
    /// <summary>
    /// A series has no children, so it always counts as empty.
    /// </summary>
    public bool IsEmpty => true;
    /// <summary>
    /// A series element carries only the `series` class, and `Attribute` reports the same for
    /// `class`.
    /// </summary>
    public bool HasClass(string name) => name == "series";
    public string Attribute(string name) => name switch { "name" => _name, "class" => "series", _ => null, };
}

/// <summary>An <c>@page</c> rule.</summary>
internal sealed class CssPageRule
{
    public PageSize? Size { get; set; }
    public double? Top { get; set; }
    public double? Right { get; set; }
    public double? Bottom { get; set; }
    public double? Left { get; set; }

    /// <summary>Source position of the rule, for diagnostics.</summary>
    public SourcePos Pos { get; init; }
    /// <summary><c>@page … :first</c>, applied to the first page.</summary>
    public CssPageRule First { get; set; }
    /// <summary><c>@page :left</c>, applied to left-hand pages.</summary>
    public CssPageRule LeftPage { get; set; }
    /// <summary><c>@page :right</c>, see <see cref="LeftPage"/>.</summary>
    public CssPageRule RightPage { get; set; }

    /// <summary>Margins of facing pages, if set.</summary>
    public (double Odd, double Top, double Even, double Bottom)? Facing { get; set; }

    /// <summary>Whether the rule sets any of the four margins.</summary>
    public bool HasMargins => Top is not null || Right is not null || Bottom is not null || Left is not null;
}

internal sealed record CssFontFace(string Family, OpenTypeFont Font, string Source);

internal sealed record CssStyleRule(
    CssSelector Selector,
    IReadOnlyList<CssCompiledDeclaration> Declarations,
    int Order,
    CssMedium Medium = CssMedium.All);

/// <summary>
/// A compiled style sheet: the style rules, the base declarations, the <c>@page</c> rules and the separate rule sets
/// for pseudo-elements, charts, chart series and screen output.
/// </summary>
internal sealed class CompiledCss
{
    /// <summary>Specificity of inline styles (<c>style="…"</c>).</summary>
    public const int InlineSpecificity = 1_000_000;

    private readonly IReadOnlyList<CssStyleRule> _pseudo = [];

    private readonly IReadOnlyList<CssStyleRule> _chart = [];

    public IReadOnlyList<CssFontFace> FontFaces { get; init; } = [];

    private readonly IReadOnlyList<CssStyleRule> _series = [];

    /// <summary>Rules on chart elements.</summary>
    public IReadOnlyList<CssStyleRule> ChartRules { get => _chart; init { _chart = value; NeedsMatching |= value.Count > 0; ClassNames = ClassNames.Union(value.SelectMany(r => r.Selector.Compounds).SelectMany(c => c.Parts).OfType<CssClassSelector>().Select(c => c.Name), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal); } }
    /// <summary>
    /// The index is built once on first use. The rule sets are init-only, so it cannot go stale.
    /// </summary>
    public CssRuleIndex ChartIndex => field ??= new CssRuleIndex(ChartRules);
    /// <summary>Rules on chart series; class names are taken from all compounds but the first.</summary>
    public IReadOnlyList<CssStyleRule> SeriesRules { get => _series; init { _series = value; NeedsMatching |= value.Count > 0; ClassNames = ClassNames.Union(value.SelectMany(r => r.Selector.Compounds.Skip(1)).SelectMany(c => c.Parts).OfType<CssClassSelector>().Select(c => c.Name), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal); } }
    public CssRuleIndex SeriesIndex => field ??= new CssRuleIndex(SeriesRules);
    /// <summary>Rules on pseudo-elements.</summary>
    public IReadOnlyList<CssStyleRule> PseudoRules { get => _pseudo; init { _pseudo = value; NeedsMatching |= value.Count > 0; ClassNames = ClassNames.Union(value.SelectMany(r => r.Selector.Compounds).SelectMany(c => c.Parts).OfType<CssClassSelector>().Select(c => c.Name), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal); } }
    public CssRuleIndex PseudoIndex => field ??= new CssRuleIndex(PseudoRules);

    public CssNumbering Numbering { get; init; }

    private readonly IReadOnlyList<CssStyleRule> _screen = [];

    /// <summary>The rules of the <c>@media screen</c> block.</summary>
    public IReadOnlyList<CssStyleRule> ScreenRules { get => _screen; init { _screen = value; NeedsMatching |= value.Count > 0; } }

    public CssRuleIndex ScreenIndex => field ??= new CssRuleIndex(ScreenRules);

    /// <summary>Whether rules differ per medium — a <c>display</c> declaration in a print rule, or any screen rule.</summary>
    public bool HasMediaRules => _printDisplay || ScreenRules.Count > 0;
    private readonly bool _printDisplay;

    /// <summary>The style rules.</summary>
    public IReadOnlyList<CssStyleRule> Rules { get; }

    /// <summary>Base declarations, applied to the base style by <see cref="Register"/>.</summary>
    public IReadOnlyList<CssCompiledDeclaration> Base { get; }

    /// <summary>The last <c>text-transform</c> of <see cref="Base"/>, if any.</summary>
    public string BaseTextTransform => Base.LastOrDefault(d => d.Key == "text-transform")?.Value as string;

    /// <summary>The last <c>white-space</c> of <see cref="Base"/>, if any.</summary>
    public string BaseWhiteSpace => Base.LastOrDefault(d => d.Key == "white-space")?.Value as string;

    /// <summary>The <c>@page</c> rules, by name.</summary>
    public IReadOnlyDictionary<string, CssPageRule> Pages { get; }

    /// <summary>Every class name in the selectors of the rules.</summary>
    public IReadOnlySet<string> ClassNames { get; private set; }

    /// <summary>Index of <see cref="Rules"/>, built on first use.</summary>
    public CssRuleIndex Index => field ??= new CssRuleIndex(Rules);

    /// <summary>Whether rules must be matched per element: a rule not on a single class, an <c>!important</c> or non-applicable declaration, or any pseudo, chart, series or screen rule.</summary>
    public bool NeedsMatching { get; private init; }

    public bool IsEmpty =>
        Rules.Count == 0 && Base.Count == 0 && Pages.Count == 0 && PseudoRules.Count == 0 && ChartRules.Count == 0 && SeriesRules.Count == 0;

    /// <summary>Custom selector components, by name.</summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> Custom { get; }

    /// <summary>The root font size.</summary>
    internal double RootFontSize { get; }

    #region Register into IStyles

    /// <summary>
    /// Registers the base declarations as the base style and, for every class name, the cascaded declarations of its
    /// single-class rules as a class style.
    /// </summary>
    public void Register(IStyles styles)
    {
        if (Base.Count > 0)
        {
            // Declarations without `Apply` are skipped here. Their presence already sets
            // `NeedsMatching` in the constructor.
            var apply = Base.Where(d => d.Apply != null).Select(d => d.Apply).ToList();
            styles.Base(s => apply.ForEach(a => a(s)));
        }
        // Only rules whose whole selector is a single class can be registered as class styles.
        // Other rules are left to per-element matching.
        var rules = Rules.Where(r => r.Selector.SingleClass != null).ToLookup(r => r.Selector.SingleClass, StringComparer.Ordinal);
        // This covers every class name from any selector, not only single-class ones. A name with
        // no single-class rule gets an empty lookup group and so an empty class style. Ordinal
        // order keeps the registration sequence deterministic.
        foreach (string name in ClassNames.Order(StringComparer.Ordinal))
        {
            var apply =
                Cascade(rules[name].Select(r =>
                    ((IReadOnlyList<CssCompiledDeclaration>)r.Declarations, r.Selector.Specificity, r.Order)))
                .Where(d => d.Apply != null).Select(d => d.Apply).ToList();
            styles.Class(name, s => apply.ForEach(a => a(s)));
        }
    }

    /// <summary>The cascade of declarations, in cascade priority order.</summary>
    public static List<CssCompiledDeclaration> Cascade(IEnumerable<(IReadOnlyList<CssCompiledDeclaration> Declarations, int Specificity, int Order)> rules)
    {
        var all = new List<(CssCompiledDeclaration d, int specificity, int order, int index)>();
        // The running index keeps source order within and across rules as the final tie-break.
        // `List.Sort` is not stable, so without it equal keys could come out in any order.
        int index = 0;
        foreach (var (declarations, specificity, order) in rules)
            foreach (var d in declarations)
                all.Add((d, specificity, order, index++));
        // With no declarations this returns a new empty list rather than sorting.
        if (all.Count == 0) return [];
        all.Sort((a, b) =>
        {
            // Booleans sort false before true, so `!important` declarations come last and win over
            // normal ones whatever their specificity. For example, `color: red !important` at
            // specificity 10 beats `color: blue` at specificity 20.
            int c = a.d.Important.CompareTo(b.d.Important);
            c = c != 0 ? c : a.specificity.CompareTo(b.specificity);
            c = c != 0 ? c : a.order.CompareTo(b.order);
            return c != 0 ? c : a.index.CompareTo(b.index);
        });
        // the last declaration of each property wins and is kept at its position
        var last = new Dictionary<string, int>(StringComparer.Ordinal);
        // After the loop, each property maps to the position of its highest-priority declaration.
        for (int i = 0; i < all.Count; i++)
            last[all[i].d.Key] = i;
        var result = new List<CssCompiledDeclaration>(last.Count);
        // Only the winning declaration of each property is kept, at its sorted position, so later
        // applies follow cascade order. For example, sorted keys `color, margin, color` give
        // `margin, color`.
        for (int i = 0; i < all.Count; i++)
            if (last[all[i].d.Key] == i) result.Add(all[i].d);
        return result;
    }

    #endregion

    public CompiledCss(
        IReadOnlyList<CssStyleRule> rules,
        IReadOnlyList<CssCompiledDeclaration> baseDeclarations,
        IReadOnlyDictionary<string, CssPageRule> pages,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom,
        double rootFontSize)
    {
        Rules = rules;
        Base = baseDeclarations;
        Pages = pages;
        Custom = custom;
        RootFontSize = rootFontSize;
        // Class names come from every compound of every rule. The rule-set init setters add their
        // own names to this set afterwards.
        ClassNames = rules.SelectMany(r => r.Selector.Compounds).SelectMany(c => c.Parts).OfType<CssClassSelector>().Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        // Both `!important` and non-applicable declarations force matching, because `Register`
        // cannot express them through class styles.
        NeedsMatching = rules.Any(r => r.Selector.SingleClass == null
            || r.Declarations.Any(d => d.Important || d.Apply == null));
        // A print-only `display` declaration makes layout differ per medium even without screen
        // rules.
        _printDisplay = rules.Any(r => r.Medium == CssMedium.Print && r.Declarations.Any(d => d.Key == "display"));
    }

    /// <summary>A copy with the same rules and rule sets that always needs matching.</summary>
    public CompiledCss WithInlineStyles() => new(Rules, Base, Pages, Custom, RootFontSize)
    {
        NeedsMatching = true, FontFaces = FontFaces, ScreenRules = ScreenRules, PseudoRules = PseudoRules, Numbering = Numbering,
        ChartRules = ChartRules, SeriesRules = SeriesRules,
    };

    public static CompiledCss Empty { get; } = new(
        [],
        [],
        new Dictionary<string, CssPageRule>(StringComparer.Ordinal),
        new Dictionary<string, IReadOnlyList<CssComponent>>(StringComparer.Ordinal),
        10);
}

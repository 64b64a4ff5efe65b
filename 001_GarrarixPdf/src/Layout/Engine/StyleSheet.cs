using System.Globalization;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The style registry of one composition: the document base, the built in heading and
/// inline elements, and the classes the document describes on top of them. A document
/// has one
/// </summary>
internal sealed class StyleSheet : IStyles
{
    private readonly Dictionary<string, StyleProps> _classes;
    private readonly Dictionary<string, StyleProps> _themeClasses;
    private StyleProps _themeBase;
    private StyleProps _base;

    private static readonly double[] HeadingSizes = [22, 16, 13, 11.5, 10.5, 10];

    /// <summary>The text style before any style applies.</summary>
    public static TextStyle Initial { get; } = new(FontFamily.Helvetica, 10, false, false,
        DeviceGray.Black, 1.25, null, false, false, false, null, Direction.Auto);

    /// <summary>The document base: what an element is built on when nothing describes otherwise.</summary>
    public StyleProps BaseProps => _themeBase.Then(_base);

    /// <summary>Whether any class sets a margin, the one setting that changes the flow of content.</summary>
    public bool HasMargins { get; private set; }

    /// <summary>
    /// Sets the document's fonts and text color, styles that belong to the presentation
    /// of the text rather than to its meaning. Called when the content is composed,
    /// after the document has been described, so an explicit font still wins.
    /// </summary>
    public void ApplyTheme(Theme theme)
    {
        // Throws before any field changes, so a failed call leaves the previous theme in place.
        ArgumentNullException.ThrowIfNull(theme.Fonts);
        (FontFamily family, string chain) = FontFamilies.ParseList(theme.Fonts.Body);
        (FontFamily heading, string headingChain) = FontFamilies.ParseList(theme.Fonts.Heading);
        (FontFamily mono, string monoChain) = FontFamilies.ParseList(theme.Fonts.Mono);
        // Replaces the theme base outright. BaseProps layers the document base on top of it, so an
        // explicit font still wins.
        _themeBase = new StyleProps { Family = family, Chain = chain, Color = theme.Text };
        // Clearing drops the previous theme's classes, so a second ApplyTheme replaces them rather
        // than merging. The document's own classes are untouched.
        _themeClasses.Clear();
        for (int level = 1; level <= 6; level++)
            _themeClasses["h" + level.ToString(CultureInfo.InvariantCulture)] =
                new StyleProps { Family = heading, Chain = headingChain };
        _themeClasses["code"] = new StyleProps { Family = mono, Chain = monoChain };
        _themeClasses["muted"] = new StyleProps { Color = theme.Muted };
    }

    /// <summary>
    /// A style class: the theme's definition first, then the document's own on top of it.
    /// </summary>
    private bool TryGetClass(string name, out StyleProps props)
    {
        bool found = _classes.TryGetValue(name, out StyleProps? local);
        // Compound |= does not short-circuit, so the theme lookup still runs when the document has
        // the class, and both sides merge.
        found |= _themeClasses.TryGetValue(name, out StyleProps? theme);
        // The theme class goes first and the document class on top, so the document's property
        // wins. A name in neither gives None and false.
        props = (theme ?? StyleProps.None).Then(local ?? StyleProps.None);
        return found;
    }

    public StyleSheet()
    {
        // Ordinal, so class names are case sensitive and "H1" is not the built-in "h1".
        _classes = new Dictionary<string, StyleProps>(StringComparer.Ordinal);
        _themeClasses = new Dictionary<string, StyleProps>(StringComparer.Ordinal);
        _themeBase = StyleProps.None;
        _base = StyleProps.None;   // the document base is empty until the document describes it

        // headings: the size decreases with the level; the document changes the class
        for (int level = 1; level <= 6; level++)
        {
            // Indexed by level - 1: h1 takes 22, giving 17.6 before and 8.8 after, and h6 takes
            // 10, giving 8 and 4.
            double size = HeadingSizes[level - 1];
            _classes["h" + level.ToString(CultureInfo.InvariantCulture)] = new StyleProps
            {
                Size = size, Bold = true, LineHeight = 1.2,
                SpaceBefore = size * 0.8, SpaceAfter = size * 0.4,
                KeepWithNext = true,
            };
        }
        // inline elements
        _classes["strong"] = new StyleProps { Bold = true };
        _classes["em"] = new StyleProps { Italic = true };
        _classes["link"] = new StyleProps { Color = DeviceRgb.FromHex("#0b57d0"), Underline = true };
        _classes["th"] = new StyleProps { Bold = true };
        // Registered empty so Classes, which throws on an unknown name, accepts it, and a document
        // can still describe it.
        _classes["td"] = StyleProps.None;
        _classes["caption"] = new StyleProps { Size = 9, Italic = true, SpaceBefore = 4, SpaceAfter = 8 };
        // the table of contents and the indexes of a document
        _classes["toc-title"] = new StyleProps { Size = 16, Bold = true, LineHeight = 1.2, SpaceBefore = 12, SpaceAfter = 8 };
        for (int level = 1; level <= 6; level++)
            _classes["toc" + level.ToString(CultureInfo.InvariantCulture)] = level == 1
                ? new StyleProps { Bold = true, SpaceBefore = 4, SpaceAfter = 1 }
                : new StyleProps { SpaceAfter = 1 };
        _classes["lof"] = new StyleProps { SpaceAfter = 1 };
        _classes["index-letter"] = new StyleProps { Bold = true, SpaceBefore = 8, SpaceAfter = 2, KeepWithNext = true };
        _classes["index-entry"] = StyleProps.None;
        // notes of every kind
        _classes["footnote"] = new StyleProps { Size = 8, LineHeight = 1.2 };
        _classes["footnote-ref"] = new StyleProps { Superscript = true };
        _classes["drop-cap"] = StyleProps.None;
        _classes["continued-on"] = new StyleProps { Size = 8, Italic = true, Align = Align.Right };
        _classes["continued-from"] = new StyleProps { Size = 8, Italic = true };
        _classes["endnote"] = new StyleProps { Size = 9, LineHeight = 1.2, SpaceAfter = 2 };
        _classes["endnote-ref"] = new StyleProps { Superscript = true };
        _classes["side-note"] = new StyleProps { Size = 7, LineHeight = 1.2 };
        // the editorial blocks the library draws itself; a document may re-describe them
        _classes["notice"] = StyleProps.None;
        _classes["notice-signal"] = new StyleProps { Size = 11 };
        // Each NoticeLevel gets its class registered, so a new level needs no change here.
        foreach (NoticeLevel level in Enum.GetValues<NoticeLevel>())
            _classes[EditorialBlocks.LevelClass(level)] = StyleProps.None;
        _classes["step"] = StyleProps.None;
    }

    /// <summary>Describes the document base, on top of what it already says.</summary>
    public IStyles Base(Action<IStyle> style)
    {
        // Each call adds onto the base so far, and later settings win.
        _base = _base.Then(StyleBuilder.Build(style));
        return this;
    }

    /// <summary>Defines or re-describes a style class, on top of what it already says.</summary>
    public IStyles Class(string name, Action<IStyle> style)
    {
        // The styles of one document are looked up by their names in the class
        // attributes they are written in. A name no writer can produce is not a class
        // a reader finds, so an odd character is the describing one's mistake, named
        // where it was made.
        CheckName(name);
        StyleProps props = StyleBuilder.Build(style);
        // Merges onto the class already there, so re-describing a built-in keeps whatever the new
        // description leaves unset. Setting only the size of "h1" keeps its Bold, and keeps the
        // SpaceBefore of 17.6 worked out from the old size of 22, because the spacing is never
        // recomputed.
        _classes[name] = _classes.TryGetValue(name, out StyleProps? existing)
            ? existing.Then(props) : props;
        // Only margins change how much room an element leaves and where the next one
        // goes, so only they invalidate what was measured.
        HasMargins |= props.HasNonZeroMargins;
        return this;
    }

    /// <summary>The root text style: the initial style with the language and fonts, then the document base.</summary>
    public TextStyle Root(string lang, LayoutFonts? fonts = null)
        => (Initial with { Lang = lang, Fonts = fonts }).Apply(BaseProps);

    /// <summary>
    /// What one described element says: its built-in class, then its own
    /// classes, then its style properties. Each later one adds to what is described
    /// until then.
    /// </summary>
    /// <exception cref="InvalidOperationException">The element names a class no one defined.</exception>
    public StyleProps Resolve(StyleRequest request, string path)
    {
        StyleProps resolved = StyleProps.None;
        if (request.BuiltIn is not null)
        {
            // The result is ignored, so an unknown built-in name adds nothing, whereas an unknown
            // name in Classes throws.
            TryGetClass(request.BuiltIn, out StyleProps builtIn);
            resolved = resolved.Then(builtIn);
        }
        if (request.Classes is not null)
            resolved = resolved.Then(Classes(request.Classes, path));
        // Direct properties go last, so they override every class.
        return resolved.Then(request.Direct);
    }

    /// <summary>
    /// The properties of the classes an element names, in the order it names them, for
    /// an item the library draws for the document.
    /// </summary>
    public StyleProps Classes(string? classes, string path)
    {
        StyleProps resolved = StyleProps.None;
        if (classes is null)
            return resolved;
        // Splits on the space character only and drops empty entries, so "a  b" names a and b, and
        // a tab is not a separator. A later name wins over an earlier one.
        foreach (string name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The message lists each known name once, from the document and the theme together, in
            // ordinal order.
            if (!TryGetClass(name, out StyleProps props))
                throw new InvalidOperationException(
                    $"There is no style class named '{name}'. Describe it with d.Styles(s => " +
                    $"s.Class(\"{name}\", t => ...)) or use one of the known classes: " +
                    $"{string.Join(", ", _classes.Keys.Union(_themeClasses.Keys).Order(StringComparer.Ordinal).Select(k => $"'{k}'"))}. " +
                    $"Element: {path}. See https://docs.example/layout/text.html#style-classes");
            resolved = resolved.Then(props);
        }
        return resolved;
    }

    /// <summary>
    /// Checks a class-name attribute at the moment it is given, so the one who wrote
    /// it finds out then, and the name of the class it brings.
    /// </summary>
    internal static string? CheckClasses(string? cls, string name)
    {
        // Null, empty or blank means no classes and returns null. Otherwise the text comes back as
        // written, extra spaces included.
        if (string.IsNullOrWhiteSpace(cls))
            return null;
        foreach (string part in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            CheckName(part, name);
        return cls;
    }

    /// <summary>
    /// Letters, digits, '-' and '_' only, the characters a class name is written in,
    /// checked where the name is given.
    /// </summary>
    private static void CheckName(string name, string parameter = "name")
    {
        ArgumentException.ThrowIfNullOrEmpty(name, parameter);
        foreach (char c in name)
        {
            // ASCII only: a non-ASCII letter such as 'é' is refused.
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                throw new ArgumentException("The style class name '" + name +
                    "' may contain only letters, digits, '-' and '_'.", parameter);
        }
    }
}

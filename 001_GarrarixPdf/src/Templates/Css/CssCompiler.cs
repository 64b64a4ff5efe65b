using System.Globalization;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// Compiles style sheets into fully resolved declaration blocks. Selectors stay
/// as text and are matched against layout elements later; everything else --
/// values, custom properties, variables, units -- is resolved here.
/// </summary>
internal sealed class CssCompiler
{
    private readonly List<RawRule> _rules = new();
    private readonly Func<string, string?>? _import;
    private readonly IReadOnlyDictionary<string, string>? _refused;

    /// <summary>What the source of style sheets is called in diagnostics, such as "the resolver".</summary>
    public string SourceName { get; init; } = "the resolver";
    private readonly bool _strict;
    private readonly int _maxDepth;
    private readonly int _maxImportDepth;
    private readonly int _maxCharacters;
    private readonly int _maxExpandedCharacters;
    private readonly int _firstDiagnostic;
    private readonly List<TemplateDiagnostic> _diagnostics;
    private readonly List<CssFontFace> _fontFaces = new();

    /// <summary>
    /// Import chain of the style sheet being read, so nested @import rules
    /// resolve against the sheet that names them and cycles are found; it is
    /// bounded by <see cref="TemplateLimits.MaxIncludeDepth"/>.
    /// </summary>
    private readonly Stack<string> _importChain = new();

    private int _order;
    private CssMedium _medium;

    /// <summary>
    /// Characters of the style sheets read, counting a sheet again each time it
    /// is imported. <see cref="TemplateLimits.MaxExpandedCharacters"/> bounds the
    /// total, because one sheet can import another many times, and that reading
    /// (and its diagnostics) is proportional to the expansion, not to the source.
    /// </summary>
    private long _expandedCharacters;
    /// <summary>
    /// Set once the expanded limit is first passed, so the error is added a single time.
    /// </summary>
    private bool _expandedReported;

    public CssCompiler(Func<string, string?>? import, bool strict, TemplateLimits limits,
        List<TemplateDiagnostic> diagnostics, IReadOnlyDictionary<string, string>? refused = null)
    {
        _import = import;
        _refused = refused;
        _strict = strict;
        _maxDepth = limits.MaxDepth;
        _maxImportDepth = limits.MaxIncludeDepth;
        _maxCharacters = limits.MaxTemplateCharacters;
        _maxExpandedCharacters = limits.MaxExpandedCharacters;
        _diagnostics = diagnostics;
        // The list is shared with the caller and may already hold diagnostics; strict mode
        // promotes only those added from here on.
        _firstDiagnostic = diagnostics.Count;
    }

    /// <summary>Whether the document has fonts of its own, besides those of @font-face rules.</summary>
    public bool HasFonts { get; init; }

    /// <summary>
    /// Embeddable fonts by referenced path; <c>null</c> where the resolver has no
    /// file. Without it, @font-face is not applied.
    /// </summary>
    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>?>? FontFiles { get; init; }

    /// <summary>Image bytes for url() values, by referenced path; null unless a resolver or file provider read them.</summary>
    public CssPictures? Pictures { get; init; }

    /// <summary>
    /// The name that url() values of declarations without a template of their
    /// own resolve against. Only set by callers that accept pictures.
    /// </summary>
    public string? PictureBase { get; init; }

    private bool AnyFonts => HasFonts || _fontFaces.Count > 0;

    /// <summary>
    /// Name of the document whose style sheets are read; the @import and
    /// @font-face addresses of its top-level sheets resolve next to it.
    /// </summary>
    public string? DocumentName { get; set; }

    /// <summary>
    /// Files already known to fail, by referenced path: an <c>@import</c> or a
    /// linked sheet is then diagnosed as such instead of pretending the resolver
    /// has no file. Left unset by callers that read the files themselves.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Failed { get; init; }

    /// <summary>
    /// The referenced paths of a style sheet's <c>@import</c> rules, for reading
    /// them before compiling. The list ends at the first real rule, because a
    /// style sheet only allows <c>@charset</c> and <c>@import</c> before the
    /// rules.
    /// </summary>
    public static List<string> Imports(string text)
    {
        List<string> imports = new();
        foreach (CssRule rule in CssParser.ParseStyleSheet(text, new SourcePos(1, 1)))
        {
            // An @import without an address is not listed, and it ends the list like any rule
            // other than @charset.
            if (rule is CssAtRule { Name: "import" } import && Href(import.Prelude) is { } href)
                imports.Add(href);
            else if (rule is not CssAtRule { Name: "charset" })
                break;
        }

        return imports;
    }

    /// <summary>
    /// The referenced paths of every <c>@font-face</c> rule's <c>src</c>,
    /// grouped per rule, including the rules nested in <c>@media</c> blocks, so
    /// resolvers and providers read the same font bytes the compiler embeds.
    /// </summary>
    public static List<List<string>> FontSources(string text)
    {
        List<List<string>> result = new();
        CollectFontSources(CssParser.ParseStyleSheet(text, new SourcePos(1, 1)), result, 0, CssMedium.All);
        return result;
    }

    /// <summary>
    /// The referenced paths every style text can name pictures by: declaration
    /// values of an inline style (<paramref name="inline"/>), or backgrounds and
    /// custom properties in a sheet, including the rules nested in <c>@media</c>
    /// blocks, which a print layout can apply.
    /// </summary>
    public static List<string> PictureSources(string text, bool inline = false)
    {
        List<string> result = new();
        // Text that names no url( at all is not parsed.
        if (text.Contains("url(", StringComparison.OrdinalIgnoreCase))
        {
            if (inline)
                CollectPictureSources(CssParser.ParseDeclarations(text, new SourcePos(1, 1)), result);
            else
                CollectPictureRules(CssParser.ParseStyleSheet(text, new SourcePos(1, 1)), result, 0, CssMedium.All);
        }

        return result;
    }

    private static void CollectPictureRules(IEnumerable<CssRule> rules, List<string> result,
        int depth, CssMedium outer)
    {
        // Nesting deeper than 8 @media levels is not scanned. Blocks that apply only on screen are
        // skipped, since the compiler applies nothing there but display. With warn null the scan
        // adds no diagnostics.
        foreach (CssRule rule in rules)
        {
            if (rule is CssQualifiedRule q)
                CollectPictureSources(q.Declarations, result);
            else if (rule is CssAtRule { Name: "media", Block: { } body } media
                     && depth < 8
                     && MediumOf(media.Prelude, outer, warn: null) is { } child && child != CssMedium.Screen)
                CollectPictureRules(CssParser.RulesOf(body), result, depth + 1, child);
        }
    }

    private static void CollectPictureSources(IEnumerable<CssDeclaration> declarations, List<string> result)
    {
        // Pictures come from backgrounds and from custom properties, which
        // declarations read with var().
        foreach (CssDeclaration d in declarations.Where(d =>
                     d.Name is "background" or "background-image" || d.IsCustomProperty))
            foreach (CssComponent c in d.Value)
            {
                // Each path is listed once, in the order first seen.
                string? src = CssProperties.UrlOf(c);
                if (src is not null && !result.Contains(src))
                    result.Add(src);
            }
    }

    private static void CollectFontSources(IEnumerable<CssRule> rules, List<List<string>> result,
        int depth, CssMedium outer)
    {
        // The same depth bound and screen skip as for pictures; FontFace itself refuses @font-face
        // under @media screen.
        foreach (CssRule rule in rules)
        {
            if (rule is CssAtRule { Name: "font-face", Block: { } block })
            {
                // The library reads the last src declaration only, like the compiler.
                CssDeclaration? src = CssParser.DeclarationsOf(block).LastOrDefault(d => d.Name == "src");
                if (src is not null)
                    result.Add(SourceList(src.Value).Select(s => s.Href).OfType<string>().ToList());
            }
            else if (rule is CssAtRule { Name: "media", Block: { } body } media
                     && depth < 8
                     && MediumOf(media.Prelude, outer, warn: null) is { } child && child != CssMedium.Screen)
                CollectFontSources(CssParser.RulesOf(body), result, depth + 1, child);
        }
    }

    /// <summary>
    /// Splits an <c>@font-face</c> <c>src</c> value into one (href, raw text)
    /// element per comma-separated source, with the href null for non-url()
    /// sources.
    /// </summary>
    private static List<(string? Href, string Raw)> SourceList(IReadOnlyList<CssComponent> value)
    {
        List<(string? Href, string Raw)> result = new();
        List<CssComponent> group = new();
        // The appended null acts as a closing comma, so the last source is flushed.
        foreach (CssComponent? component in value.Append(null)) // null separates the last source
            if (component is not null && !component.Is(CssTokenKind.Comma))
                group.Add(component);
            else
            {
                // Empty groups, as from "a, , b" or a trailing comma, are dropped without a
                // diagnostic.
                if (group.Any(c => !c.IsWhitespace))
                    result.Add((Href(group), CssComponent.ToCss(group).Trim()));
                group.Clear();
            }
        return result;
    }

    /// <summary>
    /// Reads one linked style sheet, consulting the refused and failed files
    /// exactly like an <c>@import</c>: a refused or failed file keeps its
    /// reason, a file the resolver has no text for is diagnosed as missing. A
    /// <c>&lt;style&gt;</c> is added with <see cref="Add"/>.
    /// </summary>
    public void AddLinked(string href, SourcePos at)
    {
        // These lookups use the href as given; Import looks them up by the resolved path.
        if (_refused is not null && _refused.TryGetValue(href, out string? reason))
        {
            Error(at, "AXT0123", $"<link href=\"{href}\"> is refused by the resolver: {reason}");
            return;
        }

        if (Failed is not null && Failed.TryGetValue(href, out string? failure))
        {
            Error(at, "AXT0124",
                $"<link href=\"{DefaultPdfFileProvider.Shorten(href)}\"> could not be read: {failure}");
            return;
        }

        string? source = _import?.Invoke(href);
        if (source is null)
        {
            Error(at, "AXT0246",
                _import is null
                    ? $"<link href=\"{href}\"> needs a resolver: set TemplateOptions.Resolver."
                    : $"{char.ToUpperInvariant(SourceName[0])}{SourceName[1..]} has no style sheet '{DefaultPdfFileProvider.Shorten(href)}'.");
            return;
        }

        // The href goes on the chain as given, so the linked sheet's own @import and @font-face
        // addresses resolve next to it.
        _importChain.Push(href);
        Add(source, new SourcePos(1, 1, href));
        _importChain.Pop();
    }

    /// <summary>
    /// Reads a style sheet, in the order the templates rely on: rules keep their
    /// position and specificity, so a later filter beats an earlier one and a
    /// class beats a type, whichever was written first.
    /// </summary>
    public void Add(string text, SourcePos start)
    {
        // Checked first, so a sheet over this limit is not added to the expanded count.
        if (text.Length > _maxCharacters)
        {
            Error(start, "AXT0246",
                $"The style sheet has {text.Length} characters, more than the limit of {_maxCharacters} (TemplateLimits.MaxTemplateCharacters).");
            return;
        }

        // The sheet's own text, counted again for every sheet an @import reads.
        _expandedCharacters += text.Length;
        if (_expandedCharacters > _maxExpandedCharacters)
        {
            if (!_expandedReported)
            {
                // Reported once, or one sheet imported too often buries a document under its own errors.
                _expandedReported = true;
                Error(start, "AXT0246",
                    $"With their @import rules expanded, the style sheets have more than {_maxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); a sheet is imported too often.");
            }
            return;
        }

        AddRules(CssParser.ParseStyleSheet(text, start, _diagnostics, _maxDepth), topLevel: true);
    }

    private void AddRules(IEnumerable<CssRule> rules, bool topLevel)
    {
        // @charset and @import leave the sheet at its top; any other rule ends it, so a later
        // @import is ignored. Rules of @media blocks start with topLevel false, so an @import
        // inside one is never read. Each imported sheet has its own Add call and so its own top.
        bool atTop = topLevel;
        foreach (CssRule rule in rules)
        {
            switch (rule)
            {
                case CssAtRule at when at.Name == "charset":
                    break;
                case CssAtRule at when at.Name == "import":
                    if (!atTop)
                        Unknown(at.Pos, "AXT0243", "@import must come before every other rule of a style sheet; this one is ignored.");
                    else
                        Import(at);
                    break;
                case CssAtRule at:
                    atTop = false;
                    AtRule(at);
                    break;
                case CssQualifiedRule style:
                    atTop = false;
                    List<CssSelector>? selectors = CssSelectorParser.ParseList(
                        style.Prelude, out string problem, out SourcePos problemAt);
                    if (selectors is null)
                        Unknown(problemAt, "AXT0242", $"{problem} The rule is ignored.");
                    else
                        _rules.Add(new RawRule(selectors, null, style.Declarations, _order++,
                            Medium: _medium));
                    break;
            }
        }
    }

    /// <summary>
    /// Reads one <c>@import</c>: the same refusal, failure and missing file as
    /// a linked sheet and a resolved address, and an optional media list like a
    /// <c>@media</c> rule. The imported rules join this style sheet in order,
    /// with their own media.
    /// </summary>
    private void Import(CssAtRule import)
    {
        if (Href(import.Prelude) is not { } href)
        {
            Error(import.Pos, "AXT0245", "@import needs an address: @import \"theme.acss\"; or @import url(theme.acss);");
            return;
        }

        // A sheet is found next to the sheet that imports it, or next to the
        // document for a top-level sheet.
        string file = Garrarix.Pdf.Files.PdfFileReference.Resolve(
            href, _importChain.Count > 0 ? _importChain.Peek() : DocumentName);

        // Everything after the address is the media list of this import: the
        // imported rules keep only their own media below it.
        List<CssComponent> list = import.Prelude.SkipWhile(c => c.IsWhitespace).Skip(1).ToList();
        CssMedium medium = _medium;
        // The first non-whitespace component is the address, skipped above, and the rest is the
        // media list. A list that never applies ends the import before the cycle, depth and file
        // checks, so that sheet is neither read nor reported as missing.
        if (list.Any(c => !c.IsWhitespace) && MediumOf(list, _medium, import.Pos) is { } byList)
            medium = byList;
        else if (list.Any(c => !c.IsWhitespace))
            return; // the media list never applies here

        // A style sheet that imports itself, directly or through others, is diagnosed.
        if (_importChain.Contains(file))
        {
            Error(import.Pos, "AXT0246",
                $"@import \"{file}\" imports itself: {string.Join(" → ", _importChain.Reverse().Append(file))}.");
            return;
        }

        // Checked after the cycle test, so a cycle is reported as a cycle. Every sheet on the
        // chain counts, a linked sheet too: with a limit of 3, a <style> can nest three imports
        // and a fourth is refused, while a <link> can nest two.
        if (_importChain.Count >= _maxImportDepth)
        {
            Error(import.Pos, "AXT0246",
                $"Style sheets import each other more than {_maxImportDepth} levels deep (TemplateLimits.MaxIncludeDepth).");
            return;
        }

        if (_refused is not null && _refused.TryGetValue(file, out string? reason))
        {
            Error(import.Pos, "AXT0123", $"@import \"{file}\" is refused by the resolver: {reason}");
            return;
        }

        if (Failed is not null && Failed.TryGetValue(file, out string? failure))
        {
            Error(import.Pos, "AXT0124",
                $"@import \"{DefaultPdfFileProvider.Shorten(file)}\" could not be read: {failure}");
            return;
        }

        string? source = _import?.Invoke(file);
        if (source is null)
        {
            Error(import.Pos, "AXT0246",
                _import is null
                    ? $"@import \"{file}\" needs a resolver: set TemplateOptions.Resolver."
                    : $"{char.ToUpperInvariant(SourceName[0])}{SourceName[1..]} has no style sheet '{DefaultPdfFileProvider.Shorten(file)}'.");
            return;
        }

        // The imported rules take this import's medium, and their own addresses resolve next to
        // the imported file while it is on the chain; both are restored for the rules after the
        // @import.
        CssMedium outer = _medium;
        _medium = medium;
        _importChain.Push(file);
        Add(source, new SourcePos(1, 1, file));
        _importChain.Pop();
        _medium = outer;
    }

    /// <summary>
    /// The address of an @import or an @font-face src: a quoted string, or a
    /// url() token or function whose argument is one.
    /// </summary>
    private static string? Href(IReadOnlyList<CssComponent> prelude)
    {
        CssComponent? first = prelude.FirstOrDefault(c => !c.IsWhitespace);

        // string, url() token, and the function form url("…"); any other form is
        // diagnosed by whoever asks, because @import takes a plain address.
        if (first is null)
            return null;
        if (first.Is(CssTokenKind.String) || first.Is(CssTokenKind.Url))
            return first.Token.Value.Trim() is { Length: > 0 } value ? value : null;
        if (first.FunctionName == "url" && first.Children.FirstOrDefault(c => c.Is(CssTokenKind.String)) is
            { } child)
            return child.Token.Value.Trim() is { Length: > 0 } function ? function : null;

        return null;
    }

    private void AtRule(CssAtRule rule)
    {
        switch (rule.Name)
        {
            case "media":
                if (rule.Block is null)
                {
                    Error(rule.Pos, "AXT0245", "@media needs a block of rules.");
                    return;
                }

                if (MediumOf(rule.Prelude, _medium, rule.Pos) is not { } medium)
                    return;
                CssMedium outer = _medium;
                _medium = medium;
                AddRules(CssParser.RulesOf(rule.Block, _diagnostics, _maxDepth), topLevel: false);
                _medium = outer;
                break;

            case "page":
                Page(rule);
                break;

            case "font-face":
                FontFace(rule);
                break;

            default:
                Unknown(rule.Pos, "AXT0243", $"The at-rule @{rule.Name} is not supported; supported are @import, @media, @page and @font-face. It is ignored.");
                break;
        }
    }

    /// <summary>
    /// <c>@font-face</c> loads a font file and registers it under its family
    /// name, so rules can say <c>font-family: Inter;</c>. The src's local()
    /// entries never match: a PDF embeds its fonts.
    /// </summary>
    private void FontFace(CssAtRule rule)
    {
        // Tested before FontFiles, so a face under @media screen gets this warning even outside a
        // template.
        if (_medium == CssMedium.Screen)
        {
            Warning(rule.Pos, "AXT0244",
                "@font-face inside @media screen is not applied: a PDF embeds one set of fonts for screen and print. Move the rule out of @media screen.");
            return;
        }
        if (FontFiles is null)
        {
            Warning(rule.Pos, "AXT0244",
                "@font-face is read but not applied outside a template: register fonts with IDocumentBuilder.Fonts and name them in font-family.");
            return;
        }
        if (rule.Block is null)
        {
            Unknown(rule.Pos, "AXT0245",
                "@font-face needs a block of descriptors: @font-face { font-family: Inter; src: url(fonts/Inter.woff2); }");
            return;
        }

        string? family = null;
        CssDeclaration? src = null;
        // A later font-family or src replaces an earlier one. The first font-family that is not
        // one name stops the whole rule, so the rest of the block is not read.
        foreach (CssDeclaration d in CssParser.DeclarationsOf(rule.Block, _diagnostics))
            switch (d.Name)
            {
                case "font-family":
                    family = FamilyName(d.Value);
                    if (family is null)
                    {
                        Unknown(d.Pos, "AXT0245",
                            $"@font-face: '{CssComponent.ToCss(d.Value)}' is not one family name; write font-family: Inter; or font-family: \"Open Sans\";.");
                        return;
                    }
                    break;

                // Other descriptors a browser understands are accepted and ignored;
                // unicode-range is reported, because the face is used for every
                // character it has.
                case "unicode-range":
                    Warning(d.Pos, "AXT0244",
                        "@font-face: unicode-range is read but not applied; the face is used for every character it has. Use font-family lists for fallback fonts.");
                    break;
                case "font-weight" or "size-adjust" or "font-style" or "font-stretch" or "font-display"
                    or "font-feature-settings" or "font-variation-settings"
                    or "ascent-override" or "descent-override" or "line-gap-override":
                    break;
                case "src":
                    src = d;
                    break;
                default:
                    Unknown(d.Pos, "AXT0241",
                        $"'{d.Name}' is not an @font-face descriptor; it is ignored. @font-face takes font-family and src.");
                    break;
            }

        if (family is null || src is null)
        {
            Unknown(rule.Pos, "AXT0245",
                $"@font-face needs {(family is null ? "font-family" : "src")}: @font-face {{ font-family: Inter; src: url(fonts/Inter.woff2); }}");
            return;
        }
        // A standard face name is refused before any file is read.
        if (FontFamilies.TryParseStandard(family, out _))
        {
            Error(src.Pos, "AXT0247",
                $"@font-face: '{family}' is a standard face; give the font a family name of its own, such as the name in the font file.");
            return;
        }

        // The first url() source that loads is used; the others are collected
        // to explain why none did.
        List<string> attempts = new();
        // Only the first refusal is kept for the message; a later refused source adds nothing.
        string? refused = null;
        bool local = false;
        // Sources are tried in order; the first that loads registers the face and returns, so
        // later sources are never read.
        foreach ((string? href, string raw) in SourceList(src.Value))
        {
            if (href is null)
            {
                // local() never loads: a PDF embeds its fonts, so there is no installed font to name.
                if (raw.StartsWith("local(", StringComparison.OrdinalIgnoreCase))
                    local = true;
                else
                    attempts.Add($"'{raw}' is not url(…)");
                continue;
            }

            string file = PdfFileReference.Resolve(href, _importChain.Count > 0 ? _importChain.Peek() : DocumentName);
            string shown = DefaultPdfFileProvider.Shorten(file);
            if (_refused is not null && _refused.TryGetValue(file, out string? deny))
            {
                refused ??= $"@font-face src url(\"{shown}\") is refused by the resolver: {deny}";
                continue;
            }
            if (Failed is not null && Failed.TryGetValue(file, out string? failure))
            {
                attempts.Add($"'{shown}' could not be read: {failure}");
                continue;
            }
            // A missing key and a null entry both mean the resolver has no file.
            if (FontFiles.TryGetValue(file, out ReadOnlyMemory<byte>? bytes) != true || bytes is null)
            {
                attempts.Add($"{SourceName} has no file '{shown}'");
                continue;
            }

            OpenTypeFont font;
            try
            {
                font = OpenTypeFont.Load(bytes.Value);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException
                or IndexOutOfRangeException or OverflowException)
            {
                attempts.Add($"'{shown}' is not a font templates can read (TrueType, OpenType, WOFF or WOFF2): {ex.Message}");
                continue;
            }

            _fontFaces.Add(new CssFontFace(family, font, file));
            return;
        }

        // A refusal makes the rule an error, with the other attempts appended. Only local()
        // sources, or none at all, give a warning; any other failed attempt is an error, so src:
        // local(Inter), url(a.woff) with a.woff missing is an error naming a.woff only.
        if (refused is not null)
            Error(src.Pos, "AXT0123", attempts.Count == 0 ? refused : $"{refused}; {string.Join("; ", attempts)}");
        else if (attempts.Count == 0)
            Warning(src.Pos, "AXT0244",
                local
                    ? $"@font-face '{family}': local() fonts are not read, because a PDF embeds its fonts. Give the font file with url(…), or register it with TemplateOptions.Fonts."
                    : $"@font-face '{family}' has no url(…) source.");
        else
            Error(src.Pos, "AXT0247", $"@font-face '{family}' has no font it can load: {string.Join("; ", attempts)}.");
    }

    private static string? FamilyName(IReadOnlyList<CssComponent> value)
    {
        // One quoted name without commas, or unquoted words joined by spaces;
        // anything else is not one family.
        List<CssComponent> parts = value.Where(c => !c.IsWhitespace).ToList();
        // Whitespace components are dropped first, so Open   Sans unquoted becomes "Open Sans"
        // with one space. A quoted name with a comma, or a quoted name followed by others, is a
        // list and not one family.
        if (parts.Count == 1 && parts[0].Is(CssTokenKind.String))
        {
            string name = FontFamilies.Unquote(parts[0].Token.Value);
            return name.Length <= 0 || name.Contains(',', StringComparison.Ordinal) ? null : name;
        }
        return parts.Count > 0 && parts.All(p => p.Is(CssTokenKind.Ident))
            ? string.Join(' ', parts.Select(p => p.Token.Value))
            : null;
    }

    /// <summary>
    /// Evaluates an @media or @import media list on top of the media block
    /// around it: print prints, screen shows, all does both; queries with media
    /// features (width, aspect-ratio, color) are not evaluated and do not apply.
    /// A list never applies where its outer context does not.
    /// </summary>
    private CssMedium? MediumOf(IReadOnlyList<CssComponent> prelude, CssMedium outer, SourcePos pos) =>
        MediumOf(prelude, outer, message => Warning(pos, "AXT0244", message));

    private static CssMedium? MediumOf(IReadOnlyList<CssComponent> prelude, CssMedium outer,
        Action<string>? warn)
    {
        string query = CssComponent.ToCss(prelude).ToLowerInvariant();
        bool print = false, screen = false;
        if (query.Trim().Length == 0)
            print = screen = true; // @media { } applies like @media all

        foreach (string part in query.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool negated = words.Length > 0 && words[0] == "not";
            string type = words.SkipWhile(w => w is "only" or "not").FirstOrDefault() ?? "all";
            // A bare media type is one word, and "not" or "only" before it makes two; any further
            // word, as in "print and (color)", or a type opening with a parenthesis means media
            // features, so that query applies nowhere. The part is trimmed and non-empty, so
            // words[0] always exists.
            if (words.Length > (negated || words[0] == "only" ? 2 : 1) || type.StartsWith('('))
            {
                // Media features (width, aspect-ratio, color, …) are not evaluated,
                // so a query with them applies nowhere.
                warn?.Invoke($"The media query '{part}' has media features, which are not evaluated; its rules are not applied. Use @media print or @media screen.");
                continue;
            }

            var (p, s) = type switch
            {
                "all" => (true, true),
                "print" => (true, false),
                "screen" => (false, true),
                _ => (false, false),
            };
            // Any other media type (speech, tty, embossed, …) never matches.
            if (type is not ("all" or "print" or "screen"))
                warn?.Invoke($"The media type '{type}' never applies to a PDF; use print, screen or all.");

            // Comma-separated queries are united, and "not" inverts only its own query: "print,
            // screen" gives all, "not print" gives screen alone, and "not speech" gives both print
            // and screen, although the warning above still names speech.
            print |= negated ? !p : p;
            screen |= negated ? !s : s;
        }

        // The list only narrows the media around it: "all" inside @media print becomes print, and
        // "print" inside @media screen leaves nothing, so the result is null and the block is
        // skipped.
        print &= outer != CssMedium.Screen;
        screen &= outer != CssMedium.Print;

        return (print, screen) switch
        {
            (true, true) => CssMedium.All,
            (true, false) => CssMedium.Print,
            (false, true) => CssMedium.Screen,
            _ => null,
        };
    }

    /// <summary>
    /// <c>@page</c> sets the page size and the margins used for that page, for
    /// a named page and for its :first, :left and :right variants.
    /// </summary>
    private void Page(CssAtRule rule)
    {
        if (_medium == CssMedium.Screen)
        {
            Warning(rule.Pos, "AXT0244", $"@page {CssComponent.ToCss(rule.Prelude).Trim()} inside @media screen is not applied: a page has one size and one set of margins. Move the rule out of @media screen.");
            return;
        }

        List<CssComponent> prelude = rule.Prelude.Where(c => !c.IsWhitespace).ToList();
        string page = string.Empty;
        string? pseudo = null;
        int at = 0;
        // The prelude is an optional page name, then an optional ":pseudo": "@page cover:left"
        // gives page "cover" and pseudo "left", and "@page :first" gives the unnamed page "" and
        // "first". The pseudo is lowercased; the page name keeps its case.
        if (at < prelude.Count && prelude[at].Is(CssTokenKind.Ident))
            page = prelude[at++].Token.Value;
        if (at + 1 < prelude.Count && prelude[at].Is(CssTokenKind.Colon) && prelude[at + 1].Is(CssTokenKind.Ident))
        {
            pseudo = prelude[at + 1].Token.Value.ToLowerInvariant();
            at += 2;
        }

        // Tokens left over, such as a second name, mean this is not a page rule.
        if (at != prelude.Count || pseudo is not null and not "first" and not "left" and not "right" and not "blank")
        {
            Unknown(rule.Pos, "AXT0243", $"@page {CssComponent.ToCss(rule.Prelude).Trim()} is not a page rule; write @page or @page name, followed by :first, :left or :right where needed.");
            return;
        }
        if (pseudo == "blank")
        {
            Warning(rule.Pos, "AXT0244", $"@page {CssComponent.ToCss(rule.Prelude).Trim()} never matches: the layout adds no blank pages. The rule is ignored.");
            return;
        }
        if (rule.Block is null)
        {
            Error(rule.Pos, "AXT0245", "@page needs a block of declarations.");
            return;
        }

        // Declarations are kept raw; the page's root font-size and the custom
        // properties may come from a later style sheet, so sizes and margins
        // resolve when the rules compile, like any other.
        _rules.Add(new RawRule(null, page, CssParser.DeclarationsOf(rule.Block, _diagnostics), _order++, rule.Pos) { PagePseudo = pseudo });
    }

    /// <summary>
    /// Resolves the margins of <c>@page :left</c>, <c>@page :right</c> and
    /// their <c>@page</c> base into the facing margins of the master page,
    /// when the two variants mirror each other.
    /// </summary>
    private void PageVariants(CssPageRule page)
    {
        // Margins are doubles from unit conversion, so they compare within 0.001pt, not exactly.
        static bool Same(double m, double s) => Math.Abs(m - s) < 0.001;
        // A margin a variant leaves unset falls back to its base @page rule, then to the master's
        // default margins.
        Garrarix.Pdf.Layout.Margins margins = MasterSpec.DefaultMargins;
        double top = page.Top ?? margins.Top, right = page.Right ?? margins.Right,
               bottom = page.Bottom ?? margins.Bottom, left = page.Left ?? margins.Left;
        if (page.LeftPage is null && page.RightPage is null)
            return;

        // A missing variant stands for the base rule itself, so one variant is enough to make
        // facing pages.
        CssPageRule l = page.LeftPage ?? page, r = page.RightPage ?? page;
        // One of the two variants is set here, because the method returned above when both were
        // null.
        SourcePos at = page.RightPage?.Pos ?? page.LeftPage!.Pos;
        // Reported whether the margins mirror or not.
        if (page.LeftPage?.Size is not null || page.RightPage?.Size is not null)
            Warning(at, "AXT0244", "@page :left and :right: size is not applied; left-hand and right-hand pages have the size of their master.");

        (double Top, double Right, double Bottom, double Left) R =
            (r.Top ?? top, r.Right ?? right, r.Bottom ?? bottom, r.Left ?? left);
        (double Top, double Right, double Bottom, double Left) L =
            (l.Top ?? top, l.Right ?? right, l.Bottom ?? bottom, l.Left ?? left);
        // Facing pages mirror each other: right-hand left equals left-hand right, and the reverse.
        // Example: @page { margin: 20pt } with :right { margin-left: 30pt } and :left {
        // margin-right: 30pt } gives R = (20, 20, 20, 30) and L = (20, 30, 20, 20), which mirror;
        // :right alone gives L = (20, 20, 20, 20), and 30 against 20 fails.
        if (Same(R.Top, L.Top) && Same(R.Bottom, L.Bottom) && Same(R.Left, L.Right) && Same(R.Right, L.Left))
        {
            // Facing holds the margins of the right-hand page; the left-hand page follows from the
            // mirror.
            page.Facing = (R.Top, R.Right, R.Bottom, R.Left);
            return;
        }

        Warning(at, "AXT0244", string.Create(CultureInfo.InvariantCulture,
            $"@page :left and :right become facing pages, so their margins must mirror each other: the left margin of right-hand pages ({R.Left:0.##}pt) is the right margin of left-hand pages ({L.Right:0.##}pt), the right margin of right-hand pages ({R.Right:0.##}pt) is the left margin of left-hand pages ({L.Left:0.##}pt), and the top and bottom margins are the same. The rules are ignored."));
    }

    public CompiledCss Compile()
    {
        CompiledCss sheet = CompileRules();
        // Promoted only after the whole compile, so every syntax error is first recorded as a
        // warning.
        if (_strict)
            PromoteSyntaxErrors(_firstDiagnostic);
        return sheet;
    }

    /// <summary>
    /// Syntax errors are parsed leniently, so reading them as diagnostics can go
    /// on; in strict mode they are errors once the whole sheet is read.
    /// </summary>
    private void PromoteSyntaxErrors(int from)
    {
        for (int i = from; i < _diagnostics.Count; i++)
            if (_diagnostics[i].Code == "AXT0240")
                _diagnostics[i] = _diagnostics[i] with { Severity = TemplateSeverity.Error };
    }

    /// <summary>
    /// Resolves custom properties and long-hand values, so inline styles and
    /// <c>style=""</c> attributes can be compiled against an earlier sheet.
    /// </summary>
    private CompiledCss CompileRules()
    {
        // Custom properties come from the root rules, important ones last, and
        // hold for the whole sheet, wherever they are declared.
        Dictionary<string, IReadOnlyList<CssComponent>> custom = new(StringComparer.Ordinal);
        // Two passes, normal declarations first and important ones second, so an important custom
        // property always beats a normal one; within a pass the later rule wins, and specificity
        // plays no part. Rules under @media screen never supply them.
        foreach (bool important in (bool[])[false, true])
            foreach (RawRule rule in _rules.Where(r => r.Medium != CssMedium.Screen && r.Selectors is not null && r.Selectors.Any(s => s.IsBase)))
                foreach (CssDeclaration d in rule.Declarations.Where(d => d.IsCustomProperty && d.Important == important))
                    custom[d.Name] = d.Value;
        // Custom properties of page rules, of rules with no root selector, and of screen rules
        // that are not root rules are reported here, while rules whose selectors are all chart or
        // series selectors keep theirs.
        foreach (CssDeclaration d in _rules
                     .Where(r => (r.Selectors is null || !r.Selectors.Any(s => s.IsBase))
                                 && (r.Medium == CssMedium.Screen || r.Selectors is null
                                     || !r.Selectors.All(s => CssChartRules.IsChart(s) || CssChartRules.IsSeries(s))))
                     .SelectMany(r => r.Declarations).Where(d => d.IsCustomProperty))
            Warning(d.Pos, "AXT0244", $"The custom property {d.Name} is ignored: custom properties are read from :root, document, body, html and * rules, for the whole sheet, and from chart rules as chart theme properties.");


        // The root font size comes from the root rules in cascade order
        // (important last, then specificity, then source order); em, rem, ex
        // and ch measure against it. It is 10pt unless one sets it.
        double rootFontSize = 10;
        // The root rules are visited from lowest to highest precedence, and each size found
        // replaces the last, so the last visited wins.
        foreach (RawRule rule in _rules
                     .Where(r => r.Medium != CssMedium.Screen && r.Selectors is not null && r.Selectors.Any(s => s.IsBase))
                     .OrderBy(r => r.Declarations.Any(d => d.Name == "font-size" && d.Important))
                     .ThenBy(r => r.Selectors!.Where(s => s.IsBase).Max(s => s.Specificity))
                     .ThenBy(r => r.Order))
        {
            // Relative sizes measure against the size the rules before gave: 12pt followed by
            // 1.5em in a later root rule yields 18pt.
            if (FontSize(rule.Declarations, custom, rootFontSize) is { } root)
                rootFontSize = root;
        }

        List<CssStyleRule> style = new(), pseudo = new(), screen = new();
        List<(IReadOnlyList<CssCompiledDeclaration> Declarations, int Specificity, int Order)> root2 = new();
        List<CssStyleRule> chartRules = new(), seriesRules = new();
        Dictionary<string, CssPageRule> pages = new(StringComparer.Ordinal);
        foreach (RawRule rule in _rules)
        {
            if (rule.Page is { } page)
            {
                // The variants of a page hang off its base rule; :left and
                // :right are resolved into facing margins below.
                CssPageRule p = pages.TryGetValue(page, out CssPageRule? existing) ? existing
                    : pages[page] = new CssPageRule { Pos = rule.Pos };
                // The base rule and each variant are created the first time a page name is seen
                // and then reused, so several @page rules for the same page and variant merge, a
                // later declaration overwriting an earlier one.
                p = rule.PagePseudo switch
                {
                    "first" => p.First ??= new CssPageRule { Pos = rule.Pos },
                    "left" => p.LeftPage ??= new CssPageRule { Pos = rule.Pos },
                    "right" => p.RightPage ??= new CssPageRule { Pos = rule.Pos },
                    _ => p,
                };
                // Resolved here, not when read, so the custom properties and root font size from
                // every sheet are known.
                PageDeclarations(p, rule.Declarations, custom, rootFontSize);
                continue;
            }

            // em in the other declarations of this rule measures against this rule's own
            // font-size: h1 { font-size: 20pt; margin: 1em } gives a 20pt margin; without a
            // font-size, 1em is the root size.
            double fontSize = FontSize(rule.Declarations, custom, rootFontSize) ?? rootFontSize;
            CssLengthBase lengths = new(fontSize, rootFontSize);
            List<CssSelector> selectors = rule.Selectors!.ToList();
            // Screen rules skip the chart pass, so their chart and series selectors are compiled
            // as ordinary screen rules.
            if (rule.Medium != CssMedium.Screen)
            {
                List<CssSelector> inChart = ChartRule(rule, custom, lengths, chartRules, seriesRules);
                // A rule made only of series selectors is done once they are taken; a mixed rule
                // goes on with its other selectors. Chart selectors stay in the list, so they are
                // compiled as style rules as well as chart rules.
                if (inChart.Count < selectors.Count) // the chart series selectors were applied
                {
                    if (inChart.Count == 0)
                        continue;
                    selectors = inChart;
                }
            }
            List<CssCompiledDeclaration> declarations = Declarations(rule.Declarations, custom, lengths,
                selectors.Count == 1 ? selectors[0].Text : string.Join(", ", selectors));
            if (rule.Medium == CssMedium.Screen)
                ScreenRule(rule, declarations, screen);
            else
                foreach (CssSelector selector in selectors)
                {
                    // Generated content is styled by the rules that name an
                    // actual pseudo-element, and by nothing else.
                    if (selector.PseudoElement != CssPseudoElement.None)
                        PseudoRule(selector, declarations, rule, pseudo);
                    else
                    {
                        foreach (CssCompiledDeclaration content in declarations.Where(d => d.Key == "content"))
                            Warning(content.Pos, "AXT0244",
                                $"'content' in '{selector}' is not applied: it sets the generated content of ::before and ::after. Write {selector}::before {{ content: … }}.");
                        // A root rule keeps what the root applies and its text
                        // properties; the rest is reported.
                        if (selector.IsBase)
                            foreach (CssCompiledDeclaration d in declarations.Where(d =>
                                     d.Apply is null && !RootTextKeys.Contains(d.Key)
                                         && d.Key is not ("counter-reset" or "counter-set" or "content")))
                                Warning(d.Pos, "AXT0244", $"'{d.Key}' on {selector} is not applied: it changes how an element renders, and the root is not one.");
                        // A root selector feeds the root cascade, with its specificity and order,
                        // instead of matching elements.
                        if (!selector.IsBase)
                            style.Add(new CssStyleRule(selector, declarations, rule.Order, rule.Medium));
                        else
                            root2.Add((declarations.Where(d => d.Apply is not null || RootTextKeys.Contains(d.Key)).ToList(), selector.Specificity, rule.Order));
                    }
                }
        }

        // Run after every page rule is merged, so a :left or :right rule written before its base
        // still sees the base's final margins.
        foreach (CssPageRule p in pages.Values)
            PageVariants(p);

        CssNumbering numbering = CssNumbering.Build(style, pseudo, (pos, m) => Warning(pos, "AXT0244", m));
        return new CompiledCss(style, CompiledCss.Cascade(root2), pages, custom, rootFontSize) { FontFaces = [.. _fontFaces], ScreenRules = screen, PseudoRules = pseudo, Numbering = numbering, ChartRules = chartRules, SeriesRules = seriesRules };
    }

    /// <summary>
    /// Adds a rule's chart series selectors to <paramref name="seriesRules"/>
    /// and its chart selectors, with their theme properties, to
    /// <paramref name="chartRules"/>, and returns the rule's selectors other
    /// than the series ones.
    /// </summary>
    private List<CssSelector> ChartRule(RawRule rule, IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom, CssLengthBase lengths, List<CssStyleRule> chartRules, List<CssStyleRule> seriesRules)
    {
        List<CssSelector> series = rule.Selectors!.Where(CssChartRules.IsSeries).ToList();
        List<CssSelector> chart = rule.Selectors!.Where(CssChartRules.IsChart).ToList();

        if (series.Count > 0)
        {
            // A series takes every declaration, a chart only custom properties, and a chart rule
            // is added only when one of them compiled.
            List<CssCompiledDeclaration> declarations = ChartDeclarations(rule.Declarations, _ => true, custom, lengths,
                CssChartRules.Series, "a chart series", $"A chart series takes {string.Join(", ", CssChartRules.SeriesProperties)}.");
            seriesRules.AddRange(series.Select(s => new CssStyleRule(s, declarations, rule.Order, rule.Medium)));
        }
        if (chart.Count > 0)
        {
            List<CssCompiledDeclaration> declarations = ChartDeclarations(rule.Declarations, d => d.IsCustomProperty, custom, lengths,
                CssChartRules.Theme, "a chart", $"A chart takes the chart theme properties --{string.Join(", --", CssChartRules.ThemeProperties)}.");
            if (declarations.Count > 0)
                chartRules.AddRange(chart.Select(s => new CssStyleRule(s, declarations, rule.Order, rule.Medium)));
        }

        // Everything but the series selectors, chart selectors included.
        return series.Count == 0 ? rule.Selectors!.ToList() : rule.Selectors!.Except(series).ToList();
    }

    private List<CssCompiledDeclaration> ChartDeclarations(IReadOnlyList<CssDeclaration> declarations,
        Func<CssDeclaration, bool> take, IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom,
        CssLengthBase lengths, Func<CssDeclaration, IReadOnlyList<CssComponent>, CssLengthBase, CssCompiledDeclaration?> map,
        string where, string known)
    {
        List<CssCompiledDeclaration> result = new();
        foreach (CssDeclaration d in declarations.Where(take))
        {
            try
            {
                CssCompiledDeclaration? chart = map(d, CssValues.Substitute(d.Value, custom), lengths);
                if (chart is not null)
                    result.Add(chart);
                else
                    Unknown(d.Pos, "AXT0241", $"'{d.Name}' is not a property of {where}; it is ignored. {known}");
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                Error(d.Pos, "AXT0245", $"The property '{d.Name}' of {where}: {ex.Message}");
            }
        }
        return result;
    }

    /// <summary>
    /// The declarations of a ::before/::after rule. Only content is applied;
    /// every other declaration is reported.
    /// </summary>
    private void PseudoRule(CssSelector selector, List<CssCompiledDeclaration> declarations, RawRule rule, List<CssStyleRule> pseudoRules)
    {
        // Everything but content is reported; the rule is kept only when it has content.
        foreach (CssCompiledDeclaration d in declarations.Where(d => d.Key != "content"))
            Warning(d.Pos, "AXT0244", $"'{d.Key}' in '{selector}' is not applied: generated content takes the style of its element; ::before and ::after take content only.");
        List<CssCompiledDeclaration> content = declarations.Where(d => d.Key == "content").ToList();
        if (content.Count > 0)
            pseudoRules.Add(new CssStyleRule(selector, content, rule.Order, rule.Medium));
    }

    /// <summary>
    /// Declarations of a rule under <c>@media screen</c>. Only <c>display</c>
    /// has a meaning: it shows or hides layer items (<c>&lt;place&gt;</c> and
    /// <c>&lt;watermark&gt;</c>) in a viewer. Everything else styles a print
    /// layout, so it warns and is ignored.
    /// </summary>
    private void ScreenRule(RawRule rule, List<CssCompiledDeclaration> declarations, List<CssStyleRule> screenRules)
    {
        foreach (CssCompiledDeclaration d in declarations.Where(d => d.Key != "display"))
            Warning(d.Pos, "AXT0244", $"'{d.Key}' inside @media screen is not applied: a PDF is styled for print. Screen rules only show or hide layer items (<place> and <watermark>) on screen, with display.");

        List<CssCompiledDeclaration> shading = declarations.Where(d => d.Key == "display").ToList();
        if (shading.Count == 0)
            return;
        // The root has no element, so display on it is reported and no rule is added for it.
        foreach (CssSelector selector in rule.Selectors!)
        {
            // The root has no element to show or hide.
            if (selector.IsBase)
            {
                foreach (CssCompiledDeclaration d in shading)
                    Warning(d.Pos, "AXT0244", $"'display' on {selector} inside @media screen is not applied: it changes how an element renders, and the root is not one.");
                continue;
            }
            screenRules.Add(new CssStyleRule(selector, shading, rule.Order, CssMedium.Screen));
        }
    }

    /// <summary>
    /// Compiles an inline style or a style="" attribute against a compiled
    /// sheet: custom properties, variables, units and colors resolve into the
    /// runtime model before the element is rendered.
    /// </summary>
    public static List<CssCompiledDeclaration> CompileInline(string text, SourcePos start, CompiledCss sheet, bool strict,
        TemplateLimits limits, List<TemplateDiagnostic> diagnostics, bool hasFonts = false, CssPictures? pictures = null,
        string? documentName = null)
    {
        // No import function, so an inline style reads no files. The sheet's @font-face faces
        // count as fonts of the document.
        CssCompiler compiler = new(null, strict, limits, diagnostics) { HasFonts = hasFonts || sheet.FontFaces.Count > 0, Pictures = pictures, PictureBase = documentName };
        int checkpoint = diagnostics.Count;
        List<CssDeclaration> declarations = CssParser.ParseDeclarations(text, start, diagnostics);
        // In a style attribute em measures the attribute's own font-size, or
        // else the sheet's root font size; rem measures the root font size.
        double fontSize = FontSize(declarations, sheet.Custom, sheet.RootFontSize) ?? sheet.RootFontSize;
        foreach (CssDeclaration d in declarations.Where(d => d.IsCustomProperty))
            compiler.Warning(d.Pos, "AXT0244", $"The custom property {d.Name} is ignored in a style attribute; define it on :root.");
        List<CssCompiledDeclaration> result = compiler.Declarations(declarations, sheet.Custom, new CssLengthBase(fontSize, sheet.RootFontSize), "the style attribute");
        if (strict)
            compiler.PromoteSyntaxErrors(checkpoint);
        return result;
    }

    private List<CssCompiledDeclaration> Declarations(IReadOnlyList<CssDeclaration> declarations,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom, CssLengthBase lengths, string where)
    {
        List<CssCompiledDeclaration> result = new();
        foreach (CssDeclaration d in declarations)
        {
            if (d.IsCustomProperty)
                continue;
            if (!CssProperties.IsKnown(d.Name))
            {
                Unknown(d.Pos, "AXT0241", $"'{d.Name}' is not a supported CSS property; it is ignored. The supported properties are listed at /templates/css.");
                continue;
            }

            try
            {
                // Each declaration collects its own longhands and
                // diagnostics, so `border` and `border-width` are both
                // checked; the result keeps the declaration order.
                CssMapContext context = new(lengths, _diagnostics, d.Pos, d.Important, AnyFonts) { Pictures = Pictures, BaseName = d.Pos.Template ?? PictureBase };
                CssProperties.Map(d.Name, CssValues.Substitute(d.Value, custom), context);
                result.AddRange(context.Output);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                // A failing declaration is an error even outside strict mode; the declarations
                // after it are still compiled.
                Error(d.Pos, "AXT0245", $"The property '{d.Name}' of {where}: {ex.Message}");
            }
        }

        // Borders are merged once every declaration is mapped, so the longhands of border and
        // border-width are all present.
        return CssProperties.MergeBorders(result);
    }

    /// <summary>
    /// The font size these declarations set, with relative values measured
    /// against <paramref name="root"/>. An important declaration takes
    /// precedence over a normal one.
    /// </summary>
    private static double? FontSize(IReadOnlyList<CssDeclaration> declarations,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom, double root)
    {
        double? found = null;
        // The important pass runs second, so the last important font-size wins, else the last
        // normal one.
        foreach (bool important in (bool[])[false, true])
            foreach (CssDeclaration d in declarations.Where(d => d.Name == "font-size" && d.Important == important))
            {
                try
                {
                    // The probe's diagnostics go to a list that is thrown away, and a failure
                    // leaves the size unset; the real compile of the same declaration reports it.
                    CssMapContext probe = new(new CssLengthBase(root, root), new List<TemplateDiagnostic>(), d.Pos, false, false);
                    CssProperties.Map("font-size", CssValues.Substitute(d.Value, custom), probe);
                    found = (double)probe.Output[0].Value;
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException)
                {
                    // The real compile reports it with its span.
                }
            }
        return found;
    }

    private void PageDeclarations(CssPageRule page, IReadOnlyList<CssDeclaration> declarations,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom, double root)
    {
        CssLengthBase lengths = new(root, root);
        foreach (CssDeclaration d in declarations)
        {
            try
            {
                IReadOnlyList<CssComponent> value = CssValues.Substitute(d.Value, custom);
                switch (d.Name)
                {
                    case "size":
                        page.Size = AxtValues.PageSize(CssComponent.ToCss(value));
                        break;
                    case "margin":
                        // One to four lengths, in CSS margin order: "10pt 20pt" sets top and
                        // bottom to 10pt and right and left to 20pt; "10pt 20pt 30pt" makes the
                        // bottom 30pt.
                        List<double> parts = CssValues.Parts(value).Select(p => CssValues.Length(p, lengths)).ToList();
                        (double Top, double Right, double Bottom, double Left) margins = parts.Count switch
                        {
                            1 => (parts[0], parts[0], parts[0], parts[0]),
                            2 => (parts[0], parts[1], parts[0], parts[1]),
                            3 => (parts[0], parts[1], parts[2], parts[1]),
                            4 => (parts[0], parts[1], parts[2], parts[3]),
                            _ => throw new FormatException($"'{CssComponent.ToCss(value)}' is not a margin; write one to four lengths."),
                        };
                        (page.Top, page.Right, page.Bottom, page.Left) = (margins.Top, margins.Right, margins.Bottom, margins.Left);
                        break;
                    case "margin-top":
                        page.Top = CssValues.Length(value, lengths);
                        break;
                    case "margin-right":
                        page.Right = CssValues.Length(value, lengths);
                        break;
                    case "margin-bottom":
                        page.Bottom = CssValues.Length(value, lengths);
                        break;
                    case "margin-left":
                        page.Left = CssValues.Length(value, lengths);
                        break;
                    default:
                        if (d.IsCustomProperty)
                            break;
                        if (CssProperties.IsKnown(d.Name))
                            Warning(d.Pos, "AXT0244", $"'{d.Name}' is not applied in @page; @page takes size and margins.");
                        else
                            Unknown(d.Pos, "AXT0241", $"'{d.Name}' is not a supported @page property; @page takes size and margins.");
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                Error(d.Pos, "AXT0245", $"The property '{d.Name}' of @page: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Unsupported input is an error in strict mode and a warning otherwise; Warning and Error
    /// below ignore the mode.
    /// </summary>
    private void Unknown(SourcePos pos, string code, string message) =>
        _diagnostics.Add(new TemplateDiagnostic(_strict ? TemplateSeverity.Error : TemplateSeverity.Warning,
            code, message, pos.Line, pos.Column, pos.Template));

    private void Warning(SourcePos pos, string code, string message) =>
        _diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Warning, code, message, pos.Line, pos.Column, pos.Template));

    private void Error(SourcePos pos, string code, string message) =>
        _diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template));

    private static readonly HashSet<string> RootTextKeys = new(StringComparer.Ordinal)
    {
        // Text properties a root rule keeps, although the root has no element.
        "text-transform", "white-space",
    };

    private sealed record RawRule(IReadOnlyList<CssSelector>? Selectors, string? Page,
        IReadOnlyList<CssDeclaration> Declarations, int Order, SourcePos Pos = default,
        CssMedium Medium = CssMedium.All)
    {
        public string? PagePseudo { get; init; }
    }
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Draws a compiled template onto the layout engine. One instance lives for one render and carries its
/// state.
/// </summary>
sealed partial class Renderer
{
    readonly CompiledTemplate _template;
    readonly RenderState _state;
    ILetterStandard? _letter;
    readonly Dictionary<string, ILetterStandard> _letters = new(StringComparer.Ordinal);

    Dictionary<string, List<CNode>>? _markup;
    int _markupDepth;
    int _markupCached;

    /// <summary>Limits <c>&lt;markdown&gt;</c> and <c>&lt;html&gt;</c> nesting independently of width, so
    /// a document that grows downward instead of across cannot exhaust the thread stack.</summary>
    const int MaxMarkupDepth = 16;

    /// <summary>A size ceiling on the markdown content cached against one template.</summary>
    const int MaxCachedMarkupCharacters = 1024 * 1024;

    string? _baseFont;
    IPageBuilder? _fixedPage;

    MapDepth _mapDepth;

    Dictionary<string, TemplateFilter>? _filters;

    CssRenderState? _css;

    Renderer(CompiledTemplate template, RenderState state) => (_template, _state) = (template, state);

    /// <summary>Renders <paramref name="template"/> against <paramref name="data"/>.</summary>
    /// <param name="fetched">Bytes fetched before composition, keyed by resource name.</param>
    /// <param name="wanted">Resource names the render asks for, for hosts that deliver each resource
    /// separately.</param>
    /// <param name="viewCopy">Records the drawn text so that a copy that is only viewed can name the
    /// characters drawn with a standard font nothing embeds, and where they are.</param>
    public static ComposedDocument Render(CompiledTemplate template, TemplateOptions options, object? data,
                                          CultureInfo? culture, Invoice? invoice = null, bool variableData = true,
                                          TemplateSourceMap? sourceMap = null, IReadOnlyDictionary<string, FetchedResource>? fetched = null,
                                          HashSet<string>? wanted = null, bool viewCopy = false)
    {
        // One licence/entitlement single point of control: fail here, at render time, when the document
        // asks for a standard and the conversion package is absent, rather than rendering a non-compliant
        // file or failing partway through compose.
        RequireFeatures(template, options);

        // The resolved culture travels in the render state so every formatting call reads one place;
        // an explicit positional culture wins over a template-requested one.
        var state = new RenderState(options, culture ?? CultureInfo.InvariantCulture)
        {
            SourceMap = sourceMap, Fetched = fetched, Wanted = wanted, ViewCopy = viewCopy
        };

        // Positions are recorded for the fallback report: for a view copy, and for a conformant document
        // that registers fonts of its own.
        bool conformant = options.ApplyConformance && template.HasTargets;
        // && binds tighter than ||, so a view copy always records text, while a conformant render
        // records only when a PDF/A level is set and fonts come from the options or the CSS font
        // faces. A null Css makes the count comparison false.
        if (viewCopy || conformant && template.Conformance is not null && (options.Fonts is not null || template.Css?.FontFaces.Count > 0))
        {
            // A non-null list switches recording on. A null list means no positions are recorded
            // and no refusal can point at the template.
            state.Texts = [];
        }

        var scope = new Scope(state, data, template.Alias);
        var renderer = new Renderer(template, state);

        // The template names the natural language, so a screen reader voices the content in it
        // instead of whatever locale the host happens to run in; an explicit positional culture still
        // wins.
        string? lang = null;
        if (template.Root["lang"] is { } langSource)
        {
            lang = renderer.Str(template.Root, "lang", scope);

            // In placeholder mode a missing value comes back as placeholder text, which names no
            // language, so the document then has none.
            if (state.Placeholders && lang is not null &&
                langSource.Raw.Contains('{', StringComparison.Ordinal) && HasPlaceholderText(lang))
            {
                // Placeholder text is only possible when the raw attribute holds an expression, so
                // a literal lang value is never cleared.
                lang = null;
            }

            // The culture is resolved only when the caller passed none. An unknown name surfaces
            // as AXT0311 at the lang attribute, with the runtime exception kept as the cause.
            if (culture == null && !string.IsNullOrWhiteSpace(lang))
            {
                try { state.Culture = CultureInfo.GetCultureInfo(lang.Trim()); }
                catch (CultureNotFoundException e) { throw Fail(langSource.Pos, "AXT0311", $"'{lang}' is not a culture this runtime knows: {e.Message}", e); }
            }
        }

        ComposedDocument document;

        // The theme is installed for the whole composition so a chart resolved mid-build inherits
        // the template palette without the data having to repeat it.
        var chartTheme = template.ChartTheme;
        // A null resource in a using statement is allowed, so without a theme the composition
        // simply runs with no theme installed. The theme is disposed once Compose returns.
        using (chartTheme is null ? null : ChartTheme.Use(chartTheme))
            document = Pdf.Compose(b => renderer.Document(b, template.Root, scope, string.IsNullOrWhiteSpace(lang) ? null : lang.Trim()));

        // A view copy gets a callback that names the characters drawn with a standard font nothing
        // embeds, and where in the template they are, worded with the caller's standards and remedy.
        if (viewCopy && state.Texts is { } recorded)
        {
            // level is null here because the caller's standards and remedy supply all of the
            // wording.
            document.LocateStandardFallback = (fallback, standards, remedy)
                => RefuseStandardFallback(template, level: null, recorded, fallback, standards, remedy);
        }

        if (conformant)
        {
            var output = Output(template, options, data, state.Culture, invoice, variableData);

            document.VisibilityStandard = DocumentConformanceExtensions.VisibilityStandards(template.Accessibility, template.Conformance);

            if (state.Texts is { } texts && template.Conformance is { } level)
            {
                // The output is left as it is when a font resolver or replacement fonts can embed what
                // was drawn with a standard font; otherwise the refusal runs before conversion.
                document.ReportStandardFallback = true;
                // The wrapped output reads document.StandardFallback when the output runs, after
                // composition, so the refusal sees every fallback drawn. When a resolver or
                // replacement fonts can embed those characters, nothing is refused.
                document.Output = options.PdfAConversion is { FontResolver: not null } or { FontReplacements.Count: > 0 }
                    ? output
                    : printed =>
                    {
                        // This throws whenever any fallback was drawn and returns at once when
                        // there is none, so output only runs for a document with no fallback.
                        RefuseStandardFallback(template, level, texts, document.StandardFallback);
                        return output(printed);
                    };
            }
            else
            {
                document.Output = output;
            }
        }

        return document;
    }

    /// <summary>
    /// Refuses a document that draws characters with a standard font nothing embeds, naming each font
    /// and where its text is: for a copy that claims a conformance, or, when <paramref name="remedy"/>
    /// and <paramref name="standards"/> are given, for a view copy.
    /// </summary>
    static void RefuseStandardFallback(CompiledTemplate template, PdfAConformance? level,
                                       List<(SourcePos Pos, string Text)> texts,
                                       IReadOnlyList<StandardFallback> fallback,
                                       string? standards = null, string? remedy = null)
    {
        if (fallback.Count == 0)
        {
            return; // every character is drawn with a face a catalogue member carries, and embeds
        }

        // The clause differs per PDF/A part (6.3.4 / 6.2.11.4.1 / 6.2.10.4.1).
        standards ??= $"{level!.Name} needs every font embedded (ISO 19005-{level.Part}, "
                      + $"{level.Clause("6.3.4", "6.2.11.4.1", "6.2.10.4.1")})";
        // standards is null only on the conformant path, so level must be non-null here. A view
        // copy passes its own standards and remedy with a null level.
        remedy ??= "Register a font that has these characters (TemplateOptions.Fonts, also as a fallback "
                   + "with f.Fallback(…)), or set a FontResolver in TemplateOptions.PdfAConversion.";

        SourcePos root = template.Root.Pos;
        // Characters with no recorded position fall back to the template root. One diagnostic is
        // made per position, font and face, ordered by line and then column. For example, two
        // missing characters of one font found in the same text give a single error that lists
        // both.
        var missing = fallback
            .Select(f => (Font: f, Pos: Locate(texts, f.CodePoint) ?? root))
            .GroupBy(x => (x.Pos, x.Font.Font, x.Font.Face))
            .OrderBy(g => g.Key.Pos.Line).ThenBy(g => g.Key.Pos.Column)
            .Select(g => new TemplateDiagnostic(
                TemplateSeverity.Error, "AXT0319",
                $"The font '{g.Key.Font}' has no {string.Join(", ", g.Select(x => x.Font.CodePoint).Distinct().Order().Select(LayoutFonts.Describe))}, so this text uses the standard font {g.Key.Face}, " +
                $"which is not embedded. {standards}, so the file is not written. {remedy}",
                g.Key.Pos.Line, g.Key.Pos.Column, g.Key.Pos.Template))
            .ToList();

        throw new TemplateException(missing);
    }

    /// <summary>The source position of the first recorded text that contains the character, or null
    /// when none does.</summary>
    static SourcePos? Locate(List<(SourcePos Pos, string Text)> texts, int codePoint)
    {
        // A code point above U+FFFF becomes a surrogate pair, for example U+1F600 becomes two
        // UTF-16 chars, and the ordinal Contains matches the pair. A surrogate or a value above
        // U+10FFFF throws here.
        string scalar = char.ConvertFromUtf32(codePoint);
        // Texts are searched in recording order, so the first text that holds the character gives
        // its position.
        foreach (var (pos, text) in texts)
            if (text.Contains(scalar, StringComparison.Ordinal))
                return pos;
        return null;
    }

    /// <summary>Fails before composition when the template asks for a standard or an e-invoice whose
    /// feature is not available, and checks the e-invoicing licence.</summary>
    static void RequireFeatures(CompiledTemplate template, TemplateOptions options)
    {
        // Nothing is checked unless conformance is applied and the template has targets, which
        // matches the conformant flag in Render.
        if (!options.ApplyConformance || !template.HasTargets)
            return;
        if (template.HasEInvoice && !EInvoiceValidationFeature.IsSupported)
            throw EInvoiceValidationFeature.Unavailable();
        if (template.Conformance is not null || template.Accessibility is not null || template.Print is not null)
            if (!PdfAConversionFeature.IsSupported)
                throw PdfAConversionFeature.Unavailable();
        // The licence is checked only after the feature is known to be present, so a missing
        // package reports the package rather than the licence.
        if (template.HasEInvoice && EInvoiceValidationFeature.IsSupported)
            License.Require(LicensedFeature.EInvoicing);
    }

    static Func<byte[], byte[]>? Output(CompiledTemplate template, TemplateOptions options, object? data,
                                                CultureInfo? culture, Invoice? invoice, bool variableData)
    {
        if (template.HasEInvoice && !EInvoiceValidationFeature.IsSupported)
            throw EInvoiceValidationFeature.Unavailable();

        PdfAConformance? level = template.Conformance;
        if (level is not null && !PdfAConversionFeature.IsSupported)
            throw PdfAConversionFeature.Unavailable();

        // Without options of its own, the default conversion throws on what it cannot fix.
        PdfAConversionOptions conversion = options.PdfAConversion ?? PdfAConversionOptions.Default with { OnUnfixable = Unfixable.Throw };
        PdfUaConformance? part = template.Accessibility;

        // Without an invoice, a PDF/A level alone converts with its rule set; a UA part or a print
        // standard converts through the combined conformance pass.
        if (!template.HasEInvoice)
        {
            if (part is null && template.Print is null)
            {
                if (!PdfAConversionFeature.IsSupported)
                    throw PdfAConversionFeature.Unavailable();
                return bytes => PdfA.Convert(bytes, level!, conversion).Data.ToArray();
            }
            if (!PdfAConversionFeature.IsSupported)
                throw PdfAConversionFeature.Unavailable();

            // The PDF/A options go in without their custom rules and font resolver, which the combined
            // settings carry once. The variable-data standard applies only to variable-data output.
            var settings = new DocumentConformanceOptions
            {
                OnUnfixable = conversion.OnUnfixable,
                FontResolver = conversion.FontResolver,
                PdfA = conversion with { CustomRules = [], FontResolver = null },
                CustomRules = conversion.CustomRules,
            };
            PdfXConformance? print = template.Print;
            PdfXConversionOptions? printOptions = options.PdfXConversion;
            PdfVtConformance? variable = variableData ? template.VariableData : null;
            // The values are read now and captured, so the converter uses the template and options
            // as they stood when rendering began. variable stays null unless variable-data output
            // was asked for.
            return bytes => conformanceResult(bytes, part, level, settings, print, printOptions, variable);

            static byte[] conformanceResult(byte[] bytes, PdfUaConformance? part, PdfAConformance? level,
                                            DocumentConformanceOptions settings, PdfXConformance? print,
                                            PdfXConversionOptions? printOptions, PdfVtConformance? variable)
            {
                (ReadOnlyMemory<byte> data, _) = DocumentConformanceExtensions.Convert(bytes, part, level, settings, print, printOptions, variable);
                return data.ToArray();
            }
        }

        if (!EInvoiceValidationFeature.IsSupported)
            throw EInvoiceValidationFeature.Unavailable();
        if (!PdfAConversionFeature.IsSupported)
            throw PdfAConversionFeature.Unavailable();

        // The invoice passed in wins, then the options' factory, then the data's own invoice object.
        invoice ??= options.InvoiceFactory?.Invoke(data, culture) ?? InvoiceFromData(template, data);
        // A profile declared in the template wins, and the data is then consulted only for the
        // invoice itself.
        var (profile, accessibleDefinition) = template.EInvoice is { } declared
            ? (declared, template.EInvoiceDefinition)
            : ProfileFromData(template, options, data);

        System.Action<VisibleCheckResult>? report = options.InvoiceVisibleCheckReport;
        // Fail and the reporting modes pass through unchanged, and Off with a report callback is
        // raised to Report so the callback receives the results.
        VisibleCheckMode visibleCheck = options.InvoiceVisibleCheck switch
        {
            VisibleCheckMode.Fail => VisibleCheckMode.Fail,
            VisibleCheckMode.Report or VisibleCheckMode.Inform or VisibleCheckMode.Check => options.InvoiceVisibleCheck,
            VisibleCheckMode.Off when report is not null => VisibleCheckMode.Report,
            _ => VisibleCheckMode.Off,
        };

        // Without a UA part, the invoice is embedded with the declared conformance's own conversion.
        if (part is null)
        {
            var pdf = new EInvoicePdfOptions
            {
                Conformance = level,
                Conversion = conversion,
                VisibleCheck = visibleCheck,
                Validation = options.EInvoiceValidation,
            };

            // A profile definition takes precedence over the bare profile value when both are
            // known.
            if (accessibleDefinition is not null)
                return bytes => Reported(EInvoicePdf.Create(bytes, invoice, accessibleDefinition, pdf), report);

            return bytes => Reported(EInvoicePdf.Create(bytes, invoice, profile, pdf), report);
        }

        // With a UA part, the document is converted to UA first and the invoice embedded afterwards,
        // checking UA alongside the conversion.
        var accessible = new EInvoicePdfOptions
        {
            Conformance = level,
            VisibleCheck = visibleCheck,
            Validation = options.EInvoiceValidation,
            Conversion = conversion with
            {
                // the template's UA part replaces any UA standard the options already check
                AlsoCheck = [.. conversion.AlsoCheck.Where(s => s is not PdfUaConformance), part],
            },
        };

        // The UA conversion reports what it cannot fix rather than failing the render.
        var uaOptions = new PdfUaConversionOptions { FontResolver = conversion.FontResolver, OnUnfixable = Unfixable.Report };

        // The document is converted to UA before the invoice is embedded, and the embedding step
        // receives the converted bytes.
        if (accessibleDefinition is not null)
            return bytes => Reported(EInvoicePdf.Create(PdfUa.Convert(bytes, part, uaOptions).Data.ToArray(), invoice,
                                          accessibleDefinition, accessible),
                               report);

        return bytes => Reported(EInvoicePdf.Create(PdfUa.Convert(bytes, part, uaOptions).Data.ToArray(), invoice, profile,
                                          accessible),
                           report);

        static byte[] Reported(EInvoicePdfResult result, System.Action<VisibleCheckResult>? report)
        {
            // The callback is called only when one was given and the result carries a visible
            // check.
            if (report is not null && result.VisibleCheck is { } check)
            {
                report(check);
            }
            return result.Data.ToArray();
        }
    }

    /// <summary>Resolves the invoice profile supplied by the invoice data itself, for an invoice-bearing
    /// template that did not declare one: the data's <c>einvoice</c> object names the profile and the
    /// invoice is the same object, so a service attaches an invoice of any profile the registry holds a
    /// form for without a catalogue entry per profile.</summary>
    static (EInvoiceProfile Profile, EInvoiceProfileDefinition? Definition) ProfileFromData(
        CompiledTemplate template, TemplateOptions options, object? data)
    {
        CAttr attribute = template.Root["einvoice"]!;
        string? customizationId = null;
        string path = "profile";

        if (InvoiceFormData.Find(data) is var (element, reference))
        {
            // This is the data path quoted in errors. For example, reference "order" gives
            // "order.profile", and an empty reference gives "profile".
            path = reference.Length == 0 ? "profile" : reference + ".profile";
            if (!InvoiceJson.TryReadProfileId(element, reference, out customizationId, out InvoiceJsonError? readError))
            {
                throw Fail(attribute.Pos, "AXT0321",
                    $"einvoice=\"{attribute.Raw}\": {readError}", new InvoiceJsonException([readError!]));
            }
        }

        // customizationId stays null when the data has no einvoice object or the object names no
        // profile. Only the Optional mode then falls back to EN 16931 with no definition.
        if (customizationId is null)
        {
            if (template.EInvoiceFromData != EInvoiceDataProfile.Optional)
            {
                throw Fail(attribute.Pos, "AXT0320",
                    $"einvoice=\"{attribute.Raw}\" takes the profile from the invoice data, and the data names none: give the '{"einvoice"}' object in the EN 16931 JSON form a '{"profile"}' field, such as \"zugferd:en16931\" or \"xrechnung\", or use einvoice=\"auto\" for EN 16931 when the field is missing.");
            }

            return (EInvoiceProfile.EN16931, null);
        }

        EInvoiceProfileRegistry profiles = options.EInvoiceProfiles ?? EInvoiceProfileRegistry.Default;
        if (Compiler.TryResolveEInvoice(customizationId, profiles, out EInvoiceProfile profile, out EInvoiceProfileDefinition? definition))
        {
            return (profile, definition);
        }

        // A non-null definition means the identifier was recognised but has no PDF form, so the
        // message names that profile instead of listing the valid identifiers.
        string remedy = definition is null
            ? "is not an e-invoice profile. Use zugferd: or factur-x: with minimum, basic-wl, basic, en16931 or extended, xrechnung, or the identifier of a profile with a PDF form in the profile registry: " + Compiler.PdfFormProfileIds(profiles) + "."
            : $"names the profile '{definition.Id}', which has no PDF form with CII XML, so it cannot be attached to a PDF.";
        throw Fail(attribute.Pos, "AXT0321",
            $"einvoice=\"{attribute.Raw}\": the data field {path} = \"{customizationId}\" {remedy}");
    }

    /// <summary>A conformant document's invoice, read from the data's own <c>einvoice</c> object in the
    /// EN 16931 JSON form: the same object names the profile and carries parties, lines, taxes and
    /// totals, so a service hands one object and the renderer both sees and attaches it. Without one the
    /// render fails naming what is missing; typed invoices arrive through <c>Render(data, invoice)</c> or
    /// <c>InvoiceFactory</c>.</summary>
    static Invoice InvoiceFromData(CompiledTemplate template, object? data)
    {
        CAttr attribute = template.Root["einvoice"]!;

        if (InvoiceFormData.Find(data) is var (element, reference))
        {
            if (InvoiceJson.TryRead(element, reference, out Invoice? result, out IReadOnlyList<InvoiceJsonError> errors))
                return result!;
            throw Fail(attribute.Pos, "AXT0318",
                $"einvoice=\"{attribute.Raw}\": the invoice data in the EN 16931 JSON form does not convert: {InvoiceJsonException.Describe(errors, 10)}",
                new InvoiceJsonException(errors));
        }

        throw Fail(attribute.Pos, "AXT0317",
            $"einvoice=\"{attribute.Raw}\" needs the invoice to attach: give the data an '{"einvoice"}' object in the EN 16931 JSON form, pass the invoice to Template.Render(data, invoice), or set TemplateOptions.InvoiceFactory.");
    }
}

using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Templates;

/// <summary>Configures compilation, rendering, filters, fields and output conformance.</summary>
public sealed class TemplateOptions
{
    /// <summary>Resolves include, image and invoice-attachment references.</summary>
    public ITemplateResolver? Resolver
    {
        get;
        init;
    }

    /// <summary>Reads external PDF files.</summary>
    public IPdfFileProvider? FileProvider
    {
        get;
        init;
    }

    /// <summary>Localizes <c>$t</c> and <c>$date</c> during rendering.</summary>
    public ITemplateLocalizer? Localizer
    {
        get;
        init;
    }

    /// <summary>Supplies the clock for <c>now</c> and <c>timestamp</c>.</summary>
    public TimeProvider? Clock
    {
        get;
        init;
    }

    /// <summary>Limits loop depth, include depth and expansion count.</summary>
    public TemplateLimits Limits
    {
        get;
        init;
    } = TemplateLimits.Default;

    /// <summary>
    /// Maps template element, style, barcode-symbology and print-resolution names to worker-supplied implementations.
    /// </summary>
    public TemplateElementRegistry Elements
    {
        get;
        init;
    } = TemplateElementRegistry.CreateDefault();

    /// <summary>Named filters available to templates.</summary>
    public IDictionary<string, TemplateFilter> Filters { get; } =
        new Dictionary<string, TemplateFilter>(StringComparer.Ordinal);

    /// <summary>Supplies a named field not present in the data through a worker callback.</summary>
    public IDictionary<string, Func<Garrarix.Pdf.Layout.FieldContext, string>> Fields { get; } =
        new Dictionary<string, Func<Garrarix.Pdf.Layout.FieldContext, string>>(StringComparer.Ordinal);

    /// <summary>Promotes a binding validated at compile time to an error.</summary>
    public bool StrictBindings
    {
        get;
        init;
    }

    /// <summary>Controls the rendering of a missing value.</summary>
    public MissingValueMode MissingValues
    {
        get;
        init;
    }

    /// <summary>Promotes styles the renderer cannot apply to hard errors.</summary>
    public bool StrictStyles
    {
        get;
        init;
    }

    /// <summary>Configures the font source supplied by the worker.</summary>
    public Action<Garrarix.Pdf.Layout.IFontSet>? Fonts
    {
        get;
        init;
    }

    /// <summary>Shapes text during rendering.</summary>
    public ITextShaper? Shaper
    {
        get;
        init;
    }

    /// <summary>Breaks words during line layout.</summary>
    public IWordBreaker? WordBreaks
    {
        get;
        init;
    }

    /// <summary>Configures PDF/A conversion.</summary>
    public PdfAConversionOptions? PdfAConversion
    {
        get;
        init;
    }

    /// <summary>Configures PDF/X conversion.</summary>
    public PdfXConversionOptions? PdfXConversion
    {
        get;
        init;
    }

    /// <summary>Supplies the electronic invoice for a rendered template.</summary>
    public TemplateInvoiceFactory? InvoiceFactory
    {
        get;
        init;
    }

    /// <summary>End-of-pipeline visible-check configuration for ZUGFeRD invoice PDFs; off by default.</summary>
    public VisibleCheckMode InvoiceVisibleCheck
    {
        get;
        init;
    } = VisibleCheckMode.Off;

    /// <summary>Supplies an application registry of e-invoice profiles.</summary>
    public EInvoiceProfileRegistry? EInvoiceProfiles
    {
        get;
        init;
    }

    /// <summary>The validation options applied to electronic invoices.</summary>
    public EInvoiceValidationOptions? EInvoiceValidation
    {
        get;
        init;
    }

    /// <summary>
    /// Receives the result of the visible cross-check whose <c>InvoiceVisibleCheck</c> setting is
    /// <see cref="VisibleCheckMode.Inform"/> or <see cref="VisibleCheckMode.Check"/>.
    /// </summary>
    public Action<VisibleCheckResult>? InvoiceVisibleCheckReport
    {
        get;
        init;
    }

    /// <summary>Applies or omits PDF/A, PDF/X and ZUGFeRD conformance output.</summary>
    public bool ApplyConformance
    {
        get;
        init;
    } = true;

    /// <summary>
    /// Returns options with another template resolver.
    /// </summary>
    public TemplateOptions WithResolver(ITemplateResolver? resolver)
    {
        // Every With method goes through Copy, so the original instance is never altered; with
        // init-only properties this is the only way to vary one setting of existing options.
        return Copy(resolver, FileProvider, ApplyConformance);
    }

    /// <summary>Returns options with another file provider.</summary>
    public TemplateOptions WithFileProvider(IPdfFileProvider? fileProvider)
    {
        return Copy(Resolver, fileProvider, ApplyConformance);
    }

    /// <summary>Returns options that apply or omit PDF/A, PDF/X and ZUGFeRD conformance output.</summary>
    public TemplateOptions WithConformanceOutput(bool apply)
    {
        return Copy(Resolver, FileProvider, apply);
    }

    /// <summary>
    /// Returns options with the letter standards this application supplies.
    /// </summary>
    public TemplateOptions WithLetterStandards(IReadOnlyList<ILetterStandard> letterStandards)
    {
        // Rejecting null here means the fallback in Copy serves only the other With methods; an
        // empty list still replaces the current standards.
        ArgumentNullException.ThrowIfNull(letterStandards);
        return Copy(Resolver, FileProvider, ApplyConformance, letterStandards);
    }

    /// <summary>
    /// Each settable property must appear in the initializer below; one left out would take its
    /// default in the copy, so ApplyConformance would turn back to true and InvoiceVisibleCheck
    /// back to Off.
    /// </summary>
    private TemplateOptions Copy(
        ITemplateResolver? resolver,
        IPdfFileProvider? fileProvider,
        bool applyConformance,
        IReadOnlyList<ILetterStandard>? letterStandards = null)
    {
        // Reference-typed settings such as Elements, Limits and LabelFormats are assigned as they
        // stand, so the copy and the original share those objects.
        var copy = new TemplateOptions
        {
            Resolver = resolver,
            FileProvider = fileProvider,
            Localizer = Localizer,
            Limits = Limits,
            Elements = Elements,
            StrictBindings = StrictBindings,
            MissingValues = MissingValues,
            StrictStyles = StrictStyles,
            Fonts = Fonts,
            Shaper = Shaper,
            WordBreaks = WordBreaks,
            PdfAConversion = PdfAConversion,
            PdfXConversion = PdfXConversion,
            InvoiceFactory = InvoiceFactory,
            InvoiceVisibleCheck = InvoiceVisibleCheck,
            EInvoiceProfiles = EInvoiceProfiles,
            EInvoiceValidation = EInvoiceValidation,
            InvoiceVisibleCheckReport = InvoiceVisibleCheckReport,
            ApplyConformance = applyConformance,
            Clock = Clock,
            LetterStandards = letterStandards ?? LetterStandards,
            LabelFormats = LabelFormats,
        };

        // Filters and Fields have no setter, so their entries are copied one by one into the
        // copy's own ordinal dictionaries; registering a filter on the copy later leaves the
        // original's set unchanged.
        foreach ((string name, TemplateFilter filter) in Filters)
        {
            copy.Filters[name] = filter;
        }

        // Field callbacks follow the same rule: the dictionary is new, the delegates are shared.
        foreach ((string name, Func<Garrarix.Pdf.Layout.FieldContext, string> field) in Fields)
        {
            copy.Fields[name] = field;
        }

        return copy;
    }

    /// <summary>The letter standards available to templates compiled with these options.</summary>
    public IReadOnlyList<ILetterStandard> LetterStandards { get; init; } = [];

    /// <summary>Lets a template name its own label size, as <c>label: MYFORMAT</c>.</summary>
    public IReadOnlyDictionary<string, Garrarix.Pdf.Layout.LabelFormat> LabelFormats { get; init; } =
        new Dictionary<string, Garrarix.Pdf.Layout.LabelFormat>();
}

using System.Collections.Concurrent;
using System.Globalization;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A compiled, data-bound PDF template. It may be rendered any number of times, for different
/// data and cultures.
/// </summary>
public sealed class Template
{
  /// <summary>
  /// When compiled is null, HasErrors is true, so every render method throws before any
  /// null-forgiving use of _compiled is reached.
  /// </summary>
  internal Template(string name, string version, CompiledTemplate? compiled, IReadOnlyList<TemplateDiagnostic> diagnostics, TemplateOptions options)
  {
    Name = name;
    Version = version;
    _compiled = compiled;
    Diagnostics = diagnostics;
    _options = options;
  }

  private readonly CompiledTemplate? _compiled;
  private readonly TemplateOptions _options;

  /// <summary>The name given when the template was compiled.</summary>
  public string Name { get; }

  /// <summary>The component definitions of the compiled template.</summary>
  internal IReadOnlyList<TemplateElementDefinition> Components => _compiled?.Components ?? Array.Empty<TemplateElementDefinition>();

  /// <summary>The version the template carries.</summary>
  public string Version { get; }

  /// <summary>The diagnostics reported while compiling.</summary>
  public IReadOnlyList<TemplateDiagnostic> Diagnostics { get; }

  /// <summary>True when the template has an error and cannot be rendered.</summary>
  public bool HasErrors => _compiled == null || Diagnostics.Any(d => d.Severity == TemplateSeverity.Error);

  // ─────────────────────────────────────────────────────────────────────────
  // The PDF profiles the template declares
  // ─────────────────────────────────────────────────────────────────────────

  /// <summary>The PDF/A conformance the template declares; <c>null</c> when it declares none.</summary>
  public PdfAConformance? Conformance => _compiled?.Conformance;

  /// <summary>The PDF/UA conformance the template declares; <c>null</c> when it declares none.</summary>
  public PdfUaConformance? AccessibilityConformance => _compiled?.Accessibility;

  /// <summary>The PDF/X conformance the template declares; <c>null</c> when it declares none.</summary>
  public PdfXConformance? PrintConformance => _compiled?.Print;

  /// <summary>The PDF/VT conformance the template declares; <c>null</c> when it declares none.</summary>
  public PdfVtConformance? VariableDataConformance => _compiled?.VariableData;

  /// <summary>The e-invoice profile the template declares; <c>null</c> when it declares none.</summary>
  public EInvoiceProfile? EInvoiceProfile => _compiled?.EInvoice;

  /// <summary>The declared profile's definition; <c>null</c> when the template declares none.</summary>
  public EInvoiceProfileDefinition? EInvoiceProfileDefinition => _compiled?.EInvoiceDefinition;

  /// <summary>True when the template declares an e-invoice without fixing its profile, so the profile comes from the data.</summary>
  public bool EInvoiceProfileFromData => _compiled?.HasEInvoice == true && _compiled.EInvoice == null;

  /// <summary>Renders the data to a composed, page-less document.</summary>
  /// <param name="culture">Name of the culture to render with; <c>null</c> for none.</param>
  public ComposedDocument Render(object data, string? culture = null)
    => Render(data, culture is null ? null : CultureInfo.GetCultureInfo(culture));

  /// <summary>Renders the data to a composed, page-less document.</summary>
  public ComposedDocument Render(object data, CultureInfo? culture)
  {
    // This check is what makes the null-forgiving _compiled! below hold. It also rejects a
    // template whose compiled form exists but carries error diagnostics.
    if (HasErrors) throw new TemplateException(Diagnostics);
    return Renderer.Render(_compiled!, _options, data, culture, null, true);
  }

  /// <summary>
  /// Renders the data, first fetching the resources that data-bound image sources refer to.
  /// </summary>
  public async Task<ComposedDocument> RenderAsync(object data, CultureInfo? culture = null,
    CancellationToken cancellationToken = default)
  {
    if (HasErrors) throw new TemplateException(Diagnostics);
    // No cache is passed, so each call fetches every address this record asks for afresh.
    var fetched = await FetchBoundPicturesAsync(data, culture, cache: null, cancellationToken).ConfigureAwait(false);
    // The fetched bytes are handed to the render; the map is null when the template binds no
    // pictures.
    return Renderer.Render(_compiled!, _options, data, culture, null, true, null, fetched);
  }

  /// <summary>True when some picture or image source is bound to a data field, so an async render fetches its bytes.</summary>
  internal bool HasBoundPictures => !HasErrors && _compiled!.HasBoundPictures;

  /// <summary>Document-information attributes whose value is bound to a data field.</summary>
  internal IReadOnlyList<string> BoundDocumentAttributes
    => _compiled is { } compiled
      ? Array.FindAll(DocumentAttributes, name => compiled.Root[name] is { Bound: not null })
      : Array.Empty<string>();

  /// <summary>Names of the document-information attributes a template may carry.</summary>
  internal static readonly string[] DocumentAttributes = { "title", "author", "subject", "keywords", "creator" };

  /// <summary>
  /// Downloads the resource behind every request made from a data binding. Each unique
  /// address is fetched once per call, so the fetches can be shared between documents of one
  /// batch — pass a <paramref name="cache"/> and it gains the results.
  /// </summary>
  internal async Task<IReadOnlyDictionary<string, FetchedResource>?> FetchBoundPicturesAsync(object data, CultureInfo? culture, Dictionary<string, FetchedResource>? cache, CancellationToken cancellationToken)
  {
    // Null rather than an empty map, and no discovery render, when nothing is bound to data.
    if (HasErrors || !_compiled!.HasBoundPictures) return null;

    // discover what this record asks for
    var requests = new HashSet<string>(StringComparer.Ordinal);
    // A full render run only to collect the requested addresses. Its document is discarded, so a
    // record with bound pictures is rendered twice in all.
    Renderer.Render(_compiled, _options, data, culture, null, true, wanted: requests);
    // A caller's cache is filled in place and returned as is, so the result may also hold
    // resources that other records asked for.
    cache ??= new Dictionary<string, FetchedResource>(StringComparer.Ordinal);

    // Created only once an address is missing from the cache, so a record whose resources are all
    // cached builds no sources.
    TemplateSources? sources = null;
    foreach (var request in requests)
    {
      if (cache.ContainsKey(request)) continue;  // another record, or the same resource for more elements
      sources ??= new TemplateSources(_options);
      // Fetches run one after another. If one throws, the entries already added stay in the cache.
      cache[request] = await sources.GetResourceAsync(request, false, cancellationToken).ConfigureAwait(false);
    }
    return cache;
  }

  /// <summary>Renders the data and records, for every element, the template line it came from.</summary>
  public ComposedDocument Render(object data, CultureInfo? culture, out TemplateSourceMap sourceMap)
  {
    if (HasErrors) throw new TemplateException(Diagnostics);
    sourceMap = new TemplateSourceMap(Name);
    return Renderer.Render(_compiled!, _options, data, culture, sourceMap: sourceMap);
  }

  /// <summary>Renders the data for a view copy of the document.</summary>
  internal ComposedDocument RenderViewCopy(object data, CultureInfo? culture)
  {
    if (HasErrors) throw new TemplateException(Diagnostics);
    return Renderer.Render(_compiled!, _options, data, culture, viewCopy: true);
  }

  /// <summary>Renders one record's worth of data, optionally with resources fetched up front.</summary>
  internal ComposedDocument RenderRecord(object data, CultureInfo? culture,
    IReadOnlyDictionary<string, FetchedResource>? fetched = null)
  {
    if (HasErrors) throw new TemplateException(Diagnostics);
    return Renderer.Render(_compiled!, _options, data, culture, null, false, null, fetched);
  }

  /// <summary>Renders data whose bound resources were fetched up front.</summary>
  internal ComposedDocument RenderFetched(object data, CultureInfo? culture, IReadOnlyDictionary<string, FetchedResource> fetched)
  {
    if (HasErrors) throw new TemplateException(Diagnostics);
    return Renderer.Render(_compiled!, _options, data, culture, fetched: fetched);
  }

  /// <summary>The PDF/X conversion options, or the defaults when none are set.</summary>
  internal PdfXConversionOptions PrintOptions => _options.PdfXConversion ?? PdfXConversionOptions.Default;

  /// <summary>Renders the data for an e-invoice.</summary>
  public ComposedDocument Render(object data, Invoice invoice, CultureInfo? culture = null)
  {
    // The invoice is checked before the template's errors, so a null invoice throws
    // ArgumentNullException even for a template that has errors.
    ArgumentNullException.ThrowIfNull(invoice);
    if (HasErrors) throw new TemplateException(Diagnostics);
    return Renderer.Render(_compiled!, _options, data, culture, invoice);
  }
}

namespace Garrarix.Pdf.EInvoice;

using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Garrarix.Pdf.Licensing;

/// <summary>
/// XML Schema validation of an e-invoice.
/// </summary>
/// <remarks>
/// The schemas are embedded in the assembly, gzip-compressed, and their <c>&lt;xs:include&gt;</c>
/// and <c>&lt;xs:import&gt;</c> references are resolved from there, so a check needs no network
/// or file access. Each schema set is compiled once per process and shared.
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EInvoiceSchemas
{
    /// <summary>
    /// The <see cref="EInvoiceRuleViolation.Rule"/> of the violations this validation reports.
    /// </summary>
    public const string Rule = "XSD";

    /// <summary>
    /// The violations which will be reported, at the most.
    /// </summary>
    /// <remarks>
    /// If there are more, a single notice gives the number of those left out.
    /// </remarks>
    public const int MaxReported = 50;

    internal const string CiiNamespace =
        "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";

    /// <summary>
    /// The prefix of the resources which hold the schemas.
    /// </summary>
    const string ResourcePrefix = "Garrarix.Pdf.EInvoice.Schemas.";

    /// <summary>
    /// The releases of UN/CEFACT's Cross Industry Invoice which the schemas are embedded in.
    /// </summary>
    /// <remarks>
    /// A ZUGFeRD 2.0 guideline ID means D16B.
    /// </remarks>
    internal const string CiiD16B = "D16B";
    internal const string CiiD22B = "D22B";

    public static IReadOnlyList<EInvoiceRuleViolation> Validate(ReadOnlyMemory<byte> xml) =>
        Validate(xml, null);

    public static IReadOnlyList<EInvoiceRuleViolation> Validate(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options)
    {
        if (!EInvoiceValidationFeature.IsSupported)
            throw EInvoiceValidationFeature.Unavailable();
        License.Require(LicensedFeature.EInvoicing);
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        return Validate(EInvoiceXmlReader.LoadDocument(stream, options), options?.Profiles);
    }

    /// <summary>
    /// Validates a parsed document against the schemas of its root element's namespace.
    /// </summary>
    /// <param name="ciiVersion">
    /// The release of <c>CrossIndustryInvoice</c> to validate against: D16B selects the D16B
    /// schemas, any other release the D22B ones. When null, the set is chosen by the instance's
    /// guideline ID and <paramref name="profiles"/>.
    /// </param>
    internal static IReadOnlyList<EInvoiceRuleViolation> Validate(
        XDocument document, EInvoiceProfileRegistry? profiles = null, string? ciiVersion = null)
    {
        if (!EInvoiceValidationFeature.IsSupported)
            throw EInvoiceValidationFeature.Unavailable();
        var root = document.Root;
        // The root's namespace picks the schema set. A null root or an unknown namespace falls
        // through to the ebInterface arm, which gives null.
        var schemas = (root?.Name.NamespaceName) switch
        {
            CiiNamespace => ciiVersion == null
                ? CiiSchemas(root!, profiles).Value
                : string.Equals(ciiVersion, CiiD16B, StringComparison.OrdinalIgnoreCase) ? Cii.Value : CiiD22BSchemas.Value,
            "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" or
            "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2" => Ubl.Value,
            "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" => UblApplicationResponse.Value,
            "http://crd.gov.pl/wzor/2025/06/25/13775/" => KsefFa3.Value,
            _ => EbInterfaceSetOf(root?.Name.NamespaceName) switch
            {
                "ebi43" => EbInterface43.Value,
                "ebi50" => EbInterface50.Value,
                "ebi60" => EbInterface60.Value,
                "ebi61" => EbInterface61.Value,
                _ => null,
            },
        };
        // An unrecognised format yields no violations rather than an error, so the caller cannot
        // tell it from a valid document.
        if (schemas == null)
            return Array.Empty<EInvoiceRuleViolation>();

        // .NET counts the length facets in UTF-16 units, so a character outside the BMP counts
        // twice. Length errors of nodes holding such characters are held back in the first pass
        // and checked again on a copy that writes each of those characters as a single unit.
        var found = new List<(XObject? Node, string Message)>();
        // Null when no value holds a surrogate; then the single pass below decides everything, and
        // no copy is made.
        var checkedCopy = CodePoints(document);
        var changed = checkedCopy == null ? null : new HashSet<XObject>(checkedCopy.Value.Origins.Values);
        var lengthFailed = new HashSet<XObject>();
        document.Validate(schemas, (sender, e) =>
        {
            if (e.Severity != XmlSeverityType.Error)
                return;
            var node = sender as XObject;
            // Only length facet errors on nodes whose value changed in the copy are held back.
            // Every other first-pass error is reported as it is.
            if (node != null && changed != null && changed.Contains(node) && IsLengthFacet(e))
            {
                lengthFailed.Add(node);
                return;
            }
            found.Add((node, e.Message));
        });
        if (checkedCopy != null)
        {
            var (textInSingleUnits, origins) = checkedCopy.Value;
            textInSingleUnits.Validate(schemas, (sender, e) =>
            {
                if (e.Severity != XmlSeverityType.Error || sender is not XObject node ||
                    !origins.TryGetValue(node, out var original))
                    return;
                // Length errors of the copy are reported against the original node, with its own
                // value in the message; so are the other schema errors of a node whose length
                // check failed in the first pass.
                if (!IsLengthFacet(e) && (!lengthFailed.Contains(original) || e.Exception?.InnerException is not XmlSchemaException))
                    return;
                // The copy's value holds lone high surrogates, so the message is rewritten to show
                // the document's own value.
                found.Add((original, Restore(e.Message, (XObject)sender, ValueOf(original))));
            });
        }

        // Found errors keep document order. With 73 errors, the first 50 are listed and a notice
        // reads "23 more".
        var violations = found.Take(MaxReported)
            .Select(f => new EInvoiceRuleViolation(Rule, EInvoiceSeverity.Fatal,
                f.Message + " (at " + PathOf(f.Node) + ")")).ToList();
        if (found.Count > MaxReported)
            violations.Add(new EInvoiceRuleViolation(Rule, EInvoiceSeverity.Fatal,
                $"{found.Count - MaxReported} more schema violation(s) are not listed."));
        return violations;
    }

    /// <summary>
    /// A copy of the document, with each character outside the BMP in its text and attribute
    /// values written as a single UTF-16 unit, and the map from the copy's changed nodes to the
    /// document's; or null when there is no such character in the document.
    /// </summary>
    internal static (XDocument TextInSingleUnits, Dictionary<XObject, XObject> Origins)? CodePoints(XDocument document)
    {
        // Both text nodes and attribute values are scanned, so that a document without surrogates
        // skips the copy.
        if (!document.DescendantNodes().OfType<XText>().Any(t => HasSurrogate(t.Value)) &&
            !document.Descendants().Attributes().Any(a => HasSurrogate(a.Value)))
            return null;

        var copy = new XDocument(document);
        var origins = new Dictionary<XObject, XObject>();
        // The copy has the same elements in the same order, so walking both Descendants sequences
        // in step pairs each copied element with its original.
        using var original = document.Descendants().GetEnumerator();
        foreach (var element in copy.Descendants())
        {
            original.MoveNext();
            var unchanged = original.Current;
            // Attributes are paired by position, which the copy keeps.
            foreach (var (attribute, unchangedAttribute) in element.Attributes().Zip(unchanged.Attributes()))
                if (HasSurrogate(attribute.Value))
                {
                    origins[attribute] = unchangedAttribute;
                    attribute.Value = OneUnitPerCharacter(attribute.Value);
                }
            // The element, not the text node, is mapped, since the validator reports simple
            // content against its element. Only direct text children count; a descendant's text is
            // mapped with that descendant.
            var inElement = false;
            foreach (var text in element.Nodes().OfType<XText>())
                if (HasSurrogate(text.Value))
                {
                    text.Value = OneUnitPerCharacter(text.Value);
                    inElement = true;
                }
            if (inElement)
                origins[element] = unchanged;
        }
        return (copy, origins);
    }

    /// <summary>
    /// Only attributes and elements reach this: they are the only values stored in the origins map.
    /// </summary>
    static string? ValueOf(XObject node) => node is XAttribute a ? a.Value : ((XElement)node).Value;

    /// <summary>
    /// The message with the copy's value replaced by the original one.
    /// </summary>
    /// <remarks>
    /// The value is looked for as it is and, failing that, with its white space collapsed.
    /// </remarks>
    internal static string Restore(string message, XObject node, string? original)
    {
        var shown = ValueOf(node);
        // ReplaceFirst returns null when the quoted value is absent. The search then retries with
        // white space collapsed: "a  b\n" becomes "a b". If both fail, the message stays as it is.
        return ReplaceFirst(message, "'" + shown + "'", "'" + original + "'")
            ?? ReplaceFirst(message, "'" + Collapse(shown!) + "'", "'" + Collapse(original!) + "'")
            ?? message;
    }

    static string? ReplaceFirst(string message, string quoted, string replacement)
    {
        var index = message.IndexOf(quoted, StringComparison.Ordinal);
        return index < 0 ? null : message[..index] + replacement + message[(index + quoted.Length)..];
    }

    static string Collapse(string value) => string.Join(' ', value.Split([' ', '\t', '\r', '\n'],
        StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// True for any surrogate unit, paired or lone.
    /// </summary>
    static bool HasSurrogate(string? value) => value is not null && value.AsSpan().IndexOfAnyInRange('\ud800', '\udfff') >= 0;

    /// <summary>
    /// The value with each surrogate pair written as its high surrogate alone, so that each
    /// character counts as one UTF-16 unit.
    /// </summary>
    internal static string OneUnitPerCharacter(string value)
    {
        // A letter followed by one surrogate pair is 3 units and becomes 2. A lone surrogate is
        // kept as it is.
        var result = new System.Text.StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            result.Append(value[i]);
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                i++;
        }
        return result.ToString();
    }

    /// <summary>
    /// Whether the error is one of the messages .NET writes for the length, minLength and
    /// maxLength facets.
    /// </summary>
    internal static bool IsLengthFacet(ValidationEventArgs e) =>
        e.Exception?.InnerException is XmlSchemaException exception &&
        LengthFacetMessages.Value.Contains(exception.Message);

    /// <summary>
    /// The facet messages depend on the runtime and its resource language, so they are collected
    /// from the running runtime instead of being written here.
    /// </summary>
    static readonly Lazy<HashSet<string>> LengthFacetMessages = new(() =>
    {
        var probe = new XmlSchemaSet();
        using (var reader = XmlReader.Create(new StringReader("""
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
              <xs:element name="r">
                <xs:complexType>
                  <xs:sequence>
                    <xs:element name="a"><xs:simpleType><xs:restriction base="xs:string"><xs:length value="1"/></xs:restriction></xs:simpleType></xs:element>
                    <xs:element name="b"><xs:simpleType><xs:restriction base="xs:string"><xs:minLength value="2"/></xs:restriction></xs:simpleType></xs:element>
                    <xs:element name="c"><xs:simpleType><xs:restriction base="xs:string"><xs:maxLength value="0"/></xs:restriction></xs:simpleType></xs:element>
                  </xs:sequence>
                </xs:complexType>
              </xs:element>
            </xs:schema>
            """)))
            probe.Add(null, reader);
        var messages = new HashSet<string>(StringComparer.Ordinal);
        // Each element breaks its facet once: a has 2 characters against length 1, b has 1 against
        // minLength 2, c has 1 against maxLength 0.
        XDocument.Parse("<r><a>xx</a><b>x</b><c>x</c></r>").Validate(
            probe, (_, e) => { if (e.Exception?.InnerException is XmlSchemaException exception) messages.Add(exception.Message); });
        return messages;
    });

    /// <summary>
    /// The release of CrossIndustryInvoice a document with the guideline ID follows.
    /// </summary>
    internal static string CiiVersionOf(string? guidelineId, EInvoiceProfileRegistry? profiles = null)
    {
        // A ZUGFeRD 2.0 guideline ID means the D16B release.
        var guideline = guidelineId?.Trim() ?? string.Empty;
        // This test comes before the registry, so a 2.0 guideline ID means D16B whatever profile
        // it resolves to.
        if (guideline.Contains("urn:zugferd.de:2p0:", StringComparison.OrdinalIgnoreCase))
            return CiiD16B;
        // Otherwise the release is the CII syntax version of the profile the guideline ID
        // resolves to without a warning; D22B when there is none.
        var resolved = (profiles ?? EInvoiceProfileRegistry.Default).Resolve(guideline);
        // A profile resolved with a warning does not decide the release; the method then falls
        // back to D22B.
        if (resolved.Profile is { } profile && resolved.Warning == null)
            foreach (var syntax in profile.Syntaxes)
                if (syntax.Syntax == EInvoiceSyntax.Cii)
                    return string.Equals(syntax.Version.Trim(), CiiD16B, StringComparison.OrdinalIgnoreCase)
                        ? CiiD16B : CiiD22B;
        return CiiD22B;
    }

    /// <summary>
    /// The key of the embedded schema set a CrossIndustryInvoice with the guideline ID is checked against: the
    /// Factur-X set its profile names, "cii" for the D16B release, or null for the D22B release.
    /// </summary>
    internal static string? CiiSetOf(string? guidelineId, EInvoiceProfileRegistry? profiles)
    {
        var resolved = (profiles ?? EInvoiceProfileRegistry.Default).Resolve(guidelineId?.Trim() ?? string.Empty);
        // Only a profile resolved without a warning decides the set, as it decides the release.
        if (resolved.Profile is { } profile && resolved.Warning == null)
            foreach (var set in profile.SchemaSets)
                if (set.StartsWith("fx-", StringComparison.Ordinal))
                    return set;
        return CiiVersionOf(guidelineId, profiles) == CiiD16B ? "cii" : null;
    }

    /// <summary>
    /// The key of ebInterface's embedded schema set for a document in the namespace, or null when
    /// it is not one of them.
    /// </summary>
    internal static string? EbInterfaceSetOf(string? ns) => ns switch
    {
        "http://www.ebinterface.at/schema/4p3/" => "ebi43",
        "http://www.ebinterface.at/schema/5p0/" => "ebi50",
        "http://www.ebinterface.at/schema/6p0/" => "ebi60",
        "http://www.ebinterface.at/schema/6p1/" => "ebi61",
        _ => null,
    };

    /// <summary>
    /// The schema set of a CrossIndustryInvoice, chosen by its guideline ID.
    /// </summary>
    private static Lazy<XmlSchemaSet> CiiSchemas(XElement root, EInvoiceProfileRegistry? profiles)
    {
        const string CiiRam = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        var guidelineId = root.Element(XName.Get("ExchangedDocumentContext", CiiNamespace))
            ?.Element(XName.Get("GuidelineSpecifiedDocumentContextParameter", CiiRam))
            ?.Element(XName.Get("ID", CiiRam))?.Value;
        // Any key not listed here, including null, selects the D22B set.
        return CiiSetOf(guidelineId, profiles) switch
        {
            "fx-minimum" => FacturXMinimum,
            "fx-basicwl" => FacturXBasicWL,
            "fx-basic" => FacturXBasic,
            "fx-en16931" => FacturXEn16931,
            "fx-extended" => FacturXExtended,
            "cii" => Cii,
            _ => CiiD22BSchemas,
        };
    }

    /// <summary>
    /// A Factur-X set, named by its profile, loaded from the profile's schema file.
    /// </summary>
    private static Lazy<XmlSchemaSet> FacturX(string profile, string fileProfile) => new(() =>
        Load("fx-" + profile, "Factur-X_1.08_" + fileProfile + ".xsd"));

    /// <summary>
    /// Schemas added to a set ahead of its roots, read with DTD processing on, when the set
    /// embeds them.
    /// </summary>
    private static readonly string[] InternalSubsetSchemas =
    [
        "UBL-xmldsig-core-schema-2.1.xsd",
    ];

    // Each schema set is compiled once per process, on first use.
    private static readonly Lazy<XmlSchemaSet> Cii = new(() => Load("cii", "CrossIndustryInvoice_100pD16B.xsd"));
    private static readonly Lazy<XmlSchemaSet> CiiD22BSchemas = new(() => Load("cii-d22b", "CrossIndustryInvoice_100pD22B.xsd"));

    /// <summary>
    /// Both UBL sets read from the "ubl" resources but are compiled as separate sets.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> Ubl = new(() => Load("ubl", "UBL-Invoice-2.1.xsd", "UBL-CreditNote-2.1.xsd"));
    private static readonly Lazy<XmlSchemaSet> UblApplicationResponse = new(() => Load("ubl", "UBL-ApplicationResponse-2.1.xsd"));

    private static readonly Lazy<XmlSchemaSet> FacturXMinimum = FacturX("minimum", "MINIMUM");
    private static readonly Lazy<XmlSchemaSet> FacturXBasicWL = FacturX("basicwl", "BASICWL");
    private static readonly Lazy<XmlSchemaSet> FacturXBasic = FacturX("basic", "BASIC");
    private static readonly Lazy<XmlSchemaSet> FacturXEn16931 = FacturX("en16931", "EN16931");
    private static readonly Lazy<XmlSchemaSet> FacturXExtended = new(() => Load("fx-extended", "FACTUR-X_EXTENDED.xsd"));

    /// <summary>
    /// The stub is added before the 4.3 root, which refers to it.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> EbInterface43 = new(() => Load("ebi43", "xmldsig-signature-stub.xsd", "ebinterface-4.3.xsd"));
    private static readonly Lazy<XmlSchemaSet> EbInterface50 = new(() => Load("ebi50", "ebinterface-5.0.xsd"));
    private static readonly Lazy<XmlSchemaSet> EbInterface60 = new(() => Load("ebi60", "ebinterface-6.0.xsd"));
    private static readonly Lazy<XmlSchemaSet> EbInterface61 = new(() => Load("ebi61", "ebinterface-6.1.xsd"));

    private static readonly Lazy<XmlSchemaSet> KsefFa3 = new(() => Load("ksef-fa3", "schemat.xsd"));

    /// <summary>
    /// The path of a node, made of the local names of its elements, each with its position among
    /// same-named siblings when there are several, and <c>@name</c> for an attribute.
    /// </summary>
    internal static string PathOf(XObject? node)
    {
        var attribute = node as XAttribute;
        var element = attribute?.Parent ?? node as XElement;
        // A null node, or one that is neither an element nor an attribute with a parent, is shown
        // as the root path.
        if (element == null)
            return "/";
        var steps = new List<string>();
        for (var current = element; current != null; current = current.Parent)
        {
            var step = current.Name.LocalName;
            var parent = current.Parent;
            if (parent != null)
            {
                var name = current.Name;
                var position = 1;
                var count = 0;
                // Only siblings with the same name, namespace included, are counted. The third of
                // three Line elements gives "Line[3]"; a single one gets no index.
                foreach (var sibling in parent.Elements(name))
                {
                    count++;
                    if (ReferenceEquals(sibling, current))
                        position = count;
                }
                if (count > 1)
                    step += $"[{position}]";
            }
            steps.Add(step);
        }
        // The steps were collected from the node up to the root.
        steps.Reverse();
        var path = new System.Text.StringBuilder();
        foreach (var step in steps)
            path.Append('/').Append(step);
        if (attribute != null)
            path.Append("/@").Append(attribute.Name.LocalName);
        return path.ToString();
    }

    private static XmlSchemaSet Load(string set, params string[] roots)
    {
        var xsds = new XmlSchemaSet { XmlResolver = new EmbeddedSchemaResolver(set) };
        // The internal subset needs DTD parsing. A null resolver fetches no external entity, and
        // entity expansion is capped at 1024 characters.
        var internalSubset = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersFromEntities = 1024 };
        foreach (var subset in InternalSubsetSchemas)
        {
            using var stream = EmbeddedSchemaResolver.Open(set, subset);
            // A set that does not embed this schema simply skips it.
            if (stream == null)
                continue;
            using var reader = XmlReader.Create(stream, internalSubset, EmbeddedSchemaResolver.UriOf(set, subset).AbsoluteUri);
            xsds.Add(null, reader);
        }
        // Root schemas are read with DTDs refused.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        foreach (var xsd in roots)
        {
            using var stream = EmbeddedSchemaResolver.Open(set, xsd)
                ?? throw new InvalidOperationException("The e-invoice schema " + xsd + " is not embedded in the assembly.");
            using var reader = XmlReader.Create(stream, settings, EmbeddedSchemaResolver.UriOf(set, xsd).AbsoluteUri);
            xsds.Add(null, reader);
        }
        // Only errors throw; warnings are ignored. Lazy caches the exception, so a set that fails
        // to compile fails the same way on every later use.
        xsds.ValidationEventHandler += (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
                throw new InvalidOperationException("The embedded e-invoice schemas do not compile: " + e.Message, e.Exception);
        };
        xsds.Compile();
        return xsds;
    }

    /// <summary>
    /// Supplies the schemas' references to one another from the embedded resources.
    /// </summary>
    /// <remarks>
    /// Known external schema locations are mapped to their embedded copies by
    /// <see cref="Aliases"/>; the addresses are never contacted.
    /// </remarks>
    private sealed class EmbeddedSchemaResolver(string set) : XmlResolver
    {
        private string udi = set;
        /// <summary>
        /// The host is the set key, so GetEntity serves a file only from the set that asked for it.
        /// </summary>
        public static Uri UriOf(string set, string file) => new($"{Scheme}://{set}/{file}");

        /// <summary>
        /// Aliases match the schemaLocation text exactly. Any other reference resolves against its
        /// base URI, so relative includes stay within the set.
        /// </summary>
        public override Uri? ResolveUri(Uri? baseUri, string? relativeUri) =>
            relativeUri != null && Aliases.TryGetValue(relativeUri, out var alias)
                ? UriOf(udi, alias)
                : base.ResolveUri(baseUri, relativeUri);

        /// <summary>
        /// An embedded schema, decompressed.
        /// </summary>
        /// <returns>A <see cref="MemoryStream"/> positioned at its beginning, or null when the
        /// schema is not embedded.</returns>
        public static MemoryStream? Open(string set, string file)
        {
            // The resource name is the prefix, the set key, the file name and ".gz".
            using var compressed = typeof(EInvoiceSchemas).Assembly.GetManifestResourceStream(ResourcePrefix + set + "." + file + ".gz");
            if (compressed == null)
                return null;
            using var deflate = new GZipStream(compressed, CompressionMode.Decompress);
            var schema = new MemoryStream();
            deflate.CopyTo(schema);
            // Reset so the reader starts at the beginning of the decompressed schema.
            schema.Position = 0;
            return schema;
        }

        private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
        {
            ["UBL-XAdESv132-2.1.xsd"]
                = "1913201-XAdES01903v132.xsd",
            ["UBL-XAdESv141-2.1.xsd"]
                = "1913201-XAdES01903v141.xsd",
            ["http://www.w3.org/TR/2008/REC-xmldsig-core-20080610/xmldsig-core-schema.xsd"]
                = "UBL-xmldsig-core-schema-2.1.xsd",
            ["https://forge.etsi.org/rep/esi/x19_13201_XAdES/raw/v1.3.1/1913201-XAdES01903v132.xsd"]
                = "1913201-XAdES01903v132.xsd",
        };
        private const string Scheme = "garrarix-schema";

        public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            ArgumentNullException.ThrowIfNull(absoluteUri);
            // Only the resolver's own scheme with its set as host, or http(s) to the one listed
            // host, is served. Only the last path segment chooses the file.
            if ((absoluteUri.Scheme == Scheme
                    ? string.Equals(absoluteUri.Host, udi, StringComparison.OrdinalIgnoreCase)
                    : absoluteUri.Scheme is "http" or "https" && string.Equals(absoluteUri.Host, "crd.gov.pl", StringComparison.OrdinalIgnoreCase))
                && (ofObjectToReturn == null || ofObjectToReturn == typeof(Stream) || ofObjectToReturn == typeof(object))
                && Open(udi, absoluteUri.Segments[^1]) is { } file)
                return file;
            // Everything else fails here, so no reference ever reaches the network or the file
            // system.
            throw new FileNotFoundException($"The e-invoice schema {absoluteUri} is not embedded.");
        }
    }
}

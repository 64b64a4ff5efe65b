/*
 * Reads an e-invoice XML body into an EInvoiceXmlDocument. The XML is first loaded into a tree by
 * a hand-written loop that enforces the depth, node and size limits. The root element then decides
 * whether the ebInterface, CII or UBL reader runs. After the base read, Read resolves the profile
 * against a registry and adds warnings, unread terms, the applicable rule sets and XML rule
 * violations to the result through `with` copies. The CII and UBL readers share the Child,
 * Children and Text helpers; while an EXTENDED CII document is read, these record every element
 * they reach in a thread-static set, which ReadCiiTracked later compares with the tree to list the
 * elements the model left unread.
 */
using Garrarix.Pdf.Document;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads an e-invoice XML body (CII, UBL or ebInterface) into a <see cref="EInvoiceXmlDocument"/>. A well-formed
/// XML document that is not a recognised e-invoice is an error.
/// </summary>
internal static class EInvoiceXmlReader
{
    // Namespace declarations are attributes in this namespace; they are not copied into the rebuilt tree.
    private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

    // A guideline declaring the XRechnung extension suspends some EN 16931 rules.
    private const string XRechnungExtension = "#conformant#urn:xeinkauf.de:kosit:extension:xrechnung";

    /// <summary>
    /// Elements the CII reader consumed, recorded while a tracked read runs. Thread-static, so
    /// concurrent reads do not share one.
    /// </summary>
    [ThreadStatic]
    private static HashSet<XElement>? _consumed;

    // Caps how many unread elements are named one by one.
    private const int MaxGenericUnreadElements = 100;

    // Starts the summary entry for the unread elements beyond the cap.
    private const string MoreUnreadElements = "and ";

    // No DTDs, no external resolution, and a cap on the document size.
    private static XmlReaderSettings Settings(long maxCharacters, bool keepTrivia = false) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = maxCharacters,
        IgnoreComments = !keepTrivia,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = !keepTrivia,
    };

    // The settings for the default options, built once.
    private static readonly XmlReaderSettings Secure = Settings(EInvoiceReadOptions.Default.MaxCharacters);

    /// <summary>Wraps the bytes without copying them when they are backed by an array.</summary>
    public static MemoryStream OpenRead(ReadOnlyMemory<byte> xml)
        => MemoryMarshal.TryGetArray(xml, out var segment) && segment.Array is { } array
            ? new MemoryStream(array, segment.Offset, segment.Count, writable: false)
            : new MemoryStream(xml.ToArray(), writable: false);

    /// <summary>
    /// Loads the XML, then branches on the root element. An ebInterface root is read by its own
    /// reader and returns early with only schema violations and a profile definition added, so none
    /// of the warnings, unread terms or XML rule checks below run for it. Any other root must be a
    /// CII or UBL invoice or credit note, or EInvoiceFormatException is thrown. The rest of the
    /// method resolves the profile, gathers diagnostics and returns a single `with` copy of the
    /// parsed document.
    /// </summary>
    public static EInvoiceXmlDocument Read(Stream xml, EInvoiceReadOptions? options = null)
    {
        // LoadDocument applies the size, depth and node limits from options and turns malformed
        // XML into EInvoiceFormatException, so the code below always works on a fully built tree.
        var document = LoadDocument(xml, options);
        // Root is null when the loader added no element to the document.
        var root = document.Root ?? throw new EInvoiceFormatException("The e-invoice XML has no root element.");

        // The ebInterface check runs first, so such a root never reaches the CII and UBL switch
        // below.
        if (EbInterfaceReader.IsEbInterface(root))
        {
            // The ebInterface result gets schema violations checked against the caller's registry.
            // Its profile definition is the registry entry for the id of the parsed profile,
            // looked up in the caller's registry or the default one; it is null when the document
            // states no profile or the registry has no entry for it.
            var ebParsed = EbInterfaceReader.Read(root);
            return ebParsed with
            {
                SchemaViolations = EInvoiceSchemas.Validate(document, options?.Profiles),
                ProfileDefinition = ebParsed.Profile is { } ebProfile
                    && (options?.Profiles ?? EInvoiceProfileRegistry.Default).TryGet(EInvoiceProfileRegistry.IdOf(ebProfile), out var ebDefinition)
                        ? ebDefinition
                        : null,
            };
        }

        // Filled only by ReadCiiTracked, and only for a CrossIndustryInvoice whose guideline is
        // EXTENDED; it stays empty for every other root.
        var unconsumed = new List<EInvoiceTermLoss>();
        // CrossIndustryInvoice is read with element tracking, while CrossIndustryDocument is read
        // as the older CII layout with zugferd1 set and no tracking. The UBL roots match on both
        // local name and exact namespace, so an Invoice element in any other namespace falls
        // through to the error case.
        var parsed = root.Name.LocalName switch
        {
            "CrossIndustryInvoice" => ReadCiiTracked(root, unconsumed),
            "CrossIndustryDocument" => ReadCii(root, zugferd1: true),
            "Invoice" when root.Name.NamespaceName == "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" => ReadUbl(root, credit: false),
            "CreditNote" when root.Name.NamespaceName == "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2" => ReadUbl(root, credit: true),
            _ => throw new EInvoiceFormatException($"The root element {root.Name} is not a CII, UBL or ebInterface invoice."),
        };

        // The registry passed in the options takes precedence; without one, the default registry
        // resolves the guideline.
        var profiles = options?.Profiles ?? EInvoiceProfileRegistry.Default;
        // The match carries a profile definition, which may be null, and an optional warning text
        // that is later placed first among the warnings.
        var match = profiles.Resolve(parsed.GuidelineId);
        // A match on the extended-ctc-fr definition is kept only when the guideline is exactly
        // that identifier (trimmed, compared case-insensitively) or France.HasFrenchContent finds
        // French content in the invoice. Otherwise, if the registry holds a definition for the
        // Extended profile, that definition replaces it.
        if (match.Profile?.Id == "extended-ctc-fr"
            && !string.Equals(parsed.GuidelineId?.Trim(), "urn:cen.eu:en16931:2017#conformant#urn.cpro.gouv.fr:1p0:extended-ctc-fr", StringComparison.OrdinalIgnoreCase)
            && !France.HasFrenchContent(parsed.Invoice)
            && profiles.TryGet(EInvoiceProfileRegistry.IdOf(EInvoiceProfile.Extended), out var extendedDefinition))
        {
            // The `with` copy swaps only the definition, so any warning from the original match is
            // kept.
            match = match with { Profile = extendedDefinition };
        }

        // A resolved definition names the base profile the document is read as.
        EInvoiceProfile? profile = match.Profile is { } resolved ? resolved.BaseProfile : parsed.Profile;
        // The profile differs when a registry definition maps the guideline to another base
        // profile. The standard is then derived again so that Profile and Standard agree;
        // StandardOf keeps Zugferd1 whatever the new profile is.
        if (profile != parsed.Profile)
        {
            parsed = parsed with { Profile = profile, Standard = StandardOf(parsed, profile) };
        }

        // Diagnose works from the syntax and the guideline as written, not from the resolved
        // profile, so a profile override does not change these warnings.
        var (warnings, uncheckedRules, unread) = Diagnose(root, parsed.Syntax, parsed.GuidelineId);

        // Entries exist only after an EXTENDED CII read that found elements the reader did not
        // consume.
        if (unconsumed.Count > 0)
        {
            // Each per-element description begins with the prefixed element name followed by a
            // space, for example "ram:Foo (at ...)". The holders are therefore the distinct
            // element names. The final "and N more" entry is filtered out because its first word
            // is not a name.
            var holders = unconsumed
                .Where(loss => !loss.Description.StartsWith(MoreUnreadElements, StringComparison.Ordinal))
                .Select(loss => loss.Description[..loss.Description.IndexOf(' ', StringComparison.Ordinal)])
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // When the 100-element cap was passed, the last entry is the "and …" summary and the
            // list ends " and more". Otherwise, with 13 distinct names, the first 10 are listed
            // followed by " and 3 more"; with 10 or fewer names nothing is appended. Note that "
            // and more" wins even when more than 10 names were found.
            var elided = unconsumed.Count > holders.Count && unconsumed[^1].Description.StartsWith(MoreUnreadElements, StringComparison.Ordinal) ? " and more" : holders.Count > 10 ? " and " + (holders.Count - 10).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty;
            // One warning sums up every unconsumed element, while each one is also added to the
            // unread terms with its lines[i] holder.
            warnings = [.. warnings, "Elements of EXTENDED that the model does not hold were not read: " + string.Join(", ", holders.Take(10)) + elided + "."];
            unread = [.. unread, .. unconsumed];
        }

        if (match.Warning is not null)
        {
            // The profile match warning goes ahead of every diagnostic warning.
            warnings = [match.Warning, .. warnings];
        }

        // Without a resolved definition, the definition registered for the parsed base profile is
        // used, if the registry has one. This definition decides below whether the French and
        // Romanian checks apply.
        var profileDefinition = match.Profile
            ?? (profile is { } baseProfile && profiles.TryGet(EInvoiceProfileRegistry.IdOf(baseProfile), out var baseDefinition) ? baseDefinition : null);

        // Runs after the profile adjustment, so the required-term check follows the resolved base
        // profile rather than the one the guideline first gave.
        var requiredTerms = RequiredTerms.Check(root, parsed.Syntax, parsed.Profile);

        // Copied into a local so that the deferred lambda below closes over only the root and this
        // value.
        var syntax = parsed.Syntax;
        // The France XML check runs right away only for a French definition, whose violations go
        // into XmlViolations. Otherwise it runs when FranceXmlCheck.Value is first read from the
        // result, and at most once.
        var franceXmlCheck = new Lazy<IReadOnlyList<EInvoiceRuleViolation>>(() => FranceXmlRules.Check(root, syntax));

        // The document counts as French only when the definition's Country is "FR" in any case; a
        // null definition is never French.
        var french = string.Equals(profileDefinition?.Country, "FR", StringComparison.OrdinalIgnoreCase);
        // The rule names start from the identifier rules only when RequiredTerms.ChecksIdentifiers
        // holds. Each block below builds a new set instead of adding to this one, so
        // RequiredTerms.IdentifierRules itself is never modified.
        IReadOnlySet<string> applicableNames = RequiredTerms.ChecksIdentifiers(root, parsed.Syntax) ? RequiredTerms.IdentifierRules : new HashSet<string>();
        if (french)
        {
            applicableNames = new HashSet<string>([.. applicableNames, .. FranceXmlRules.Rules], StringComparer.Ordinal);
        }

        // The CII reference rules need both CiiReferenceRules.Applies and a profile level of at
        // least 3. A document without a profile is given the level of EN16931.
        var ciiReferences = CiiReferenceRules.Applies(root, parsed.Syntax) && EInvoiceProfiles.Level(parsed.Profile ?? EInvoiceProfile.EN16931) >= 3;
        if (ciiReferences)
        {
            applicableNames = new HashSet<string>([.. applicableNames, .. CiiReferenceRules.Rules], StringComparer.Ordinal);
        }

        // The Romanian XML rules apply only when the definition lists the "ro-cius" rule pack
        // (case-insensitive) and RomaniaRules.ChecksXml accepts the tree.
        var romanian = profileDefinition is not null
            && profileDefinition.RulePacks.Contains("ro-cius", StringComparer.OrdinalIgnoreCase)
            && RomaniaRules.ChecksXml(root, parsed.Syntax);
        if (romanian)
        {
            applicableNames = new HashSet<string>([.. applicableNames, .. RomaniaRules.XmlRules], StringComparer.Ordinal);
        }

        // When the invoice model already yields self-billing identifiers there is nothing to
        // report. Otherwise the XML is checked for them. The resulting diagnostics are used only
        // in the Peppol branch below.
        IReadOnlyList<EInvoiceRuleViolation> selfBillingAccountDiagnostics = PeppolRules.SelfBillingIdentifiers(parsed.Invoice) is not null
            ? []
            : PeppolRules.SelfBillingIdentifiers(root);

        // Collects every XML rule violation, not only Peppol ones. The CII reference and Romanian
        // findings are appended after the Peppol checks.
        IReadOnlyList<EInvoiceRuleViolation> peppolNotices;
        // Each Peppol check runs only when the parsed profile is Peppol, in this order: document
        // type, self-billing identifiers, empty elements, cardinality.
        if (parsed.Profile != EInvoiceProfile.Peppol)
        {
            peppolNotices = [];
        }
        else
        {
            var peppol = new List<EInvoiceRuleViolation>();
            peppol.AddRange(PeppolRules.DocumentType(root));
            peppol.AddRange(selfBillingAccountDiagnostics);
            peppol.AddRange(PeppolRules.EmptyElements(root));
            peppol.AddRange(PeppolCardinalityRules.Check(root));
            peppolNotices = [.. peppol];
        }

        // Added only when the reference rules were put into applicableNames above, so XmlRules and
        // XmlViolations stay in step.
        if (ciiReferences)
        {
            peppolNotices = [.. peppolNotices, .. CiiReferenceRules.Check(root)];
        }

        // The same pairing holds here: Romanian findings appear only when the Romanian rule names
        // were added.
        if (romanian)
        {
            peppolNotices = [.. peppolNotices, .. RomaniaRules.CheckXml(root)];
        }

        // XmlRules lists the rule names the XML checks covered, and XmlViolations holds their
        // findings, with the French ones added eagerly for a French definition. Schema violations
        // are checked here against the resolved registry.
        var result = parsed with
        {
            ProfileDefinition = profileDefinition,
            ProfileWarning = match.Warning,
            Warnings = warnings,
            UncheckedRules = uncheckedRules,
            UnreadTerms = unread,
            XmlRules = applicableNames,
            SchemaViolations = EInvoiceSchemas.Validate(document, profiles),
            XmlChecks = requiredTerms,
            XmlViolations = !french ? peppolNotices : [.. peppolNotices, .. franceXmlCheck.Value],
            FranceXmlCheck = franceXmlCheck,
        };
        return result;
    }

    /// <summary>
    /// Zugferd1 is kept whatever the profile is. Otherwise XRechnung and Peppol map to their own
    /// standard, and any other or null profile gives FacturX for CII or En16931 for UBL.
    /// </summary>
    private static EInvoiceStandard StandardOf(EInvoiceXmlDocument parsed, EInvoiceProfile? profile)
        => parsed.Standard switch
        {
            EInvoiceStandard.Zugferd1 => EInvoiceStandard.Zugferd1,
            _ => profile switch
            {
                EInvoiceProfile.XRechnung => EInvoiceStandard.XRechnung,
                EInvoiceProfile.Peppol => EInvoiceStandard.Peppol,
                _ => parsed.Syntax != EInvoiceSyntax.Cii ? EInvoiceStandard.En16931 : EInvoiceStandard.FacturX,
            },
        };

    /// <summary>
    /// Parses the XML into an <see cref="XDocument"/> in one pass over the stream, within the
    /// limits of <paramref name="options"/>.
    /// </summary>
    public static XDocument LoadDocument(Stream xml, EInvoiceReadOptions? options = null)
        => LoadDocument(xml, options, null);

    /// <summary>
    /// As <see cref="LoadDocument(Stream, EInvoiceReadOptions)"/>, reporting each node of the
    /// document to <paramref name="observe"/> as it is read.
    /// </summary>
    public static XDocument LoadDocument(Stream xml, EInvoiceReadOptions? options, Action<XmlReader>? observe)
    {
        // A null options value means the defaults, including MaxCharacters, MaxDepth and MaxNodes.
        options ??= EInvoiceReadOptions.Default;
        // Load's own EInvoiceFormatException for depth or node overflow passes through unless
        // MalformedXml.Is selects it.
        try
        {
            // An observer gets fresh settings that keep comments and whitespace so that it sees
            // those nodes too. Without one, the default character limit reuses the cached Secure
            // settings, and any other limit builds new settings with the same restrictions.
            var settings = observe is not null ? Settings(options.MaxCharacters, keepTrivia: true )
                : options.MaxCharacters == EInvoiceReadOptions.Default.MaxCharacters ? Secure : Settings(options.MaxCharacters);
            // The reader is disposed when the method returns; Load has read the whole stream by
            // then.
            using var reader = XmlReader.Create(xml, settings);
            return Load(reader, options, observe);
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            // The message of the XmlException form is appended, and the original exception is kept
            // as the inner exception.
            throw new EInvoiceFormatException("The e-invoice XML is not well-formed: " + MalformedXml.AsXmlException(ex).Message, ex);
        }
    }

    /// <summary>
    /// Builds the tree one node at a time, so the depth and node caps stop the read as soon as they
    /// are crossed. Elements, non-xmlns attributes, and non-empty text, CDATA and significant
    /// whitespace are kept. Comments, processing instructions and insignificant whitespace are
    /// never added, even when the observer sees them. CDATA becomes plain text.
    /// </summary>
    private static XDocument Load(XmlReader reader, EInvoiceReadOptions options, Action<XmlReader>? observe)
    {
        var maxDepth = options.MaxDepth;
        var maxNodes = options.MaxNodes;

        // current is the container that new nodes are added to: the document at first, then the
        // element still open.
        var document = new XDocument();
        XContainer current = document;
        // Counts elements, every attribute including namespace declarations, and non-empty text
        // nodes against maxNodes.
        var nodes = 0;

        while (reader.Read())
        {
            // The observer sees each node before it is handled, including nodes that are dropped
            // below.
            observe?.Invoke(reader);
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // The root sits at reader depth 0, so with a maxDepth of 3 the depths 0, 1 and
                    // 2 are accepted and the first element at depth 3 throws.
                    if (reader.Depth >= maxDepth)
                    {
                        throw new EInvoiceFormatException(string.Create(CultureInfo.InvariantCulture, $"The e-invoice XML nests elements deeper than {maxDepth} levels."));
                    }

                    // The name carries the namespace URI itself, so the tree needs no namespace
                    // declaration attributes; the source prefixes are not kept.
                    var element = new XElement(XNamespace.Get(reader.NamespaceURI) + reader.LocalName);
                    // Read before the attribute walk moves the reader off the element node.
                    var empty = reader.IsEmptyElement;
                    nodes++;
                    if (reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            // Namespace declarations count here as well, even though they are not
                            // copied.
                            nodes++;
                            // Namespace declarations are skipped, since the element names already
                            // carry their namespaces.
                            if (reader.NamespaceURI != XmlnsNamespace)
                            {
                                element.Add(new XAttribute(XNamespace.Get(reader.NamespaceURI) + reader.LocalName, reader.Value));
                            }
                        }
                        while (reader.MoveToNextAttribute());
                        // Returns the reader to the element node so that the next Read continues
                        // after it.
                        reader.MoveToElement();
                    }

                    // Checked once the element and all its attributes are counted. With maxNodes
                    // 10, an element arriving at node 9 with two attributes reaches 11 and throws.
                    if (nodes > maxNodes)
                    {
                        throw new EInvoiceFormatException(string.Create(CultureInfo.InvariantCulture, $"The e-invoice XML has more than {maxNodes} elements, attributes and text nodes."));
                    }

                    current.Add(element);
                    // A self-closing element produces no EndElement node, so entering it would
                    // leave later siblings nested inside it.
                    if (!empty)
                    {
                        current = element;
                    }

                    break;
                case XmlNodeType.EndElement:
                    // A root element has a null Parent, so closing it returns to the document.
                    current = (XContainer?)current.Parent ?? document;
                    break;
                // The length guard applies to all three node kinds; a zero-length value is neither
                // counted nor added.
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace when reader.Value.Length != 0:
                    // Counted before it is added, so the node that would exceed maxNodes is never
                    // added.
                    if (++nodes > maxNodes)
                    {
                        throw new EInvoiceFormatException(string.Create(CultureInfo.InvariantCulture, $"The e-invoice XML has more than {maxNodes} elements, attributes and text nodes."));
                    }

                    current.Add(new XText(reader.Value));
                    break;
            }
        }

        return document;
    }

    /// <summary>
    /// Warning texts, the rules the document's guideline suspends, and the terms that were not read.
    /// </summary>
    private static (IReadOnlyList<string> Warnings, IReadOnlySet<string> UncheckedRules, IReadOnlyList<EInvoiceTermLoss> Unread) Diagnose(XElement root, EInvoiceSyntax syntax, string? guideline)
    {
        // Each check below may add one warning; ignored collects the rule ids that this guideline
        // suspends.
        var warnings = new List<string>();
        var ignored = new HashSet<string>(StringComparer.Ordinal);

        // Only an exact, case-sensitive substring match on the extension marker suspends these six
        // rules.
        if (guideline?.Contains(XRechnungExtension, StringComparison.Ordinal) == true)
        {
            ignored.UnionWith(["BR-CO-16", "BR-CL-24", "BR-CL-25", "BR-CL-10", "BR-CL-11", "BR-CL-26"]);
        }

        var cii = syntax == EInvoiceSyntax.Cii;
        // In CII every CategoryCode element anywhere in the tree is checked. In UBL only an ID
        // whose parent is TaxCategory or ClassifiedTaxCategory is checked. Each unknown value is
        // listed once, in document order, and a blank value is shown as "(empty)". Category reads
        // these same values as StandardRate.
        var categories = (cii
                ? root.Descendants().Where(e => e.Name.LocalName == "CategoryCode")
                : root.Descendants().Where(e => e is { Name.LocalName: "ID" } && e.Parent?.Name.LocalName is "TaxCategory" or "ClassifiedTaxCategory"))
            .Select(e => e.Value.Trim())
            .Where(l => !VatCategories.TryParse(l, out _))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (categories.Count > 0)
        {
            warnings.Add("Unknown VAT category code(s) " + string.Join(", ", categories.Select(u => u.Length == 0 ? "(empty)" : u)) + " were read as S (standard rate).");
        }

        // CII looks under both header element names, while UBL picks the type code element by the
        // root name.
        var typeText = cii
            ? Text(Child(root, "ExchangedDocument", "HeaderExchangedDocument"), "TypeCode")
            : Text(root, root.Name.LocalName == "CreditNote" ? "CreditNoteTypeCode" : "InvoiceTypeCode");
        // Matches Int, which returns 0 for missing or non-numeric text, so the warning states the
        // value that was actually read.
        if (!int.TryParse(typeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            warnings.Add("The invoice type code (BT-3) is " + (typeText is null ? "missing" : "not a number (" + typeText + ")") + "; it was read as 0.");
        }

        // A charge on an item price is not an EN 16931 term: it is not read, and the net price
        // is kept as stated.
        var chargeOnItemPrice = root.Descendants()
            .Where(e => cii ? e.Name.LocalName == "AppliedTradeAllowanceCharge" : e.Name.LocalName == "AllowanceCharge" && e.Parent?.Name.LocalName == "Price")
            .Any(e => string.Equals(cii ? Text(Child(e, "ChargeIndicator"), "Indicator") : Text(e, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase));
        // In CII any AppliedTradeAllowanceCharge in the tree counts, wherever it sits; in UBL only
        // an AllowanceCharge directly under Price counts. Only a ChargeIndicator of "true" in any
        // case makes it a charge. The line readers take only the non-charge entries, as the price
        // discount.
        if (chargeOnItemPrice)
        {
            warnings.Add("A charge on an item price is not an EN 16931 term and was not read; the net price (BT-146) is read as stated.");
        }

        // The known unread line terms are looked up only in CII. This runs after tracking has
        // ended, so these lookups record nothing.
        var unread = cii ? UnreadLineTerms(root) : [];
        if (unread.Count > 0)
        {
            // The summaries follow the order of UnreadLineTermKinds, and each kind found on any
            // line appears once.
            var summaries = UnreadLineTermKinds.Where(k => unread.Any(u => u.Term == k.Term)).Select(k => k.Summary);
            warnings.Add("Line terms of EXTENDED (such as EXTENDED-CTC-FR) that the model does not hold were not read: " + string.Join("; ", summaries) + ".");
        }

        // An EXTENDED UBL line holds one preceding invoice reference; further ones are reported.
        if (!cii && IsExtended(guideline))
        {
            // The surplus references go both into a warning, which lists each distinct lines[i]
            // once, and into the unread terms.
            var surplus = FurtherPrecedingInvoices(root);
            if (surplus is { Count: > 0 })
            {
                warnings.Add("A line holds one preceding invoice reference (EXT-FR-FE-136); further references of " + string.Join(", ", surplus.Select(f => f.Path).Distinct(StringComparer.Ordinal)) + " were not read.");
                unread = [.. unread, .. surplus];
            }
        }

        return (warnings, ignored, unread);
    }

    /// <summary>Further preceding invoice references of the UBL document's lines.</summary>
    private static List<EInvoiceTermLoss> FurtherPrecedingInvoices(XElement root)
    {
        // Walks the lines in the same way as UblExtendedLine, so the references reported here are
        // exactly those that reader skips.
        var surplus = new List<EInvoiceTermLoss>();
        // Trimmed so that it compares equal to a trimmed reference ID, as UblExtendedLine also
        // trims the number.
        var number = Text(root, "ID")?.Trim() ?? string.Empty;
        var index = 0;
        foreach (var line in Children(root, root.Name.LocalName == "CreditNote" ? "CreditNoteLine" : "InvoiceLine"))
        {
            var references = Children(line, "BillingReference").ToList();
            // The line's own reference is the one whose ID equals the invoice number; failing
            // that, it is the first reference with a DocumentStatusCode. It is excluded, because
            // UblExtendedLine reads it as the parent line and subtype rather than as a preceding
            // invoice.
            var own = references.FirstOrDefault(r => string.Equals(Text(Child(r, "InvoiceDocumentReference"), "ID"), number, StringComparison.Ordinal))
                ?? references.FirstOrDefault(r => Text(Child(r, "InvoiceDocumentReference"), "DocumentStatusCode") is not null);
            // Skip(1) leaves out the first remaining reference, which UblExtendedLine reads as the
            // line's preceding invoice. With references A (own), B and C, B is read and only C is
            // reported.
            foreach (var reference in references.Where(r => !ReferenceEquals(r, own)).Select(r => Child(r, "InvoiceDocumentReference")).Where(r => r is not null).Skip(1))
            {
                // The reported ID may be empty when the reference states none.
                var ordinal = Text(reference, "ID") ?? string.Empty;
                surplus.Add(new EInvoiceTermLoss("EXT-FR-FE-136", "lines[" + index.ToString(CultureInfo.InvariantCulture) + "]", "A further preceding invoice reference of the line (" + ordinal + "); the model holds one per line, the first."));
            }

            // Incremented for every line, with or without references, so lines[i] is the line's
            // position among the invoice or credit note lines.
            index++;
        }

        return surplus;
    }

    /// <summary>
    /// EXTENDED's line-level terms the model does not hold, located at <c>lines[i]</c>.
    /// </summary>
    private static List<EInvoiceTermLoss> UnreadLineTerms(XElement root)
    {
        // Each line is tested against each known kind, so one line can add several losses, one per
        // kind found.
        var losses = new List<EInvoiceTermLoss>();
        var transaction = Child(root, "SupplyChainTradeTransaction", "SpecifiedSupplyChainTradeTransaction");
        var index = 0;
        foreach (var item in Children(transaction, "IncludedSupplyChainTradeLineItem"))
        {
            foreach (var kind in UnreadLineTermKinds)
            {
                // The path is followed one child at a time from the line item. Child on a null
                // parent returns null, so a missing step leaves element null.
                var element = item;
                foreach (var name in kind.Path)
                {
                    element = Child(element, name);
                }

                if (element is not null)
                {
                    // Only presence is recorded; the element's value is not read.
                    losses.Add(new EInvoiceTermLoss(kind.Term, "lines[" + index.ToString(CultureInfo.InvariantCulture) + "]", kind.Description));
                }
            }

            // The ordinal counts every line item, so it matches the lines[i] used by
            // ReadCiiTracked.
            index++;
        }

        return losses;
    }

    /// <summary>
    /// A CII document read with unconsumed-element tracking when its guideline is EXTENDED: every
    /// element under a consumed parent that the reader did not consume is listed with its path.
    /// </summary>
    private static EInvoiceXmlDocument ReadCiiTracked(XElement root, List<EInvoiceTermLoss> unconsumed)
    {
        // The guideline is looked up under the newer element names only; the older layout never
        // reaches this method.
        var guideline = Text(Child(Child(root, "ExchangedDocumentContext"), "GuidelineSpecifiedDocumentContextParameter"), "ID");
        // A CII guideline that is not EXTENDED is read without tracking and reports no unconsumed
        // elements.
        if (!IsExtended(guideline))
        {
            return ReadCii(root, zugferd1: false);
        }

        // Elements are compared by reference, so two elements with equal content stay distinct.
        var consumed = new HashSet<XElement>(ReferenceEqualityComparer.Instance);
        // Child and Children add to this set while ReadCii runs, so an element counts as consumed
        // once any lookup reaches it, even if only to test that it exists.
        _consumed = consumed;
        EInvoiceXmlDocument document;
        try
        {
            document = ReadCii(root, zugferd1: false);
        }
        finally
        {
            // Cleared even when ReadCii throws, so later reads and lookups on this thread record
            // nothing.
            _consumed = null;
        }

        // Child never returns the root, so it is added here to let its direct children be checked.
        consumed.Add(root);

        // The lines of the transaction, so that an unread element is located at lines[i].
        var transaction = Child(root, "SupplyChainTradeTransaction");
        var lines = new Dictionary<XElement, int>(ReferenceEqualityComparer.Instance);
        foreach (var item in Children(transaction, "IncludedSupplyChainTradeLineItem"))
        {
            // Each line item maps to its position among the transaction's line items, so that
            // unread elements can be placed at lines[i].
            lines[item] = lines.Count;
        }

        // The header tax values per settlement, read once.
        var headerTaxes = new Dictionary<XElement, HeaderTaxValues>(ReferenceEqualityComparer.Instance);
        var extra = 0;
        // Descendants come in document order, so the entries follow the order of the XML.
        foreach (var element in root.Descendants())
        {
            // Children is lazy and only records what is enumerated. A lookup that stops at the
            // first match, or a Child call that returns only the first element of a name, leaves
            // later siblings unconsumed, and they are reported here.
            if (consumed.Contains(element))
            {
                continue;
            }

            var parent = element.Parent;
            // Only the topmost unread element under a consumed parent is reported. Its own
            // descendants have an unconsumed parent and are skipped, so each unread subtree yields
            // one entry.
            if (parent is null || !consumed.Contains(parent))
            {
                continue;
            }

            // Known unread line terms are reported by Diagnose with their own summary, so they are
            // not listed twice.
            if (IsKnownUnreadLineTerm(element))
            {
                continue;
            }

            // Elements that only repeat a value the model holds are not losses.
            if (IsHeldElsewhere(element, headerTaxes))
            {
                continue;
            }

            // Elements beyond the cap are still counted but not listed, so the closing summary can
            // state how many were left out.
            if (++extra > MaxGenericUnreadElements)
            {
                continue;
            }

            var holder = string.Empty;
            // The nearest line-item ancestor names the holder. An element outside every line keeps
            // an empty holder.
            for (var ancestor = parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                if (lines.TryGetValue(ancestor, out var ordinal))
                {
                    holder = "lines[" + ordinal.ToString(CultureInfo.InvariantCulture) + "]";
                    break;
                }
            }

            // The description must begin with the prefixed name and a space, because Read takes
            // its first word as the element name for the warning.
            unconsumed.Add(new EInvoiceTermLoss("-", holder, Prefixed(element) + " (at " + XmlPath(element) + ") is an EXTENDED element that the model does not hold, so the reader did not read it."));
        }

        // With 130 unread elements, 100 are listed and a final entry reads "and 30 more …".
        if (extra > MaxGenericUnreadElements)
        {
            var more = (extra - MaxGenericUnreadElements).ToString(CultureInfo.InvariantCulture);
            // The "and " prefix is what Read uses to tell this entry apart from the per-element
            // ones.
            unconsumed.Add(new EInvoiceTermLoss("-", string.Empty, MoreUnreadElements + more + " more EXTENDED elements that the model does not hold, so the reader did not read them."));
        }

        return document;
    }

    /// <summary>
    /// Matches any guideline containing ":extended" in any case, so the extended-ctc-fr identifier
    /// in Read counts as EXTENDED too.
    /// </summary>
    private static bool IsExtended(string? guideline)
        => guideline is not null && guideline.Contains(":extended", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an unconsumed element repeats a value the model already holds (the VAT type code,
    /// the first header tax's due date code or tax point date, or the net price's basis quantity);
    /// such an element is not a term the reader left unread.
    /// </summary>
    private static bool IsHeldElsewhere(XElement element, Dictionary<XElement, HeaderTaxValues> headerTaxes)
    {
        // Only called for an element whose parent is consumed, so the parent is never null here.
        var parent = element.Parent!;
        switch (element.Name.LocalName)
        {
            // A line or header tax type code counts as held only when it is exactly "VAT".
            case "TypeCode" when parent.Name.LocalName == "ApplicableTradeTax":
                return string.Equals(element.Value.Trim(), "VAT", StringComparison.Ordinal);
            // Only the first non-null due date code among the header taxes is held. A second
            // header tax that repeats it is not a loss, while one with a different code is
            // reported.
            case "DueDateTypeCode" when parent.Name.LocalName == "ApplicableTradeTax" && parent.Parent?.Name.LocalName == "ApplicableHeaderTradeSettlement":
                {
                    var held = element.Value.Trim();
                    var header = FirstHeaderTaxValues(parent.Parent, headerTaxes);
                    return string.Equals(held, header.DueDateTypeCode, StringComparison.Ordinal);
                }

            // Compared as dates, so the same day written in the yyyyMMdd and yyyy-MM-dd forms
            // still matches. An unparsable tax point date is always reported.
            case "TaxPointDate" when parent.Name.LocalName == "ApplicableTradeTax" && parent.Parent?.Name.LocalName == "ApplicableHeaderTradeSettlement":
                {
                    if (Date(element) is { } date)
                    {
                        var held = date;
                        var header = FirstHeaderTaxValues(parent.Parent, headerTaxes);
                        return header.TaxPointDate is { } held0 && held == held0;
                    }

                    return false;
                }

            // A gross price basis quantity counts as held only when both its trimmed value and its
            // unitCode equal those of the net price's basis quantity; a missing unitCode on both
            // sides also matches.
            case "BasisQuantity" when parent.Name.LocalName == "GrossPriceProductTradePrice":
                var net = Child(Child(parent.Parent, "NetPriceProductTradePrice"), "BasisQuantity");
                return net is not null && string.Equals(element.Value.Trim(), net.Value.Trim(), StringComparison.Ordinal) && string.Equals((string?)element.Attribute("unitCode"), (string?)net.Attribute("unitCode"), StringComparison.Ordinal);
            default:
                return false;
        }
    }

    /// <summary>
    /// Cached per settlement element, so each settlement's taxes are scanned once. The picks mirror
    /// ReadCii: the first non-null due date code and the first parsable tax point date.
    /// </summary>
    private static HeaderTaxValues FirstHeaderTaxValues(XElement settlement, Dictionary<XElement, HeaderTaxValues> headerTaxes)
    {
        if (!headerTaxes.TryGetValue(settlement, out var values))
        {
            var taxes = Children(settlement, "ApplicableTradeTax").ToList();
            values = new HeaderTaxValues(taxes.Select(t => Text(t, "DueDateTypeCode")).FirstOrDefault(c => c is not null), taxes.Select(t => Date(Child(t, "TaxPointDate"))).FirstOrDefault(d => d.HasValue));
            headerTaxes[settlement] = values;
        }

        return values;
    }

    /// <summary>
    /// A kind matches when the element and its ancestors spell the kind's path from its last step
    /// back to its first, and the element above that first step is a line item. For the path [A,
    /// B], an element B under A under IncludedSupplyChainTradeLineItem matches.
    /// </summary>
    private static bool IsKnownUnreadLineTerm(XElement element)
    {
        foreach (var kind in UnreadLineTermKinds)
        {
            var element0 = element;
            var match = true;
            for (var index = kind.Path.Length - 1; index >= 0 && match; index--)
            {
                match = element0?.Name.LocalName == kind.Path[index];
                // A path longer than the chain of ancestors leaves element0 null, so the match
                // fails.
                element0 = element0?.Parent;
            }

            if (match && element0?.Name.LocalName == "IncludedSupplyChainTradeLineItem")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The four CII namespaces are given their usual prefixes; any other namespace gives the bare
    /// local name.
    /// </summary>
    private static string Prefixed(XElement element)
        => (element.Name.NamespaceName switch
        {
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100" => "ram:",
            "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" => "rsm:",
            "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100" => "udt:",
            "urn:un:unece:uncefact:data:standard:QualifiedDataType:100" => "qdt:",
            _ => string.Empty,
        }) + element.Name.LocalName;

    /// <summary>
    /// Only local names are used. The root is left out because the loop stops at the element with
    /// no parent, so root/Transaction/Item gives "Transaction/Item".
    /// </summary>
    private static string XmlPath(XElement element)
    {
        var names = new List<string>();
        for (var current = element; current.Parent is not null; current = current.Parent)
        {
            names.Add(current.Name.LocalName);
        }

        names.Reverse();
        return string.Join<string>('/', names);
    }

    /// <summary>
    /// Each lookup names both the newer and the older CII element, so one method reads both
    /// layouts; zugferd1 affects only the standard. Missing elements never throw: Child and Text
    /// return null, Decimal returns 0, and Int returns 0.
    /// </summary>
    private static EInvoiceXmlDocument ReadCii(XElement root, bool zugferd1)
    {
        var context = Child(root, "ExchangedDocumentContext", "SpecifiedExchangedDocumentContext");
        var guideline = Text(Child(context, "GuidelineSpecifiedDocumentContextParameter"), "ID");

        var header = Child(root, "ExchangedDocument", "HeaderExchangedDocument");
        var transaction = Child(root, "SupplyChainTradeTransaction", "SpecifiedSupplyChainTradeTransaction");
        var agreement = Child(transaction, "ApplicableHeaderTradeAgreement", "ApplicableSupplyChainTradeAgreement");
        var delivery = Child(transaction, "ApplicableHeaderTradeDelivery", "ApplicableSupplyChainTradeDelivery");
        var settlement = Child(transaction, "ApplicableHeaderTradeSettlement", "ApplicableSupplyChainTradeSettlement");
        var summation = Child(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation", "SpecifiedTradeSettlementMonetarySummation");

        // A document without an invoice currency is read as EUR.
        var currency = Text(settlement, "InvoiceCurrencyCode") ?? "EUR";

        var means = Children(settlement, "SpecifiedTradeSettlementPaymentMeans").ToList();
        var paymentTerms = Child(settlement, "SpecifiedTradePaymentTerms");
        PaymentInstructions? payment = null;
        // Payment instructions exist only when at least one payment means is stated. The first one
        // supplies the code, text, card and debtor account.
        if (means.Count > 0)
        {
            var mean = means[0];
            var directDebit = Child(mean, "PayerPartyDebtorFinancialAccount");
            // The debtor IBAN, mandate and creditor reference together decide whether a direct
            // debit is created.
            var debtorIban = Text(directDebit, "IBANID");
            var debtorBic = Text(Child(mean, "PayerSpecifiedDebtorFinancialInstitution"), "BICID");
            var mandate = Text(paymentTerms, "DirectDebitMandateID");
            var creditor = Text(settlement, "CreditorReferenceID");

            // CII carries the remittance information on the settlement's PaymentReference.
            var card = Child(mean, "ApplicableTradeSettlementFinancialCard");
            // A missing or non-numeric TypeCode is cast from 0.
            payment = new PaymentInstructions((PaymentMeansCode)Int(Text(mean, "TypeCode")))
            {
                MeansText = Text(mean, "Information"),
                Card = card is null ? null : new PaymentCard(Text(card, "ID") ?? string.Empty, Text(card, "CardholderName")),
                RemittanceInformation = Text(settlement, "PaymentReference"),
                CreditTransfers = [.. means.Select(m => (Account: Child(m, "PayeePartyCreditorFinancialAccount"), Bic: Child(m, "PayeeSpecifiedCreditorFinancialInstitution"))).Where(m => m.Account is not null).Select(m => new CreditTransfer(Text(m.Account, "IBANID", "ProprietaryID") ?? string.Empty, Text(m.Account, "AccountName"), Text(m.Bic, "BICID")))],
                DirectDebit = debtorIban is null && mandate is null && creditor is null ? null : new DirectDebit(mandate, creditor, debtorIban)
                {
                    DebitedAccountName = Text(directDebit, "AccountName"),
                    DebtorServiceProviderId = debtorBic,
                },
            };
        }

        // The header taxes feed the VAT breakdown as well as the tax point date and its code.
        var taxes = Children(settlement, "ApplicableTradeTax").ToList();
        var taxCurrency = Text(settlement, "TaxCurrencyCode");
        var documents = Children(agreement, "AdditionalReferencedDocument").ToList();

        // Returns the first additional document whose TypeCode text equals the given code exactly.
        XElement? DocumentOfType(string typeCode) => documents.FirstOrDefault(d => Text(d, "TypeCode") == typeCode);

        // Only the first type-130 document becomes the invoiced object.
        var invoiced = DocumentOfType("130");
        var shipTo = Child(delivery, "ShipToTradeParty");
        var payee = Child(settlement, "PayeeTradeParty");
        var representative = Child(agreement, "SellerTaxRepresentativeTradeParty");
        // The rate is read from RateApplicablePercent, or else from ApplicablePercent, and stays
        // null when neither is present. A missing basis or calculated amount reads as 0.
        var breakdown = taxes.Select(t => new VatBreakdown(Category(Text(t, "CategoryCode")), NullableDecimal(Text(t, "RateApplicablePercent", "ApplicablePercent")), Decimal(Text(t, "BasisAmount")), Decimal(Text(t, "CalculatedAmount")), Text(t, "ExemptionReason"), Text(t, "ExemptionReasonCode"))).ToList();

        // VatTotalInTaxCurrency is set only when a tax currency differs from the invoice currency,
        // while the stated tax total uses InCurrency in the invoice currency. An unparsable issue
        // date becomes the default DateOnly.
        var invoice = new Invoice
        {
            Number = Text(header, "ID") ?? string.Empty,
            IssueDate = Date(Child(header, "IssueDateTime")) ?? default,
            TypeCode = (InvoiceTypeCode)Int(Text(header, "TypeCode")),
            Currency = currency,
            TaxCurrency = taxCurrency,
            VatTotalInTaxCurrency = taxCurrency is not null && taxCurrency != currency ? NullableDecimal(Children(summation, "TaxTotalAmount").FirstOrDefault(a => (string?)a.Attribute("currencyID") == taxCurrency)?.Value) : null,
            TaxPointDate = taxes.Select(t => Date(Child(t, "TaxPointDate"))).FirstOrDefault(d => d.HasValue),
            TaxPointDateCode = TaxPointCodes.FromCii(taxes.Select(t => Text(t, "DueDateTypeCode")).FirstOrDefault(c => c is not null)),
            Notes = [.. Children(header, "IncludedNote").Select(n => new InvoiceNote(Text(n, "Content") ?? string.Empty, Text(n, "SubjectCode")))],
            BusinessProcess = Text(Child(context, "BusinessProcessSpecifiedDocumentContextParameter"), "ID"),
            SpecificationId = guideline,
            BuyerReference = Text(agreement, "BuyerReference"),
            Seller = CiiParty(Child(agreement, "SellerTradeParty")),
            Buyer = CiiParty(Child(agreement, "BuyerTradeParty")),
            SellerTaxRepresentative = representative is null ? null : new TaxRepresentative(Text(representative, "Name") ?? string.Empty, Children(representative, "SpecifiedTaxRegistration").Select(r => Child(r, "ID")).FirstOrDefault(r => (string?)r?.Attribute("schemeID") == "VA")?.Value.Trim() ?? string.Empty, CiiAddress(Child(representative, "PostalTradeAddress"))),
            Payee = payee is null ? null : new Payee(Text(payee, "Name") ?? string.Empty)
            {
                Identifier = CiiIdentifier(payee),
                LegalRegistrationId = Identifier(Child(Child(payee, "SpecifiedLegalOrganization"), "ID")),
            },
            DeliverTo = CiiDeliverTo(shipTo),
            SalesOrderReference = Text(Child(agreement, "SellerOrderReferencedDocument"), "IssuerAssignedID"),
            DespatchAdviceReference = Text(Child(delivery, "DespatchAdviceReferencedDocument"), "IssuerAssignedID"),
            ReceivingAdviceReference = Text(Child(delivery, "ReceivingAdviceReferencedDocument"), "IssuerAssignedID"),
            TenderOrLotReference = Text(DocumentOfType("50"), "IssuerAssignedID"),
            InvoicedObject = invoiced is null ? null : new ObjectIdentifier(Text(invoiced, "IssuerAssignedID") ?? string.Empty, Text(invoiced, "ReferenceTypeCode")),

            // Only documents of type 916 are supporting documents.
            SupportingDocuments = [.. documents.Where(d => Text(d, "TypeCode") == "916").Select(CiiSupportingDocument)],
            PurchaseOrderReference = Text(Child(agreement, "BuyerOrderReferencedDocument"), "IssuerAssignedID", "ID"),
            ContractReference = Text(Child(agreement, "ContractReferencedDocument"), "IssuerAssignedID", "ID"),
            ProjectReference = Text(Child(agreement, "SpecifiedProcuringProject"), "ID"),
            DeliveryDate = Date(Child(Child(delivery, "ActualDeliverySupplyChainEvent"), "OccurrenceDateTime")),
            Period = CiiPeriod(Child(settlement, "BillingSpecifiedPeriod")),
            Payment = payment,
            PaymentTerms = Terms(Child(paymentTerms, "Description")),
            DueDate = Date(Child(paymentTerms, "DueDateDateTime")),
            AllowancesAndCharges = [.. Children(settlement, "SpecifiedTradeAllowanceCharge").Select(CiiAllowanceCharge)],
            PrecedingInvoices = [.. Children(settlement, "InvoiceReferencedDocument").Select(r => new PrecedingInvoice(Text(r, "IssuerAssignedID") ?? string.Empty, Date(Child(r, "FormattedIssueDateTime"))))],
            BuyerAccountingReference = Text(Child(settlement, "ReceivableSpecifiedTradeAccountingAccount"), "ID"),
            PrepaidAmount = Decimal(Text(summation, "TotalPrepaidAmount")),
            RoundingAmount = Decimal(Text(summation, "RoundingAmount")),
            FinancialAdjustments = [.. Children(settlement, "SpecifiedFinancialAdjustment").Select(a => new FinancialAdjustment(Text(a, "Reason") ?? string.Empty, Decimal(Text(a, "ActualAmount"))))],
            Lines = [.. Children(transaction, "IncludedSupplyChainTradeLineItem").Select(l => CiiLine(l, currency, taxCurrency))],
            StatedVatBreakdown = breakdown,
            StatedTotals = new InvoiceTotals(
                Decimal(Text(summation, "LineTotalAmount")),
                Decimal(Text(summation, "AllowanceTotalAmount")),
                Decimal(Text(summation, "ChargeTotalAmount")),
                Decimal(Text(summation, "TaxBasisTotalAmount")),
                Decimal(InCurrency(Children(summation, "TaxTotalAmount"), currency)),
                Decimal(Text(summation, "GrandTotalAmount")),
                Decimal(Text(summation, "TotalPrepaidAmount")),
                Decimal(Text(summation, "RoundingAmount")),
                Decimal(Text(summation, "DuePayableAmount")))
        };

        // The 2026 terms are layered onto the finished invoice with a `with` copy and are read
        // only for that edition.
        if (EInvoiceProfiles.EditionOf(guideline) == En16931Edition.V2026)
        {
            invoice = CiiEdition2026(invoice, header, agreement, delivery, settlement, transaction, documents);
        }

        // An unknown guideline leaves the profile null, and the standard then falls to FacturX.
        var profile = EInvoiceProfiles.TryParse(guideline, out var p) ? p : (EInvoiceProfile?)null;
        var standard = zugferd1 ? EInvoiceStandard.Zugferd1 : profile switch
        {
            EInvoiceProfile.XRechnung => EInvoiceStandard.XRechnung,
            EInvoiceProfile.Peppol => EInvoiceStandard.Peppol,
            _ => EInvoiceStandard.FacturX,
        };

        return new EInvoiceXmlDocument(invoice, EInvoiceSyntax.Cii, standard, profile, guideline);
    }

    /// <summary>The terms of the 2026 edition over the CII tree.</summary>
    private static Invoice CiiEdition2026(Invoice invoice, XElement? document, XElement? agreement, XElement? delivery, XElement? settlement, XElement? transaction, List<XElement> documents)
    {
        // Despatch and receiving advice references come from the delivery's additional documents,
        // by type code 351 and 632 respectively.
        var deliveryDocuments = Children(delivery, "AdditionalReferencedDocument").ToList();
        // Built from the same children, in the same order, as PrecedingInvoices in ReadCii, so
        // index i pairs each type code with its reference.
        var precedingTypes = Children(settlement, "InvoiceReferencedDocument").Select(r => PrecedingType(Text(r, "TypeCode"))).ToList();
        // Listed in the same order as ReadCii's Lines, so index i pairs each model line with its
        // XML item.
        var items = Children(transaction, "IncludedSupplyChainTradeLineItem").ToList();

        // The issue time is the time part of a format-204 issue date time.
        var issueDateTime = Child(Child(document, "IssueDateTime"), "DateTimeString");
        var issueText = issueDateTime?.Value.Trim() ?? string.Empty;
        // Requires exactly 14 characters and format 204. The last six characters are parsed as
        // HHmmss, so a value ending in "103000" gives 10:30:00. Anything else leaves the issue
        // time null.
        TimeOnly? issueTime = issueText.Length == 14
            && (string?)issueDateTime!.Attribute("format") == "204"
            && TimeOnly.TryParseExact(issueText.AsSpan(8), "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? time
                : null;
        var exchange = Child(settlement, "TaxApplicableTradeCurrencyExchange");
        var terms = Children(settlement, "SpecifiedTradePaymentTerms").ToList();
        // The first payment terms element already supplied PaymentTerms in ReadCii and is left out
        // of the additional terms.
        var first = terms.FirstOrDefault();
        // Cash discounts and late interests are read from every terms element, the first included.
        // Additional payment terms need a Description and neither discount nor penalty terms.
        return invoice with
        {
            Edition = En16931Edition.V2026,
            IssueTime = issueTime,
            TaxCurrencyExchangeRate = NullableDecimal(Text(exchange, "ConversionRate")),
            AdditionalPurchaseOrderReferences = [.. documents.Where(d => Text(d, "TypeCode") == "220").Select(d => Text(d, "IssuerAssignedID") ?? string.Empty)],
            AdditionalBuyerReferences = [.. Children(agreement, "Reference").Select(r => r.Value.Trim())],
            AdditionalDespatchAdviceReferences = [.. deliveryDocuments.Where(d => Text(d, "TypeCode") == "351").Select(d => Text(d, "IssuerAssignedID") ?? string.Empty)],
            AdditionalReceivingAdviceReferences = [.. deliveryDocuments.Where(d => Text(d, "TypeCode") == "632").Select(d => Text(d, "IssuerAssignedID") ?? string.Empty)],
            ThirdPartyCharges = [.. Children(settlement, "SpecifiedLogisticsServiceCharge").Select(c => new ThirdPartyCharge(Decimal(Text(c, "AppliedAmount")), Text(c, "Description")))],
            PrecedingInvoices = [.. invoice.PrecedingInvoices.Select((r, i) => i < precedingTypes.Count ? r with { TypeCode = precedingTypes[i] } : r)],
            Lines = [.. invoice.Lines.Select((l, i) =>
            {
                // A line without a matching item gets a null delivery, so its line-level delivery
                // party and date become null.
                var delivery0 = i < items.Count ? Child(items[i], "SpecifiedLineTradeDelivery") : null;
                return l with
                {
                    DeliverTo = CiiDeliverTo(Child(delivery0, "ShipToTradeParty")),
                    DeliveryDate = Date(Child(Child(delivery0, "ActualDeliverySupplyChainEvent"), "OccurrenceDateTime")),
                };
            })],
            AdditionalPaymentTerms = [.. terms.Where(t => !ReferenceEquals(t, first) && Child(t, "Description") is not null && Child(t, "ApplicableTradePaymentDiscountTerms") is null && Child(t, "ApplicableTradePaymentPenaltyTerms") is null).Select(t => Terms(Child(t, "Description")) ?? string.Empty)],
            CashDiscounts = [.. terms.Select(t => Child(t, "ApplicableTradePaymentDiscountTerms")).Where(d => d is not null).Select(d => new CashDiscount(Date(Child(d, "BasisDateTime")) ?? default, NullableDecimal(Text(d, "CalculationPercent")), NullableDecimal(Text(d, "ActualDiscountAmount"))))],
            LateInterests = [.. terms.Select(t => Child(t, "ApplicableTradePaymentPenaltyTerms")).Where(d => d is not null).Select(d => new LatePaymentInterest(Date(Child(d, "BasisDateTime")) ?? default, NullableDecimal(Text(d, "CalculationPercent")), NullableDecimal(Text(d, "ActualPenaltyAmount"))))],
        };
    }

    /// <summary>
    /// A missing ShipToTradeParty gives no delivery party at all.
    /// </summary>
    private static DeliveryParty? CiiDeliverTo(XElement? shipTo)
    {
        if (shipTo is null)
        {
            return null;
        }

        // The location id follows CiiIdentifier: the GlobalID with its scheme, else the plain ID.
        return new DeliveryParty
        {
            Name = Text(shipTo, "Name"),
            LocationId = CiiIdentifier(shipTo),
            Address = CiiAddress(Child(shipTo, "PostalTradeAddress")),
        };
    }

    /// <summary>
    /// A delivery element holding neither a location nor a party name gives null.
    /// </summary>
    private static DeliveryParty? UblDeliverTo(XElement? delivery)
    {
        var location = Child(delivery, "DeliveryLocation");
        var name = Text(Child(Child(delivery, "DeliveryParty"), "PartyName"), "Name");
        if (location is null && name is null)
        {
            return null;
        }

        return new DeliveryParty
        {
            Name = name,
            LocationId = Identifier(Child(location, "ID")),
            Address = UblAddress(Child(location, "Address")),
        };
    }

    /// <summary>A preceding invoice's type code, when it is a number from 1 to 999.</summary>
    internal static InvoiceTypeCode? PrecedingType(string? text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && code > 0 && code < 1000
            ? (InvoiceTypeCode)code
            : null;

    /// <summary>
    /// A CII party: its identifiers, legal registration, tax registrations (schemes VA and FC),
    /// electronic address, contact and postal address.
    /// </summary>
    private static Party CiiParty(XElement? party)
    {
        // The legal organization supplies both the trading name and the legal registration id.
        var organization = Child(party, "SpecifiedLegalOrganization");
        var globalId = Child(organization, "ID");
        var contact = Child(party, "DefinedTradeContact");
        var postal = Child(party, "PostalTradeAddress");
        var uri = Child(Child(party, "URIUniversalCommunication"), "URIID");
        // The first identifier leads and the rest become additional identifiers, as CiiIdentifiers
        // orders them.
        var (identifier, additionalIdentifiers) = CiiIdentifiers(party);
        // The contact name falls back from PersonName to DepartmentName. An electronic address
        // with no schemeID gets an empty scheme.
        return new Party
        {
            Name = Text(party, "Name") ?? string.Empty,
            Identifier = identifier,
            AdditionalIdentifiers = additionalIdentifiers,
            TradingName = Text(organization, "TradingBusinessName"),
            LegalRegistrationId = Identifier(globalId),
            AdditionalLegalInfo = Text(party, "Description"),
            VatId = SpecifiedRegistration("VA"),
            TaxNumber = SpecifiedRegistration("FC"),
            ElectronicAddress = uri is null ? null : new ElectronicAddress(uri.Value.Trim(), (string?)uri.Attribute("schemeID") ?? string.Empty),
            Contact = contact is null ? null : new Contact(Text(contact, "PersonName") ?? Text(contact, "DepartmentName"), Text(Child(contact, "TelephoneUniversalCommunication"), "CompleteNumber"), Text(Child(contact, "EmailURIUniversalCommunication"), "URIID")),
            Address = CiiAddress(postal),
        };

        // Returns the trimmed ID of the first tax registration whose schemeID is the given scheme,
        // so VA gives the VAT id and FC gives the tax number.
        string? SpecifiedRegistration(string scheme)
        {
            // Registrations without an ID are skipped through the null-conditional attribute
            // check.
            var registration = Children(party, "SpecifiedTaxRegistration").Select(r => Child(r, "ID")).FirstOrDefault(r => (string?)r?.Attribute("schemeID") == scheme);
            return registration?.Value.Trim();
        }
    }

    private static PostalAddress? CiiAddress(XElement? address)
    {
        if (address is null)
        {
            return null;
        }

        // A missing CountryID becomes an empty country code rather than a missing address.
        return new PostalAddress(Text(address, "CountryID") ?? string.Empty)
        {
            PostCode = Text(address, "PostcodeCode"),
            Line1 = Text(address, "LineOne"),
            Line2 = Text(address, "LineTwo"),
            Line3 = Text(address, "LineThree"),
            City = Text(address, "CityName"),
            CountrySubdivision = Text(address, "CountrySubDivisionName"),
        };
    }

    /// <summary>The party's <c>GlobalID</c>, else its plain <c>ID</c>.</summary>
    private static PartyIdentifier? CiiIdentifier(XElement? party)
    {
        // Unlike CiiIdentifiers, this returns a single identifier. The GlobalID wins even when its
        // value is empty, and a plain ID has no scheme.
        var globalId = Child(party, "GlobalID");
        var identifier = Text(party, "ID");
        return globalId is not null
            ? Identifier(globalId)
            : identifier is not null ? new PartyIdentifier(identifier, null) : null;
    }

    /// <summary>
    /// All the party's identifiers: the first <c>GlobalID</c> leads when there is one, followed by
    /// every plain <c>ID</c> and the further <c>GlobalID</c>s; otherwise the plain <c>ID</c>s alone.
    /// </summary>
    private static (PartyIdentifier? Identifier, IReadOnlyList<PartyIdentifier> Additional) CiiIdentifiers(XElement? party)
    {
        // Plain IDs that are empty after trimming are dropped; GlobalIDs are kept as written, with
        // their schemeID.
        var plain = Children(party, "ID").Select(e => e.Value.Trim()).Where(v => v.Length > 0).Select(v => new PartyIdentifier(v, null)).ToList();
        var global = Children(party, "GlobalID").Select(Identifier).ToList();

        if (global.Count > 0)
        {
            // With a plain ID "a" and GlobalIDs g1 and g2, the result is g1 with additional
            // identifiers [a, g2].
            return (global[0], [.. plain, .. global.Skip(1)]);
        }

        // Without a GlobalID the first plain ID leads; with neither kind, the result is null with
        // an empty list.
        return plain.Count > 0 ? (plain[0], [.. plain.Skip(1)]) : (null, []);
    }

    /// <summary>
    /// The value is trimmed but kept when empty; a missing schemeID gives a null scheme.
    /// </summary>
    private static PartyIdentifier? Identifier(XElement? element)
        => element is null ? null : new PartyIdentifier(element.Value.Trim(), (string?)element.Attribute("schemeID"));

    /// <summary>
    /// Only the attachment may throw, on content that is not valid Base64.
    /// </summary>
    private static SupportingDocument CiiSupportingDocument(XElement document)
    {
        var binary = Child(document, "AttachmentBinaryObject");
        return new SupportingDocument(Text(document, "IssuerAssignedID") ?? string.Empty)
        {
            Description = Text(document, "Name"),
            ExternalLocation = Text(document, "URIID"),
            Attachment = Attachment(binary),
        };
    }

    /// <summary>
    /// A missing binary object means no attachment; a present one is decoded in full.
    /// </summary>
    private static SupportingAttachment? Attachment(XElement? binary)
    {
        if (binary is null)
        {
            return null;
        }

        byte[] content;
        try
        {
            content = Convert.FromBase64String(binary.Value.Trim());
        }
        catch (FormatException ex)
        {
            // Invalid content fails the whole read rather than dropping the attachment.
            throw new EInvoiceFormatException("An attached supporting document (BT-125) is not valid Base64.", ex);
        }

        // A missing mimeCode or filename becomes an empty string.
        return new SupportingAttachment(content, (string?)binary.Attribute("mimeCode") ?? string.Empty, (string?)binary.Attribute("filename") ?? string.Empty);
    }

    /// <summary>
    /// A CII line. <paramref name="taxCurrency"/> is the document's tax currency, if any; the line's
    /// VAT amount in it is read when it differs from <paramref name="currency"/>.
    /// </summary>
    private static InvoiceLine CiiLine(XElement item, string currency, string? taxCurrency)
    {
        // The newer and older names are both tried for the agreement, delivery, settlement and
        // line totals.
        var lineDoc = Child(item, "AssociatedDocumentLineDocument");
        var product = Child(item, "SpecifiedTradeProduct");
        var agreement = Child(item, "SpecifiedLineTradeAgreement", "SpecifiedSupplyChainTradeAgreement");
        var net = Child(agreement, "NetPriceProductTradePrice");
        var deliveryEvent = Child(item, "SpecifiedLineTradeDelivery", "SpecifiedSupplyChainTradeDelivery");
        var quantity = Child(deliveryEvent, "BilledQuantity");
        var settlement = Child(item, "SpecifiedLineTradeSettlement", "SpecifiedSupplyChainTradeSettlement");
        var tax = Child(settlement, "ApplicableTradeTax");
        var totals = Child(settlement, "SpecifiedTradeSettlementLineMonetarySummation", "SpecifiedTradeSettlementMonetarySummation");
        var priceElement = Child(agreement, "GrossPriceProductTradePrice");
        // Price allowances whose indicator is not "true" are discounts. Charges on the price are
        // not read here; Diagnose warns about them.
        var discounts = Children(priceElement, "AppliedTradeAllowanceCharge").Where(a => !string.Equals(Text(Child(a, "ChargeIndicator"), "Indicator"), "true", StringComparison.OrdinalIgnoreCase)).ToList();

        var standardId = Child(product, "GlobalID");
        // Type-130 documents in the line settlement are the object identifiers: the first becomes
        // ObjectIdentifier and the rest are additional.
        var additionalIdentifiers = Children(settlement, "AdditionalReferencedDocument").Where(d => Text(d, "TypeCode") == "130").Select(d => new ObjectIdentifier(Text(d, "IssuerAssignedID") ?? string.Empty, Text(d, "ReferenceTypeCode"))).ToList();
        var itemSeller = Child(agreement, "ItemSellerTradeParty");
        var billingReference = Child(settlement, "InvoiceReferencedDocument");
        // The VAT amount comes from InCurrency in the invoice currency, while the tax-currency
        // amount is read only when a different tax currency is set.
        var taxableAmounts = Children(totals, "TaxTotalAmount").ToList();

        // The subtype comes from LineStatusReasonCode through LineSubtypes.FromCii.
        var status = LineSubtypes.FromCii(Text(lineDoc, "LineStatusReasonCode"));
        var manufacturer = Child(product, "ManufacturerTradeParty");
        // Only group and information lines may omit amounts.
        var woutRefsAllowed = status is InvoiceLineSubtype.Group or InvoiceLineSubtype.Information;
        // A group or information line with no net price, gross price, quantity, tax or line total
        // is read without amounts, and its VAT is then OutsideScope instead of a category read
        // from the XML.
        var WithoutAmounts = woutRefsAllowed && net is null && priceElement is null && quantity is null && tax is null && Child(totals, "LineTotalAmount") is null;
        // PriceDiscount is the sum of every discount's ActualAmount and is null when there is
        // none. A missing quantity reads as 0, and a missing unitCode becomes "C62".
        var line = new InvoiceLine
        {
            Id = Text(lineDoc, "LineID"),
            ParentLineId = Text(lineDoc, "ParentLineID"),
            StatusCode = Text(lineDoc, "LineStatusCode"),
            Subtype = status,
            WithoutAmounts = WithoutAmounts,
            Note = Text(Child(lineDoc, "IncludedNote"), "Content"),
            Name = Text(product, "Name") ?? string.Empty,
            Description = Text(product, "Description"),
            SellerItemId = Text(product, "SellerAssignedID"),
            BuyerItemId = Text(product, "BuyerAssignedID"),
            StandardItemId = standardId is null ? null : new ObjectIdentifier(standardId.Value.Trim(), (string?)standardId.Attribute("schemeID")),
            Attributes = [.. Children(product, "ApplicableProductCharacteristic").Select(c => new ItemProperty(Text(c, "Description") ?? string.Empty, Text(c, "Value") ?? string.Empty))],
            Classifications = [.. Children(product, "DesignatedProductClassification").Select(c => Child(c, "ClassCode")).Where(c => c is not null).Select(c => new ItemClassification(c!.Value.Trim(), (string?)c.Attribute("listID") ?? string.Empty, (string?)c.Attribute("listVersionID")))],
            OriginCountry = Text(Child(product, "OriginTradeCountry"), "ID"),
            Manufacturer = manufacturer is null ? null : CiiParty(manufacturer),
            ItemSeller = itemSeller is null ? null : CiiLineSeller(itemSeller),
            TaxPointDateCode = TaxPointCodes.FromCii(Text(tax, "DueDateTypeCode")),
            ObjectIdentifier = additionalIdentifiers.Count > 0 ? additionalIdentifiers[0] : null,
            AdditionalObjectIdentifiers = [.. additionalIdentifiers.Skip(1)],
            StatedVatAmount = taxableAmounts.Count != 0 ? NullableDecimal(InCurrency(taxableAmounts, currency)) : null,
            StatedVatAmountInTaxCurrency = taxCurrency is not null && taxCurrency != currency ? NullableDecimal(taxableAmounts.FirstOrDefault(a => (string?)a.Attribute("currencyID") == taxCurrency)?.Value) : null,
            StatedGrossAmount = NullableDecimal(Text(totals, "GrandTotalAmount")),
            PrecedingInvoice = billingReference is null ? null : new PrecedingInvoice(Text(billingReference, "IssuerAssignedID") ?? string.Empty, Date(Child(billingReference, "FormattedIssueDateTime"))),
            BuyerAccountingReference = Text(Child(settlement, "ReceivableSpecifiedTradeAccountingAccount"), "ID"),
            GrossPrice = NullableDecimal(Text(priceElement, "ChargeAmount")),
            PriceDiscount = discounts.Count != 0 ? discounts.Sum(d => Decimal(Text(d, "ActualAmount"))) : null,
            AllowancesAndCharges = [.. Children(settlement, "SpecifiedTradeAllowanceCharge").Select(a => new LineAllowanceCharge(string.Equals(Text(Child(a, "ChargeIndicator"), "Indicator"), "true", StringComparison.OrdinalIgnoreCase), Decimal(Text(a, "ActualAmount")))
            {
                BaseAmount = NullableDecimal(Text(a, "BasisAmount")),
                Percentage = NullableDecimal(Text(a, "CalculationPercent")),
                Reason = Text(a, "Reason"),
                ReasonCode = Text(a, "ReasonCode"),
            })],
            NetPrice = Decimal(Text(net, "ChargeAmount")),
            BaseQuantity = NullableDecimal(Text(net, "BasisQuantity")),
            Quantity = Decimal(quantity?.Value),
            UnitCode = (string?)quantity?.Attribute("unitCode") ?? "C62",
            Vat = !WithoutAmounts ? CiiVat(tax) : new VatCategory(VatCategoryCode.OutsideScope, null),
            Period = CiiPeriod(Child(settlement, "BillingSpecifiedPeriod")),
            OrderLineReference = Text(Child(agreement, "BuyerOrderReferencedDocument"), "LineID"),
            StatedNetAmount = NullableDecimal(Text(totals, "LineTotalAmount")),
        };
        // For an older-layout line the price and quantity lookups use the names listed above;
        // elements under other names stay unread.
        return line;
    }

    /// <summary>The seller of a line's item: name, identifiers, VAT number and address.</summary>
    private static InvoiceLineSeller CiiLineSeller(XElement party)
    {
        // The line seller's identifier is the leading one from CiiIdentifiers, and only the VA
        // registration becomes its VAT id.
        var organization = Child(Child(party, "SpecifiedLegalOrganization"), "ID");
        return new InvoiceLineSeller
        {
            Name = Text(party, "Name"),
            Identifier = CiiIdentifiers(party).Identifier,
            LegalRegistrationId = Identifier(organization),
            VatId = Children(party, "SpecifiedTaxRegistration").Select(r => Child(r, "ID")).FirstOrDefault(r => (string?)r?.Attribute("schemeID") == "VA")?.Value.Trim(),
            Address = CiiAddress(Child(party, "PostalTradeAddress")),
        };
    }

    /// <summary>
    /// An indicator of "true" in any case makes the entry a charge; anything else, including a
    /// missing indicator, makes it an allowance.
    /// </summary>
    private static AllowanceCharge CiiAllowanceCharge(XElement item)
    {
        var tax = Child(item, "CategoryTradeTax");
        // The VAT category comes from CategoryTradeTax through CiiVat, so an unknown code reads as
        // StandardRate.
        return new AllowanceCharge(string.Equals(Text(Child(item, "ChargeIndicator"), "Indicator"), "true", StringComparison.OrdinalIgnoreCase), Decimal(Text(item, "ActualAmount")), CiiVat(tax))
        {
            BaseAmount = NullableDecimal(Text(item, "BasisAmount")),
            Percentage = NullableDecimal(Text(item, "CalculationPercent")),
            Reason = Text(item, "Reason"),
            ReasonCode = Text(item, "ReasonCode"),
        };
    }

    /// <summary>The rate may be omitted; the reader never invents it.</summary>
    private static VatCategory CiiVat(XElement? tax) => new(Category(Text(tax, "CategoryCode")), NullableDecimal(Text(tax, "RateApplicablePercent", "ApplicablePercent")))
    {
        // Exemption reasons are read as they stand, whatever the category is.
        ExemptionReason = Text(tax, "ExemptionReason"),
        ExemptionReasonCode = Text(tax, "ExemptionReasonCode"),
    };

    /// <summary>
    /// A period element without parsable start and end dates still gives a period whose two dates
    /// are null.
    /// </summary>
    private static InvoicePeriod? CiiPeriod(XElement? period)
    {
        if (period is null)
        {
            return null;
        }

        return new InvoicePeriod(Date(Child(period, "StartDateTime")), Date(Child(period, "EndDateTime")));
    }

    /// <summary>
    /// UBL names differ between invoices and credit notes only in the type code, quantity and line
    /// elements, which credit selects. EXTENDED customizations add exemption reasons, the debited
    /// account name and the richer line reader.
    /// </summary>
    private static EInvoiceXmlDocument ReadUbl(XElement root, bool credit)
    {
        // The customization id serves as the guideline for the profile, the edition and the
        // EXTENDED test.
        var customization = Text(root, "CustomizationID");
        var currency = Text(root, "DocumentCurrencyCode") ?? "EUR";
        var extended = IsExtended(customization);

        var number = Text(root, "ID") ?? string.Empty;
        var accountingSupplier = Child(Child(root, "AccountingSupplierParty"), "Party");

        // As in CII, only the first payment means supplies the code, card, remittance information
        // and mandate; every means with a payee account adds a credit transfer.
        var means = Children(root, "PaymentMeans").ToList();
        PaymentInstructions? payment = null;
        var dueDate = IsoDate(Text(root, "DueDate"));
        if (means.Count > 0)
        {
            var mean = means[0];
            var mandate = Child(mean, "PaymentMandate");
            // The creditor reference is the seller's SEPA-scheme identification. UblParty leaves
            // it out of the party's identifiers, so it is read only here.
            var creditor = Children(accountingSupplier, "PartyIdentification").Select(p => Child(p, "ID")).FirstOrDefault(i => (string?)i?.Attribute("schemeID") == "SEPA")?.Value.Trim();
            var typeCode = Child(mean, "PaymentMeansCode");
            if (dueDate is null)
            {
                // The due date may also be written in PaymentMeans; the invoice-level value stands.
                dueDate = IsoDate(Text(mean, "PaymentDueDate"));
            }

            var card = Child(mean, "CardAccount");
            // The means text is the name attribute of the code element, not a child element.
            var instructions = new PaymentInstructions((PaymentMeansCode)Int(typeCode?.Value))
            {
                MeansText = (string?)typeCode?.Attribute("name"),
                Card = card is null ? null : new PaymentCard(Text(card, "PrimaryAccountNumberID") ?? string.Empty, Text(card, "HolderName"))
                {
                    Network = Text(card, "NetworkID") is { } network && network != "NA" ? network : null,
                },
                RemittanceInformation = Text(mean, "PaymentID"),
                CreditTransfers = [.. means.Select(m => Child(m, "PayeeFinancialAccount")).Where(a => a is not null).Select(a => new CreditTransfer(Text(a, "ID") ?? string.Empty, Text(a, "Name"), Text(Child(a, "FinancialInstitutionBranch"), "ID")))],
                DirectDebit = mandate is null && creditor is null ? null : new DirectDebit(Text(mandate, "ID"), creditor, Text(Child(mandate, "PayerFinancialAccount"), "ID"))
                {
                    // The debited account name is read only for EXTENDED documents.
                    DebitedAccountName = extended ? Text(Child(mandate, "PayerFinancialAccount"), "Name") : null,
                },
            };
            payment = instructions;
        }

        // The TaxTotal with subtotals supplies both the breakdown and the stated tax total. For
        // example, when a tax-currency TaxTotal without subtotals comes first, the later one with
        // subtotals is used.
        var statedTax = Children(root, "TaxTotal").FirstOrDefault(t => Child(t, "TaxSubtotal") is not null) ?? Child(root, "TaxTotal");
        var summation = Child(root, "LegalMonetaryTotal");

        var documents = Children(root, "AdditionalDocumentReference").ToList();
        var projectAddition = documents.FirstOrDefault(d => Text(d, "DocumentTypeCode") == "50");
        var project = Child(root, "ProjectReference");
        // ProjectReference wins; otherwise the ID of the first type-50 additional document is
        // used.
        var projectId = project is not null ? Text(project, "ID") : projectAddition is not null ? Text(projectAddition, "ID") : null;
        // Selects the ID of the first type-130 additional document; its schemeID becomes the
        // reference type.
        var invoiced = documents.Select(d => Child(d, "ID")).FirstOrDefault(i => Text(i?.Parent, "DocumentTypeCode") == "130");
        var taxCurrency = Text(root, "TaxCurrencyCode");
        var orderReference = Child(root, "OrderReference");
        var payeeParty = Child(root, "PayeeParty");
        var taxRepresentative = Child(root, "TaxRepresentativeParty");
        var delivery = Child(root, "Delivery");
        var deliveryLocation = Child(delivery, "DeliveryLocation");
        var deliveryPartyName = Text(Child(Child(delivery, "DeliveryParty"), "PartyName"), "Name");
        var period = Child(root, "InvoicePeriod");

        // Computed before the invoice is built because the supporting document filter depends on
        // it.
        var edition2026 = EInvoiceProfiles.EditionOf(customization) == En16931Edition.V2026;
        // A purchase order ID of "NA" is dropped only when a SalesOrderID is present. Delivery
        // details exist when there is a location or a party name. An unparsable issue date becomes
        // the default DateOnly.
        var invoice = new Invoice
        {
            Number = number,
            IssueDate = IsoDate(Text(root, "IssueDate")) ?? default,
            DueDate = dueDate,
            TypeCode = (InvoiceTypeCode)Int(Text(root, credit ? "CreditNoteTypeCode" : "InvoiceTypeCode")),
            Currency = currency,
            TaxCurrency = taxCurrency,
            VatTotalInTaxCurrency = taxCurrency is not null && taxCurrency != currency
                ? NullableDecimal(Children(root, "TaxTotal").Select(t => Child(t, "TaxAmount")).FirstOrDefault(a => (string?)a?.Attribute("currencyID") == taxCurrency)?.Value)
                : null,
            TaxPointDate = IsoDate(Text(root, "TaxPointDate")),
            TaxPointDateCode = TaxPointCodes.FromUbl(Text(period, "DescriptionCode")),
            Notes = [.. Children(root, "Note").Select(n => UblNote(n.Value))],
            BusinessProcess = Text(root, "ProfileID"),
            SpecificationId = customization,
            BuyerAccountingReference = Text(root, "AccountingCost"),
            BuyerReference = Text(root, "BuyerReference"),
            Period = UblPeriod(period),
            PurchaseOrderReference = Text(orderReference, "ID") is { } po && (po != "NA" || Text(orderReference, "SalesOrderID") is null) ? po : null,
            SalesOrderReference = Text(orderReference, "SalesOrderID"),
            DespatchAdviceReference = Text(Child(root, "DespatchDocumentReference"), "ID"),
            ReceivingAdviceReference = Text(Child(root, "ReceiptDocumentReference"), "ID"),
            TenderOrLotReference = Text(Child(root, "OriginatorDocumentReference"), "ID"),
            InvoicedObject = invoiced is null ? null : new ObjectIdentifier(invoiced.Value.Trim(), (string?)invoiced.Attribute("schemeID")),

            // Object identifiers (130) and project references (50) are not supporting documents,
            // nor, in the 2026 edition, purchase order (220) and buyer references.
            SupportingDocuments = [.. documents.Where(d => Text(d, "DocumentTypeCode") is not ("130" or "50") && (!edition2026 || Text(d, "DocumentTypeCode") != "220" && !IsBuyerReference(d))).Select(UblSupportingDocument)],
            Payee = payeeParty is null ? null : new Payee(Text(Child(payeeParty, "PartyName"), "Name") ?? string.Empty)
            {
                // Only the first PartyIdentification of the payee is read.
                Identifier = Identifier(Child(Child(payeeParty, "PartyIdentification"), "ID")),
                LegalRegistrationId = Identifier(Child(Child(payeeParty, "PartyLegalEntity"), "CompanyID")),
            },
            SellerTaxRepresentative = taxRepresentative is null ? null : new TaxRepresentative(Text(Child(taxRepresentative, "PartyName"), "Name") ?? string.Empty, Text(Child(taxRepresentative, "PartyTaxScheme"), "CompanyID") ?? string.Empty, UblAddress(Child(taxRepresentative, "PostalAddress"))),
            DeliverTo = deliveryLocation is null && deliveryPartyName is null ? null : new DeliveryParty
            {
                Name = deliveryPartyName,
                LocationId = Identifier(Child(deliveryLocation, "ID")),
                Address = UblAddress(Child(deliveryLocation, "Address")),
            },
            PrecedingInvoices = [.. Children(root, "BillingReference").Select(b => Child(b, "InvoiceDocumentReference")).Where(r => r is not null).Select(r => new PrecedingInvoice(Text(r, "ID") ?? string.Empty, IsoDate(Text(r, "IssueDate"))))],
            ContractReference = Text(Child(root, "ContractDocumentReference"), "ID"),
            ProjectReference = projectId,
            Seller = UblParty(accountingSupplier),
            Buyer = UblParty(Child(Child(root, "AccountingCustomerParty"), "Party")),
            DeliveryDate = IsoDate(Text(delivery, "ActualDeliveryDate")),
            Payment = payment,
            PaymentTerms = Terms(Child(Child(root, "PaymentTerms"), "Note")),
            AllowancesAndCharges = [.. Children(root, "AllowanceCharge").Select(a => UblAllowanceCharge(a, extended))],
            PrepaidAmount = Decimal(Text(summation, "PrepaidAmount")),
            RoundingAmount = Decimal(Text(summation, "PayableRoundingAmount")),
            Lines = [.. Children(root, credit ? "CreditNoteLine" : "InvoiceLine").Select(l => extended ? UblExtendedLine(l, credit, number, currency, taxCurrency) : UblLine(l, credit))],
            StatedVatBreakdown = [.. Children(statedTax, "TaxSubtotal").Select(s =>
            {
                // The rate stays null when Percent is absent, while a missing taxable or tax
                // amount reads as 0.
                var category = Child(s, "TaxCategory");
                return new VatBreakdown(Category(Text(category, "ID")), NullableDecimal(Text(category, "Percent")), Decimal(Text(s, "TaxableAmount")), Decimal(Text(s, "TaxAmount")), Text(category, "TaxExemptionReason"), Text(category, "TaxExemptionReasonCode"));
            })],
            StatedTotals = new InvoiceTotals(
                Decimal(Text(summation, "LineExtensionAmount")),
                Decimal(Text(summation, "AllowanceTotalAmount")),
                Decimal(Text(summation, "ChargeTotalAmount")),
                Decimal(Text(summation, "TaxExclusiveAmount")),
                Decimal(Text(statedTax, "TaxAmount")),
                Decimal(Text(summation, "TaxInclusiveAmount")),
                Decimal(Text(summation, "PrepaidAmount")),
                Decimal(Text(summation, "PayableRoundingAmount")),
                Decimal(Text(summation, "PayableAmount")))
        };

        // The 2026 terms are layered onto the finished invoice, as in ReadCii.
        if (edition2026)
        {
            invoice = UblEdition2026(invoice, root, documents, credit);
        }

        // A customization that is not recognised leaves the profile null and the standard En16931.
        var profile = EInvoiceProfiles.TryParse(customization, out var p) ? p : (EInvoiceProfile?)null;
        var standard = profile switch
        {
            EInvoiceProfile.XRechnung => EInvoiceStandard.XRechnung,
            EInvoiceProfile.Peppol => EInvoiceStandard.Peppol,
            _ => EInvoiceStandard.En16931,
        };
        return new EInvoiceXmlDocument(invoice, EInvoiceSyntax.Ubl, standard, profile, customization);
    }

    /// <summary>The terms of the 2026 edition over the UBL tree.</summary>
    private static Invoice UblEdition2026(Invoice invoice, XElement root, List<XElement> additional, bool credit)
    {
        // The issue time is read from its first eight characters; an invalid time reads as absent.
        var time = Text(root, "IssueTime");
        // A value such as 10:30:00Z is cut to 10:30:00 before parsing; a shorter value is parsed
        // as it stands.
        var issueTime = time is null
            ? (TimeOnly?)null
            : TimeOnly.TryParseExact(time.Length > 8 ? time[..8] : time, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                ? t
                : null;

        // Payment terms with ID BT-179 and an amount are third-party charges, not terms.
        var terms = Children(root, "PaymentTerms").ToList();
        // Only a terms element whose ID is exactly "BT-179" and that has an Amount is treated as a
        // charge; its Note becomes the charge description.
        var chargeBy = terms.Where(t => Text(t, "ID") == "BT-179" && Child(t, "Amount") is not null).ToList();
        var terms0 = terms.Except(chargeBy).ToList();
        // PaymentTerms is read again from the first remaining terms, replacing the value ReadUbl
        // took from the first PaymentTerms element, which may have been a charge.
        var first = terms0.FirstOrDefault();
        // Filtered exactly as PrecedingInvoices in ReadUbl, so index i pairs each type code with
        // its reference.
        var precedingTypes = Children(root, "BillingReference").Select(b => Child(b, "InvoiceDocumentReference")).Where(r => r is not null).Select(r => PrecedingType(Text(r, "DocumentTypeCode"))).ToList();
        // Listed in the same order as the model lines, so index i pairs them.
        var lines = Children(root, credit ? "CreditNoteLine" : "InvoiceLine").ToList();
        // Despatch and receipt references after the first become additional references, since the
        // first already fills the main one. Cash discounts and late interests include the first
        // terms element.
        return invoice with
        {
            Edition = En16931Edition.V2026,
            IssueTime = issueTime,
            TaxCurrencyExchangeRate = NullableDecimal(Text(Child(root, "TaxExchangeRate"), "CalculationRate")),
            PaymentTerms = Terms(Child(first, "Note")),
            AdditionalPurchaseOrderReferences = [.. additional.Where(d => Text(d, "DocumentTypeCode") == "220").Select(d => Text(d, "ID") ?? string.Empty)],
            AdditionalBuyerReferences = [.. additional.Where(IsBuyerReference).Select(d => Text(d, "ID") ?? string.Empty)],
            AdditionalDespatchAdviceReferences = [.. Children(root, "DespatchDocumentReference").Skip(1).Select(d => Text(d, "ID") ?? string.Empty)],
            AdditionalReceivingAdviceReferences = [.. Children(root, "ReceiptDocumentReference").Skip(1).Select(d => Text(d, "ID") ?? string.Empty)],
            ThirdPartyCharges = [.. chargeBy.Select(c => new ThirdPartyCharge(Decimal(Text(c, "Amount")), Text(c, "Note")))],
            PrecedingInvoices = [.. invoice.PrecedingInvoices.Select((r, i) => i < precedingTypes.Count ? r with { TypeCode = precedingTypes[i] } : r)],
            Lines = [.. invoice.Lines.Select((l, i) =>
            {
                // Line delivery is read from the line's own Delivery element; a missing one gives
                // a null party and date.
                var delivery0 = i < lines.Count ? Child(lines[i], "Delivery") : null;
                return l with
                {
                    DeliverTo = UblDeliverTo(delivery0),
                    DeliveryDate = IsoDate(Text(delivery0, "ActualDeliveryDate")),
                };
            })],
            AdditionalPaymentTerms = [.. terms0.Where(t => !ReferenceEquals(t, first) && Child(t, "Note") is not null && Child(t, "SettlementPeriod") is null && Child(t, "PenaltyPeriod") is null).Select(t => Terms(Child(t, "Note")) ?? string.Empty)],
            CashDiscounts = [.. terms0.Where(t => Child(t, "SettlementPeriod") is not null).Select(t => new CashDiscount(IsoDate(Text(Child(t, "SettlementPeriod"), "EndDate")) ?? default, NullableDecimal(Text(t, "SettlementDiscountPercent")), NullableDecimal(Text(t, "SettlementDiscountAmount"))))],
            LateInterests = [.. terms0.Where(t => Child(t, "PenaltyPeriod") is not null).Select(t => new LatePaymentInterest(IsoDate(Text(Child(t, "PenaltyPeriod"), "StartDate")) ?? default, NullableDecimal(Text(t, "PenaltySurchargePercent")), NullableDecimal(Text(t, "PenaltyAmount"))))],
        };
    }

    /// <summary>A buyer reference is an additional document without a type code whose
    /// <c>DocumentType</c> is <c>BT-10</c>.</summary>
    private static bool IsBuyerReference(XElement document)
        => Text(document, "DocumentTypeCode") is null && Text(document, "DocumentType") == "BT-10";

    /// <summary>A note of the form <c>#SUBJECT#text</c> splits into subject and text; any other
    /// note is all text.</summary>
    private static InvoiceNote UblNote(string text)
    {
        // For "#ABC#hello" the subject is "ABC" and the text is "hello". "##x" has its second '#'
        // at index 1 and stays all text, and "#A" is too short to split.
        if (text.Length > 2 && text[0] == '#')
        {
            var close = text.IndexOf('#', 1);
            if (close > 1)
            {
                // The text after the second '#' is kept untrimmed and may be empty.
                return new InvoiceNote(text[(close + 1)..], text[1..close]);
            }
        }

        return new InvoiceNote(text, null);
    }

    private static Party UblParty(XElement? party)
    {
        var endpoint = Child(party, "EndpointID");
        // SEPA-scheme identifications are left out here, because ReadUbl reads the seller's as the
        // direct debit creditor. The first remaining identifier leads.
        var identifications = Children(party, "PartyIdentification").Select(p => Child(p, "ID")).Where(i => i is not null && (string?)i.Attribute("schemeID") != "SEPA").Select(i => new PartyIdentifier(i!.Value.Trim(), (string?)i.Attribute("schemeID"))).ToList();
        var legal = Child(party, "PartyLegalEntity");
        var legalId = Child(legal, "CompanyID");
        var postal = Child(party, "PostalAddress");
        var contact = Child(party, "Contact");
        // The name prefers the legal RegistrationName over PartyName, while the trading name is
        // always the PartyName.
        return new Party
        {
            Name = Text(legal, "RegistrationName") ?? Text(Child(party, "PartyName"), "Name") ?? string.Empty,
            TradingName = Text(Child(party, "PartyName"), "Name"),
            Identifier = identifications.Count > 0 ? identifications[0] : null,
            AdditionalIdentifiers = identifications.Count > 1 ? [.. identifications.Skip(1)] : [],
            LegalRegistrationId = legalId is null ? null : new PartyIdentifier(legalId.Value.Trim(), (string?)legalId.Attribute("schemeID")),
            AdditionalLegalInfo = Text(Child(party, "PartyLegalEntity"), "CompanyLegalForm"),
            VatId = PartyTaxScheme(vat: true),
            TaxNumber = PartyTaxScheme(vat: false),
            ElectronicAddress = endpoint is null ? null : new ElectronicAddress(endpoint.Value.Trim(), (string?)endpoint.Attribute("schemeID") ?? string.Empty),
            Contact = contact is null ? null : new Contact(Text(contact, "Name"), Text(contact, "Telephone"), Text(contact, "ElectronicMail")),
            Address = UblAddress(postal),
        };

        // vat selects the first scheme whose TaxScheme ID is "VAT" in any case; otherwise it
        // selects the first scheme whose ID is anything else, including missing. A party with two
        // non-VAT schemes therefore gives only the first as its tax number.
        string? PartyTaxScheme(bool vat)
        {
            var scheme = Children(party, "PartyTaxScheme").FirstOrDefault(s => string.Equals(Text(Child(s, "TaxScheme"), "ID"), "VAT", StringComparison.OrdinalIgnoreCase) == vat);
            return scheme is null ? null : Text(scheme, "CompanyID");
        }
    }

    private static PostalAddress? UblAddress(XElement? address)
    {
        if (address is null)
        {
            return null;
        }

        // A missing Country element gives an empty country code.
        return new PostalAddress(Text(Child(address, "Country"), "IdentificationCode") ?? string.Empty)
        {
            // Line3 takes only the first AddressLine.
            Line1 = Text(address, "StreetName"),
            Line2 = Text(address, "AdditionalStreetName"),
            Line3 = Text(Child(address, "AddressLine"), "Line"),
            City = Text(address, "CityName"),
            PostCode = Text(address, "PostalZone"),
            CountrySubdivision = Text(address, "CountrySubentity"),
        };
    }

    private static SupportingDocument UblSupportingDocument(XElement document)
    {
        // The external location and the embedded content both come from the single Attachment
        // element.
        var attachment = Child(document, "Attachment");
        return new SupportingDocument(Text(document, "ID") ?? string.Empty)
        {
            Description = Text(document, "DocumentDescription"),
            ExternalLocation = Text(Child(attachment, "ExternalReference"), "URI"),
            Attachment = Attachment(Child(attachment, "EmbeddedDocumentBinaryObject")),
        };
    }

    private static InvoiceLine UblLine(XElement line, bool credit)
    {
        var quantity = Child(line, credit ? "CreditedQuantity" : "InvoicedQuantity");
        var item = Child(line, "Item");
        var category = Child(item, "ClassifiedTaxCategory");
        var price = Child(line, "Price");
        // Only the first non-charge price allowance is read. Its Amount is the discount and its
        // BaseAmount is the gross price.
        var discount = Children(price, "AllowanceCharge").FirstOrDefault(a => !string.Equals(Text(a, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase));
        var standardId = Child(Child(item, "StandardItemIdentification"), "ID");
        // Only the first type-130 document reference gives the object identifier; UblExtendedLine
        // reads all of them.
        var objectReference = Children(line, "DocumentReference").FirstOrDefault(d => Text(d, "DocumentTypeCode") == "130");
        var objectId = objectReference is not null ? Child(objectReference, "ID") : null;
        var baseAmount = NullableDecimal(Text(discount, "Amount"));
        var grossPrice = NullableDecimal(Text(discount, "BaseAmount"));
        // With a gross price of 100 and a discount amount of 0 the discount is null; with no gross
        // price a discount of 0 is kept as 0. A missing unitCode becomes "C62".
        return new InvoiceLine
        {
            Id = Text(line, "ID"),
            Note = Text(line, "Note"),
            BuyerAccountingReference = Text(line, "AccountingCost"),
            ObjectIdentifier = objectId is null ? null : new ObjectIdentifier(objectId.Value.Trim(), (string?)objectId.Attribute("schemeID")),
            StandardItemId = standardId is null ? null : new ObjectIdentifier(standardId.Value.Trim(), (string?)standardId.Attribute("schemeID")),
            OriginCountry = Text(Child(item, "OriginCountry"), "IdentificationCode"),
            Classifications = [.. Children(item, "CommodityClassification").Select(c => Child(c, "ItemClassificationCode")).Where(c => c is not null).Select(c => new ItemClassification(c!.Value.Trim(), (string?)c.Attribute("listID") ?? string.Empty, (string?)c.Attribute("listVersionID")))],
            Attributes = [.. Children(item, "AdditionalItemProperty").Select(p => new ItemProperty(Text(p, "Name") ?? string.Empty, Text(p, "Value") ?? string.Empty))],
            GrossPrice = grossPrice,
            PriceDiscount = grossPrice is not null && baseAmount == 0 ? null : baseAmount,
            AllowancesAndCharges = [.. Children(line, "AllowanceCharge").Select(a => new LineAllowanceCharge(string.Equals(Text(a, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase), Decimal(Text(a, "Amount")))
            {
                // The percentage is read from MultiplierFactorNumeric as written, with no scaling.
                BaseAmount = NullableDecimal(Text(a, "BaseAmount")),
                Percentage = NullableDecimal(Text(a, "MultiplierFactorNumeric")),
                Reason = Text(a, "AllowanceChargeReason"),
                ReasonCode = Text(a, "AllowanceChargeReasonCode"),
            })],
            Quantity = Decimal(quantity?.Value),
            UnitCode = (string?)quantity?.Attribute("unitCode") ?? "C62",
            StatedNetAmount = NullableDecimal(Text(line, "LineExtensionAmount")),
            Period = UblPeriod(Child(line, "InvoicePeriod")),
            OrderLineReference = Text(Child(line, "OrderLineReference"), "LineID"),
            Name = Text(item, "Name") ?? string.Empty,
            Description = Text(item, "Description"),
            BuyerItemId = Text(Child(item, "BuyersItemIdentification"), "ID"),
            SellerItemId = Text(Child(item, "SellersItemIdentification"), "ID"),
            Vat = new VatCategory(Category(Text(category, "ID")), NullableDecimal(Text(category, "Percent"))),
            NetPrice = Decimal(Text(price, "PriceAmount")),
            BaseQuantity = NullableDecimal(Text(price, "BaseQuantity")),
        };
    }

    /// <summary>
    /// An EXTENDED UBL line: the plain line plus its own billing reference (parent line and
    /// subtype), one preceding invoice, its object identifiers, VAT amounts, exemption reasons and
    /// the item's manufacturer.
    /// </summary>
    private static InvoiceLine UblExtendedLine(XElement line, bool credit, string number, string currency, string? taxCurrency)
    {
        // Starts from the plain line and overrides only the extended terms.
        var baseLine = UblLine(line, credit);
        var references = Children(line, "BillingReference").ToList();
        // The same choice of the line's own reference as in FurtherPrecedingInvoices. The invoice
        // number is trimmed here to match.
        var own = references.FirstOrDefault(r => string.Equals(Text(Child(r, "InvoiceDocumentReference"), "ID"), number.Trim(), StringComparison.Ordinal)) ?? references.FirstOrDefault(r => Text(Child(r, "InvoiceDocumentReference"), "DocumentStatusCode") is not null);
        // The first other reference with an InvoiceDocumentReference becomes the preceding
        // invoice; FurtherPrecedingInvoices reports the rest.
        var preceding = references.Where(r => !ReferenceEquals(r, own)).Select(r => Child(r, "InvoiceDocumentReference")).FirstOrDefault(r => r is not null);
        // The own reference's DocumentStatusCode gives the subtype through the CII subtype
        // mapping; a missing code gives null.
        var subtype = LineSubtypes.FromCii(Text(Child(own, "InvoiceDocumentReference"), "DocumentStatusCode"));
        var qualifiedIdentifiers = Children(line, "DocumentReference").Where(d => Text(d, "DocumentTypeCode") == "130").Select(d => Child(d, "ID")).Where(i => i is not null).Select(i => new ObjectIdentifier(i!.Value.Trim(), (string?)i.Attribute("schemeID"))).ToList();
        var taxAmounts = Children(line, "TaxTotal").Select(t => Child(t, "TaxAmount")).Where(a => a is not null).Select(a => a!).ToList();

        // A line of a plain subtype keeps its VAT category even when it states none.
        var item = Child(line, "Item");
        var category = Child(item, "ClassifiedTaxCategory");
        var manufacturer = Child(item, "ManufacturerParty");
        // Both a null subtype and the enum's default value count as plain.
        var plainSubtype = subtype.GetValueOrDefault() == default;
        // A line with a category, or a plain line, keeps the base VAT with exemption reasons
        // added. A group or information line that states no category becomes OutsideScope.
        var vat = category is not null || plainSubtype
            ? baseLine.Vat with
            {
                ExemptionReason = Text(category, "TaxExemptionReason"),
                ExemptionReasonCode = Text(category, "TaxExemptionReasonCode"),
            }
            : new VatCategory(VatCategoryCode.OutsideScope, null);
        // The manufacturer is read as the line's item seller; the Manufacturer property is not set
        // for UBL.
        return baseLine with
        {
            ParentLineId = Text(Child(own, "BillingReferenceLine"), "ID"),
            Subtype = subtype,
            Vat = vat,
            ObjectIdentifier = qualifiedIdentifiers.Count > 0 ? qualifiedIdentifiers[0] : null,
            AdditionalObjectIdentifiers = [.. qualifiedIdentifiers.Skip(1)],
            TaxPointDateCode = TaxPointCodes.FromUbl(Text(Child(line, "InvoicePeriod"), "DescriptionCode")),
            PrecedingInvoice = preceding is null ? null : new PrecedingInvoice(Text(preceding, "ID") ?? string.Empty, IsoDate(Text(preceding, "IssueDate"))),
            StatedVatAmount = taxAmounts.Count != 0 ? NullableDecimal(InCurrency(taxAmounts, currency)) : null,
            StatedVatAmountInTaxCurrency = taxCurrency is not null && taxCurrency != currency ? NullableDecimal(taxAmounts.FirstOrDefault(a => (string?)a.Attribute("currencyID") == taxCurrency)?.Value) : null,
            ItemSeller = manufacturer is null ? null : UblLineVendor(manufacturer),
        };
    }

    /// <summary>The manufacturer of a line's item, read as the item's seller.</summary>
    private static InvoiceLineSeller UblLineVendor(XElement party)
    {
        // The name and legal registration both come from PartyLegalEntity.
        var legal = Child(party, "PartyLegalEntity");
        // Only a tax scheme whose ID is "VAT" in any case gives the VAT id.
        var vatScheme = Children(party, "PartyTaxScheme").FirstOrDefault(s => string.Equals(Text(Child(s, "TaxScheme"), "ID"), "VAT", StringComparison.OrdinalIgnoreCase));
        return new InvoiceLineSeller
        {
            Identifier = Identifier(Child(Child(party, "PartyIdentification"), "ID")),
            Name = Text(legal, "RegistrationName"),
            VatId = vatScheme is null ? null : Text(vatScheme, "CompanyID"),
            LegalRegistrationId = Identifier(Child(legal, "CompanyID")),
            Address = UblAddress(Child(party, "PostalAddress")),
        };
    }

    private static AllowanceCharge UblAllowanceCharge(XElement item, bool extended)
    {
        // A missing TaxCategory gives StandardRate with no rate.
        var tax = Child(item, "TaxCategory");
        return new AllowanceCharge(string.Equals(Text(item, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase), Decimal(Text(item, "Amount")), new VatCategory(Category(Text(tax, "ID")), NullableDecimal(Text(tax, "Percent")))
        {
            // Exemption reasons are read only for EXTENDED documents.
            ExemptionReason = extended ? Text(tax, "TaxExemptionReason") : null,
            ExemptionReasonCode = extended ? Text(tax, "TaxExemptionReasonCode") : null,
        })
        {
            // The percentage is MultiplierFactorNumeric as written.
            BaseAmount = NullableDecimal(Text(item, "BaseAmount")),
            Percentage = NullableDecimal(Text(item, "MultiplierFactorNumeric")),
            Reason = Text(item, "AllowanceChargeReason"),
            ReasonCode = Text(item, "AllowanceChargeReasonCode"),
        };
    }

    /// <summary>
    /// <c>InvoicePeriod/StartDate</c> and <c>EndDate</c>. A period holding only a
    /// <c>DescriptionCode</c> is not a period the model holds.
    /// </summary>
    private static InvoicePeriod? UblPeriod(XElement? period)
    {
        // A missing period element gives null.
        if (period is null)
        {
            return null;
        }

        // A period with only a DescriptionCode gives null. An InvoicePeriod with no children still
        // gives a period whose two dates are null.
        if (Child(period, "StartDate") is not null || Child(period, "EndDate") is not null || Child(period, "DescriptionCode") is null)
        {
            return new InvoicePeriod(IsoDate(Text(period, "StartDate")), IsoDate(Text(period, "EndDate")));
        }

        return null;
    }

    /// <summary>
    /// The amount in <paramref name="currency"/>, else one without a currency, else the first.
    /// </summary>
    private static string? InCurrency(IEnumerable<XElement> amounts, string currency)
    {
        // Listed once so the three passes below do not enumerate the source again.
        var amounts0 = amounts.ToList();
        // With amounts in USD and EUR and currency EUR, the EUR one is chosen. Without a match,
        // the first amount with no currencyID is used, then the first of any kind; an empty list
        // gives null.
        var chosen = amounts0.FirstOrDefault(a => (string?)a.Attribute("currencyID") == currency) ?? amounts0.FirstOrDefault(a => a.Attribute("currencyID") is null) ?? amounts0.FirstOrDefault();
        return chosen is null ? null : chosen.Value.Trim();
    }

    /// <summary>The first child of <paramref name="parent"/> with the local name, recorded as consumed.</summary>
    private static XElement? Child(XElement? parent, string name)
    {
        // Walks only direct children and matches the local name in any namespace, so only the
        // first match is returned and recorded.
        for (var node = parent?.FirstNode; node is not null; node = node.NextNode)
        {
            if (node is XElement element && element.Name.LocalName == name)
            {
                // Records nothing unless a tracked read is running on this thread.
                _consumed?.Add(element);
                return element;
            }
        }

        return null;
    }

    /// <summary>The child named <paramref name="name"/>, else the one named <paramref name="alternative"/>.</summary>
    private static XElement? Child(XElement? parent, string name, string alternative) => Child(parent, name) ?? Child(parent, alternative);

    /// <summary>All children of <paramref name="parent"/> whose local name is <paramref name="name"/>, document order.</summary>
    private static IEnumerable<XElement> Children(XElement? parent, string name)
    {
        // Lazy: each element is recorded only when it is enumerated. A caller that stops early,
        // for example with FirstOrDefault, leaves the later matches unrecorded.
        for (var node = parent?.FirstNode; node is not null; node = node.NextNode)
        {
            if (node is XElement element && element.Name.LocalName == name)
            {
                _consumed?.Add(element);
                yield return element;
            }
        }
    }

    /// <summary>A child's trimmed text; an empty result is absent.</summary>
    private static string? Text(XElement? parent, string name)
    {
        // The value includes all descendant text, trimmed at both ends.
        var value = Child(parent, name)?.Value.Trim();
        // An element holding only whitespace reads as absent, just like a missing one.
        return !string.IsNullOrEmpty(value) ? value : null;
    }

    /// <summary>The text of the child named <paramref name="name"/>, else of the one named
    /// <paramref name="alternative"/>.</summary>
    private static string? Text(XElement? parent, string name, string alternative) => Text(parent, name) ?? Text(parent, alternative);

    /// <summary>A terms text with leading white space and trailing spaces and tabs removed; blank is absent.</summary>
    private static string? Terms(XElement? element)
    {
        // Leading whitespace of every kind is removed, but only trailing spaces and tabs, so "
        // text \n" becomes "text \n".
        if (element is not null && !string.IsNullOrWhiteSpace(element.Value))
        {
            return element.Value.TrimStart().TrimEnd(' ', '\t');
        }

        return null;
    }

    /// <summary>The value of a CII date element (<c>udt:DateTimeString</c> or <c>qdt:DateString</c>).</summary>
    private static DateOnly? Date(XElement? element)
    {
        // The date is taken from a DateTimeString or DateString child; otherwise the element's own
        // text is used.
        var text = (Child(element, "DateTimeString") ?? Child(element, "DateString"))?.Value.Trim() ?? element?.Value.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // A format-204 date time (yyyyMMddHHmmss) is read by its date part.
        var dateText = text.Length == 14 && Child(element, "DateTimeString")?.Attribute("format")?.Value == "204" ? text[..8] : text;
        // yyyyMMdd is tried first, then the untruncated text as yyyy-MM-dd, so a 14-character
        // value that fails both gives null.
        return DateOnly.TryParseExact(dateText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date0) ? date0 : IsoDate(text);
    }

    /// <summary>The value of a UBL date element, <c>yyyy-MM-dd</c>.</summary>
    private static DateOnly? IsoDate(string? text)
        => DateOnly.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (DateOnly?)null;

    /// <summary>An amount as written, or zero when it is absent or not a number.</summary>
    private static decimal Decimal(string? text) => NullableDecimal(text) ?? default;

    /// <summary>An amount as written, or <c>null</c> when it is absent or not a number.</summary>
    private static decimal? NullableDecimal(string? text)
        => decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Surrounding whitespace and a leading sign are accepted; missing or non-numeric text gives 0,
    /// as Diagnose warns.
    /// </summary>
    private static int Int(string? text) => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>A VAT category code; anything unknown is read as <see cref="VatCategoryCode.StandardRate"/>.</summary>
    private static VatCategoryCode Category(string? letter) => VatCategories.TryParse(letter, out var category) ? category : VatCategoryCode.StandardRate;

    /// <summary>The line-level terms of EXTENDED that the model does not hold, by their path below a line.</summary>
    private static readonly (string Term, string[] Path, string Summary, string Description)[] UnreadLineTermKinds = [];

    /// <summary>
    /// Cached by FirstHeaderTaxValues for each settlement element: the first non-null header due
    /// date code and the first parsable header tax point date.
    /// </summary>
    private readonly record struct HeaderTaxValues(string? DueDateTypeCode, DateOnly? TaxPointDate);
}

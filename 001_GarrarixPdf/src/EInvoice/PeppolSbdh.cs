/*
 * Wraps a finished Peppol business document into a StandardBusinessDocument envelope, reads such
 * an envelope back, and checks an envelope against its payload. Create inspects the payload into a
 * PayloadInfo and derives the parties, document type id and process id from it. Write runs Check
 * and refuses to write when any violation is fatal; then WriteCore writes the indented header and
 * streams the payload after it. Read parses the envelope once while a PayloadCopy observes the
 * reader and builds a byte copy of the business document. Read then inspects and checks that
 * document, and returns rule breaches as issues instead of throwing. Each public method checks the
 * e-invoicing license, directly or through the overload it delegates to.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Unicode;
using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The Standard Business Document Header every Peppol document travels
/// in. This class wraps a finished document into such an envelope, reads an
/// envelope back, and checks both against the rules of the envelope
/// specification and against the document inside.
/// </summary>
/// <remarks>
/// The business document read with <see cref="Read"/> is copied out of the
/// source into an array of its own.
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class PeppolSbdh
{
    /// <summary>The namespace of the Standard Business Document Header.</summary>
    public const string Namespace = "http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";

    /// <summary>The namespace of the content element of a text or binary payload.</summary>
    public const string ContentNamespace = "http://peppol.eu/xsd/ticc/envelope/1.0";

    /// <summary>The syntax version given for a CII document.</summary>
    public const string CiiVersion = "D16B";

    /// <summary>The standard identifier scheme of the document type id scope.</summary>
    public const string DocumentTypeScheme = "busdox-docid-qns";

    /// <summary>
    /// The identifier scheme of a document type identifier the wildcard rules
    /// apply to; the envelope still names the full customization (BR-PDW-02).
    /// </summary>
    public const string WildcardDocumentTypeScheme = "peppol-doctype-wildcard";

    /// <summary>The standard identifier scheme of the process id scope.</summary>
    public const string ProcessScheme = "cenbii-procid-ubl";

    /// <summary>The value of the scope MLS_TYPE asking a status for every success too.</summary>
    public const string MlsAlwaysSend = "ALWAYS_SEND";

    /// <summary>The value of the scope MLS_TYPE asking a status only for failures.</summary>
    public const string MlsFailureOnly = "FAILURE_ONLY";

    /// <summary>
    /// Rule identifiers stamped on the violations this class reports. Invoice party mismatches use
    /// the BR-SBDH-1 to BR-SBDH-4 identifiers instead of PartiesRule; PartiesRule covers responses
    /// and post-award documents.
    /// </summary>
    public const string HeaderRule = "GARRARIX-SBDH-HEADER";
    public const string TypeRule = "GARRARIX-SBDH-TYPE";
    public const string DocumentTypeRule = "GARRARIX-SBDH-DOCUMENTID";
    public const string ProcessRule = "GARRARIX-SBDH-PROCESSID";
    public const string CountryRule = "GARRARIX-SBDH-COUNTRY";
    public const string MlsRule = "GARRARIX-SBDH-MLS";
    public const string AttributeRule = "GARRARIX-SBDH-ATTRIBUTE";
    public const string PartiesRule = "GARRARIX-SBDH-PARTIES";
    public const string PayloadRule = "GARRARIX-SBDH-PAYLOAD";

    /// <summary>
    /// Root namespaces of the UBL documents beside Invoice and CreditNote that Inspect recognises.
    /// XmlnsNs is the namespace of xmlns declaration attributes, which PayloadCopy uses to find and
    /// re-declare namespace bindings.
    /// </summary>
    const string ApplicationResponseNs = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";
    const string OrderNs = "urn:oasis:names:specification:ubl:schema:xsd:Order-2";
    const string OrderResponseNs = "urn:oasis:names:specification:ubl:schema:xsd:OrderResponse-2";
    const string DespatchAdviceNs = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
    const string XmlnsNs = "http://www.w3.org/2000/xmlns/";

    /// <summary>The scope keys reserved by the envelope specification.</summary>
    public static IReadOnlyList<string> ReservedKeys { get; } =
    [
        "COUNTRY_C1", "COUNTRY_C4", "DOCUMENTID", "MLS_TO", "MLS_TYPE", "PROCESSID",
        "TECHNICAL_VALIDATION_URL", "TECHNICAL_VALIDATION_REQUIRED"
    ];

    /// <summary>The reserved scope keys kept for potential future use.</summary>
    public static IReadOnlyList<string> FutureKeys { get; } =
        ["COUNTRY_C4", "TECHNICAL_VALIDATION_URL", "TECHNICAL_VALIDATION_REQUIRED"];

    /// <summary>
    /// XML namespaces used to build element names: the envelope, UBL basic and aggregate
    /// components, and the CII root and aggregate entities.
    /// </summary>
    static readonly XNamespace Sbdh = Namespace;
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    /// <summary>
    /// Both formats accepted by ReadDateTime: whole seconds, or up to seven fractional digits. K
    /// also accepts text with no zone, which AssumeUniversal then reads as UTC.
    /// </summary>
    static readonly string[] DateTimeFormats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];
    /// <summary>
    /// Shared by WriteCore and PayloadCopy. UTF-8 without a byte order mark, and CloseOutput false
    /// so the MemoryStream stays open after the writer is disposed, which lets both append a final
    /// newline byte before ToArray.
    /// </summary>
    static readonly XmlWriterSettings WriterSettings = new()
    {
        Encoding = new UTF8Encoding(false),
        CloseOutput = false,
        NewLineHandling = NewLineHandling.Entitize,
        NewLineChars = "\n"
    };

    /// <summary>
    /// Builds the envelope of a document. The sender and the receiver and
    /// the document type id and the process id are read from the document,
    /// the creation date is the moment at hand.
    /// </summary>
    /// <param name="payload">The XML of the document.</param>
    /// <param name="countryC1">The country of the original sender: ISO 3166-1 alpha-2.</param>
    /// <exception cref="ArgumentNullException">Something is null.</exception>
    /// <exception cref="ArgumentException">The document is no known Peppol document, or it has no document type, process id or endpoint.</exception>
    /// <exception cref="EInvoiceFormatException">The document is no XML this package can read.</exception>
    public static PeppolEnvelope Create(ReadOnlyMemory<byte> payload, string countryC1) =>
        Create(payload, countryC1, options: null);

    /// <inheritdoc cref="Create(ReadOnlyMemory{byte}, string)"/>
    /// <param name="payload">The XML of the document.</param>
    /// <param name="countryC1">The country of the original sender: ISO 3166-1 alpha-2.</param>
    /// <param name="options">The caps the XML of the document is read within.</param>
    public static PeppolEnvelope Create(ReadOnlyMemory<byte> payload, string countryC1,
        EInvoiceReadOptions? options)
    {
        // The license is checked before the payload is parsed, so unlicensed calls never touch the
        // XML.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(countryC1);

        // Parsing happens within the caps of options and throws EInvoiceFormatException on XML
        // that cannot be read; the result is a summary of root name, kind, ids and endpoint
        // addresses.
        var document = Inspect(payload, options);
        // Only Invoice, Response and PostAward kinds carry the ids and endpoints an envelope is
        // derived from; a nested envelope, a text or binary content element or an unknown root is
        // refused.
        if (document.Kind is PayloadKind.Other or PayloadKind.Envelope or PayloadKind.Content)
        {
            throw new ArgumentException(
                $"The root element {document.Root} is no UBL Invoice, CreditNote, ApplicationResponse, Order, OrderResponse or DespatchAdvice and no CII invoice; build the envelope yourself.",
                nameof(payload));
        }

        // These element paths appear only in the error messages, named after where CII or UBL
        // keeps each value.
        var customizationHome = document.Cii ? "GuidelineSpecifiedDocumentContextParameter/ID" : "CustomizationID";
        var processHome = document.Cii ? "BusinessProcessSpecifiedDocumentContextParameter/ID" : "ProfileID";
        var endpointHome = document.Cii ? "URIUniversalCommunication/URIID" : "EndpointID";
        var customizationId = document.CustomizationId ?? throw new ArgumentException(
            $"The document has no {customizationHome}, so its document type is unknown.", nameof(payload));
        var profileId = document.ProfileId ?? throw new ArgumentException(
            $"The document has no {processHome}, so its process is unknown.", nameof(payload));
        // Parties decides who sends: the seller for a normal invoice, the buyer under
        // self-billing, and the role pair from Inspect for responses and post-award documents.
        var (senderRole, address, receiverRole, counterpart) = Parties(document);
        var sender = address ?? throw new ArgumentException(
            $"The document has no {endpointHome} for the {senderRole}, the sender.", nameof(payload));
        var receiver = counterpart ?? throw new ArgumentException(
            $"The document has no {endpointHome} for the {receiverRole}, the receiver.", nameof(payload));
        // TypeVersion falls back to 2.1 for UBL without a UBLVersionID, while CII always reports
        // D16B. CreatedAt passes through whole Unix seconds, so sub-second digits are dropped and
        // the offset is zero, which DateTime later writes with a Z suffix.
        return new PeppolEnvelope
        {
            Sender = PeppolParticipantId.FromAddress(sender),
            Receiver = PeppolParticipantId.FromAddress(receiver),
            Standard = document.Root.NamespaceName,
            TypeVersion = document.SyntaxVersion ?? "2.1",
            Type = document.Root.LocalName,
            InstanceId = Guid.NewGuid().ToString("D"),
            CreatedAt = DateTimeOffset.FromUnixTimeSeconds(
                DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            DocumentTypeId = DocumentTypeIdOf(document.Root, customizationId, document.SyntaxVersion),
            ProcessId = profileId,
            CountryC1 = countryC1
        };
    }

    /// <summary>Wraps a Peppol document into a Peppol envelope.</summary>
    /// <exception cref="ArgumentNullException">Something is null.</exception>
    /// <exception cref="ArgumentException">The envelope breaks a fatal rule read from the document.</exception>
    /// <exception cref="EInvoiceFormatException">The document is no XML this package can read.</exception>
    public static byte[] Wrap(ReadOnlyMemory<byte> payload, string countryC1) =>
        Wrap(payload, countryC1, options: null);

    /// <inheritdoc cref="Wrap(ReadOnlyMemory{byte}, string)"/>
    /// <param name="payload">The XML of the document.</param>
    /// <param name="countryC1">The country of the original sender: ISO 3166-1 alpha-2.</param>
    /// <param name="options">The caps the XML of the document is read within.</param>
    public static byte[] Wrap(ReadOnlyMemory<byte> payload, string countryC1, EInvoiceReadOptions? options)
    {
        // The payload is inspected twice: once in Create to derive the envelope and once in Write
        // to check it, so a bad countryC1 surfaces there as a fatal violation.
        License.Require(LicensedFeature.EInvoicing);
        return Write(Create(payload, countryC1, options), payload, options);
    }

    /// <summary>Writes the package: the envelope and the payload, as a UTF-8 XML document.</summary>
    /// <param name="envelope">The envelope to write it with.</param>
    /// <param name="payload">The payload to write it with: its declaration is dropped.</param>
    /// <exception cref="ArgumentException">The envelope breaks a fatal rule.</exception>
    /// <exception cref="EInvoiceFormatException">The payload is no XML this package can read.</exception>
    public static byte[] Write(PeppolEnvelope envelope, ReadOnlyMemory<byte> payload) =>
        Write(envelope, payload, options: null);

    /// <inheritdoc cref="Write(PeppolEnvelope, ReadOnlyMemory{byte})"/>
    /// <param name="envelope">The envelope to write it with.</param>
    /// <param name="payload">The payload to write it with: its declaration is dropped.</param>
    /// <param name="options">The caps the XML of the document is read within.</param>
    public static byte[] Write(PeppolEnvelope envelope, ReadOnlyMemory<byte> payload,
        EInvoiceReadOptions? options)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(envelope);
        // Defaulted here because the lambda below needs options.MaxCharacters to cap the second
        // read of the payload.
        options ??= EInvoiceReadOptions.Default;

        // Check runs over a fresh inspection before anything is written, and WriteCore throws on
        // fatal violations, so no bytes are produced for a broken envelope. The lambda runs later,
        // after the header is written.
        return WriteCore(envelope, Check(envelope, Inspect(payload, options)), x =>
        {
            // The payload is read again from its bytes, with DTDs prohibited, no resolver and
            // processing instructions ignored, so processing instructions inside the payload do
            // not reach the package.
            using var reader = XmlReader.Create(
                EInvoiceXmlReader.OpenRead(payload), CopySettings(options.MaxCharacters));
            // MoveToContent skips the XML declaration and any leading comments, whitespace and
            // processing instructions, so WriteNode copies just the root element and its subtree.
            reader.MoveToContent();
            x.WriteNode(reader, defattr: false);
        });
    }

    /// <summary>Writes the package of a payload that is no XML document: a text or a binary payload.</summary>
    /// <param name="envelope">The envelope to write it with.</param>
    /// <param name="content">The text, or the MIME type and the encoding and the data, of the payload.</param>
    /// <exception cref="ArgumentNullException">Something is null.</exception>
    /// <exception cref="ArgumentException">The envelope breaks a fatal rule, or the content of its payload breaks one.</exception>
    public static byte[] Write(PeppolEnvelope envelope, PeppolEnvelopeContent content)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(content);

        // Inspect turns the content into a Content-kind PayloadInfo whose ContentProblems Check
        // reports as fatal; the Type, Standard and document type comparisons are skipped for it.
        var violations = Check(envelope, Inspect(content));
        return WriteCore(envelope, violations, x => WriteContent(x, content));
    }

    /// <summary>
    /// Throws on any fatal violation, otherwise writes the whole package into memory. Warnings
    /// never stop the write. The payload delegate writes the business document at the spot after
    /// the header.
    /// </summary>
    static byte[] WriteCore(PeppolEnvelope envelope, List<EInvoiceRuleViolation> violations,
        Action<XmlWriter> payload)
    {
        var fatal = violations
            .Where(v => v.Severity == EInvoiceSeverity.Fatal)
            .ToList();
        // Each fatal violation goes on its own line of the exception message; warnings are left
        // out of it.
        if (fatal.Count > 0)
        {
            throw new ArgumentException(
                "The Peppol envelope breaks fatal rules:\n" +
                    string.Join('\n', fatal),
                nameof(envelope));
        }

        // No Indent setting is used; indentation is written by hand with depth and Break so the
        // payload copied in by the delegate is never reformatted.
        using var output = new MemoryStream();
        using (var x = XmlWriter.Create(output, WriterSettings))
        {
            var depth = 0;
            // The Break at depth 0 puts the root start tag on its own line after the declaration.
            x.WriteStartDocument();
            Break();
            x.WriteStartElement("StandardBusinessDocument", Namespace);
            // Raised by hand because the root is opened directly instead of through Open.
            ++depth;
            Open("StandardBusinessDocumentHeader");
            Element("HeaderVersion", envelope.HeaderVersion);
            Participant("Sender", envelope.Sender);
            Participant("Receiver", envelope.Receiver);
            Open("DocumentIdentification");
            Element("Standard", envelope.Standard);
            Element("TypeVersion", envelope.TypeVersion);
            Element("InstanceIdentifier", envelope.InstanceId);
            Element("Type", envelope.Type);
            Element("CreationDateAndTime", DateTime(envelope.CreatedAt));
            Close();
            Open("BusinessScope");
            // Scopes are written in a fixed order: DOCUMENTID, PROCESSID, COUNTRY_C1, then
            // MLS_TYPE and MLS_TO when set, then the additional attributes in list order.
            Scope("DOCUMENTID", envelope.DocumentTypeId, envelope.DocumentTypeScheme);
            Scope("PROCESSID", envelope.ProcessId, envelope.ProcessScheme);
            Scope("COUNTRY_C1", envelope.CountryC1);
            if (envelope.MlsType is not null)
            {
                Scope("MLS_TYPE", envelope.MlsType);
            }
            if (envelope.MlsTo is { } mlsTo)
            {
                // MLS_TO is written as the participant's text form with the fixed
                // iso6523-actorid-upis scheme, the same scheme Read expects back.
                Scope("MLS_TO", mlsTo.ToString(), "iso6523-actorid-upis");
            }
            foreach (var attribute in envelope.Attributes)
            {
                Scope(attribute.Key, attribute.Value, attribute.Scheme);
            }
            Close();
            Close();
            // Depth is 1 here, so the payload's first line is indented by two spaces under the
            // root.
            Break();

            // Only exceptions MalformedXml.Is accepts become EInvoiceFormatException; any other
            // exception from the payload delegate propagates unchanged.
            try
            {
                payload(x);
            }
            catch (Exception exception) when (MalformedXml.Is(exception))
            {
                throw new EInvoiceFormatException(
                    "The business document XML is not well-formed: " + exception.Message, exception);
            }

            // Reset so the closing root tag starts at column 0 after the payload, whatever depth
            // the helpers left behind.
            depth = 0;
            Break();
            x.WriteEndElement();
            x.WriteEndDocument();

            // Open, Element, Close and Participant put each tag on a new line indented two spaces
            // per depth level; Open and Close keep depth balanced.
            void Open(string name)
            {
                Break();
                x.WriteStartElement(name, Namespace);
                ++depth;
            }

            void Element(string name, string value)
            {
                Break();
                x.WriteElementString(name, Namespace, value);
            }

            // Writes Sender or Receiver with a single Identifier child carrying the participant's
            // text form and the fixed Authority attribute that Read checks.
            void Participant(string name, PeppolParticipantId participant)
            {
                Open(name);
                Break();
                x.WriteStartElement("Identifier", Namespace);
                x.WriteAttributeString("Authority", "iso6523-actorid-upis");
                x.WriteString(participant.ToString());
                x.WriteEndElement();
                Close();
            }

            // A null value becomes an empty InstanceIdentifier, and the Identifier element appears
            // only with a scheme, so COUNTRY_C1 and MLS_TYPE are written without one.
            void Scope(string type, string? value, string? scheme = null)
            {
                Open("Scope");
                Element("Type", type);
                Element("InstanceIdentifier", value ?? string.Empty);
                if (scheme is not null)
                {
                    Element("Identifier", scheme);
                }
                Close();
            }

            void Close()
            {
                // Decremented before Break so the end tag lines up with its own start tag.
                --depth;
                Break();
                x.WriteEndElement();
            }

            void Break() => x.WriteWhitespace("\n" + new string(' ', depth * 2));
        }

        // Appended after the writer has been disposed and flushed, so the package ends with a
        // newline after the root end tag.
        output.WriteByte((byte)'\n');
        return output.ToArray();
    }

    /// <summary>
    /// Writes a TextContent or BinaryContent element in the content namespace. The encoding
    /// attribute appears only when set; text goes in as escaped character data, binary data as
    /// Base64.
    /// </summary>
    static void WriteContent(XmlWriter x, PeppolEnvelopeContent content)
    {
        var text = content.Kind == PeppolEnvelopeContentKind.Text;
        x.WriteStartElement(text ? "TextContent" : "BinaryContent", ContentNamespace);
        x.WriteAttributeString("mimeType", content.MimeType);
        if (content.Encoding is { } encoding)
        {
            x.WriteAttributeString("encoding", encoding);
        }
        if (text)
        {
            x.WriteString(content.Text);
        }
        else if (MemoryMarshal.TryGetArray(content.Data, out var segment) && segment.Array is { } array)
        {
            x.WriteBase64(array, segment.Offset, segment.Count);
        }
        else
        {
            // Memory not backed by an array is copied once into a new array before encoding.
            var data = content.Data.ToArray();
            x.WriteBase64(data, 0, data.Length);
        }
        x.WriteEndElement();
    }

    /// <summary>Reads back a package this package wrote, or any other StandardBusinessDocument wrapping a business document.</summary>
    /// <param name="xml">The package.</param>
    /// <param name="options">The caps the package is read within.</param>
    /// <exception cref="EInvoiceFormatException">The package is no well-formed StandardBusinessDocument.</exception>
    public static PeppolEnvelopedDocument Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);

        // LoadDocument is handed copy.Observe, which rebuilds the business document's bytes from
        // the reader nodes while the tree loads, so the document comes back as its own array
        // without a second parse.
        using var copy = new PayloadCopy();
        XElement root;
        using (var stream = EInvoiceXmlReader.OpenRead(xml))
        {
            root = EInvoiceXmlReader.LoadDocument(stream, options, copy.Observe).Root
                ?? throw new EInvoiceFormatException("The envelope XML has no root element.");
        }
        // The root must be exactly StandardBusinessDocument in the envelope namespace; any other
        // root is a format error, not an issue.
        if (root.Name != Sbdh + "StandardBusinessDocument")
        {
            throw new EInvoiceFormatException(
                $"The root element {root.Name} is no StandardBusinessDocument of the namespace {Namespace}.");
        }
        var header = root.Element(Sbdh + "StandardBusinessDocumentHeader")
            ?? throw new EInvoiceFormatException("The envelope has no StandardBusinessDocumentHeader.");
        // Every element beside the header is taken for a business document;
        // the first one is read.
        var businessDocuments = root.Elements()
            .Where(e => e != header)
            .ToList();
        // header is the first header element, and the filter compares by reference, so a second
        // header element counts as a business document. PayloadCopy picks the same element: the
        // first depth-1 element that is not the first header.
        var businessDocument = businessDocuments.FirstOrDefault()
            ?? throw new EInvoiceFormatException("The envelope has no business document after its header.");
        var issues = new List<EInvoiceRuleViolation>();
        // More than one business document is reported as a fatal issue, not thrown; reading
        // continues with the first one.
        if (businessDocuments.Count > 1)
        {
            Issue(PayloadRule, $"The envelope shall carry exactly one business document; it has {businessDocuments.Count}, and only the first ({businessDocument.Name.LocalName}) is read.");
        }
        // A header after the business document is likewise only an issue; the document is still
        // read.
        if (root.Elements().First() != header)
        {
            Issue(PayloadRule, "The StandardBusinessDocumentHeader shall come first in the envelope, before the business document.");
        }

        var identification = header.Element(Sbdh + "DocumentIdentification");
        // ReadDateTime throws when the date is missing or not an xs:dateTime, but only reports a
        // missing time zone as an issue.
        var createdAt = ReadDateTime(Text("CreationDateAndTime"), Issue);
        string? documentTypeId = null;
        string? documentTypeScheme = null;
        string? processId = null;
        string? processScheme = null;
        string? countryC1 = null;
        string? mlsType = null;
        PeppolParticipantId? mlsTo = null;
        var attributes = new List<PeppolEnvelopeScope>();
        // A reserved key may occur only once: the first occurrence carries its value.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // With no BusinessScope element the loop runs zero times, and Check then reports the
        // missing DOCUMENTID, PROCESSID and country.
        foreach (var scope in header.Element(Sbdh + "BusinessScope")?.Elements(Sbdh + "Scope") ?? [])
        {
            // A Scope without a Type gets the empty key, which falls to the default branch and
            // becomes an attribute that Check rejects as keyless.
            var key = scope.Element(Sbdh + "Type")?.Value.Trim() ?? string.Empty;
            var instance = scope.Element(Sbdh + "InstanceIdentifier")?.Value.Trim();
            var scheme = scope.Element(Sbdh + "Identifier")?.Value.Trim();
            // On a repeated reserved key the issue is recorded. A repeat of a current key is
            // skipped so the first value wins, while a repeat of a future-use key falls through to
            // the switch like its first occurrence.
            if (ReservedKeys.Contains(key, StringComparer.Ordinal) && !seen.Add(key))
            {
                Issue(AttributeRule, $"The envelope has the scope {key} more than once.");
                if (!FutureKeys.Contains(key, StringComparer.Ordinal))
                {
                    continue;
                }
            }
            // Future-use keys such as COUNTRY_C4 have no case, so they land in the attributes,
            // where Check reports them as fatal.
            switch (key)
            {
                case "DOCUMENTID":
                    documentTypeId = instance;
                    // A missing or empty scheme is read as the standard one, so only an explicit
                    // other scheme is flagged by Check.
                    documentTypeScheme = scheme is { Length: > 0 } ? scheme : DocumentTypeScheme;
                    break;
                case "PROCESSID":
                    processId = instance;
                    processScheme = scheme is { Length: > 0 } ? scheme : ProcessScheme;
                    break;
                case "COUNTRY_C1":
                    countryC1 = instance;
                    break;
                case "MLS_TYPE":
                    mlsType = instance;
                    break;
                case "MLS_TO":
                    // A wrong scheme is recorded but the value is still parsed; an unparsable
                    // value leaves mlsTo null, so Check does not check it again.
                    if (scheme != "iso6523-actorid-upis")
                    {
                        Issue(MlsRule, $"The Identifier of the scope MLS_TO shall be iso6523-actorid-upis, not '{scheme}'.");
                    }
                    if (PeppolParticipantId.TryParse(instance, out var participant))
                    {
                        mlsTo = participant;
                    }
                    else
                    {
                        Issue(MlsRule, $"The scope MLS_TO '{instance}' is no participant identifier of the form scheme:value.");
                    }
                    break;
                default:
                    // Empty values and schemes are stored as null, which Scope in WriteCore writes
                    // back as an empty InstanceIdentifier and no Identifier.
                    attributes.Add(new PeppolEnvelopeScope(key, string.IsNullOrEmpty(instance) ? null : instance)
                    {
                        Scheme = string.IsNullOrEmpty(scheme) ? null : scheme
                    });
                    break;
            }
        }

        // Missing header parts become empty strings so that Check reports them as violations.
        // Sender and Receiver are the exception: Participant throws when either is missing or
        // unparsable.
        var envelope = new PeppolEnvelope
        {
            HeaderVersion = header.Element(Sbdh + "HeaderVersion")?.Value.Trim() ?? string.Empty,
            Sender = Participant("Sender"),
            Receiver = Participant("Receiver"),
            Standard = Text("Standard"),
            TypeVersion = Text("TypeVersion"),
            Type = Text("Type"),
            InstanceId = Text("InstanceIdentifier"),
            CreatedAt = createdAt,
            DocumentTypeId = documentTypeId ?? string.Empty,
            DocumentTypeScheme = documentTypeScheme ?? DocumentTypeScheme,
            ProcessId = processId ?? string.Empty,
            ProcessScheme = processScheme ?? ProcessScheme,
            CountryC1 = countryC1 ?? string.Empty,
            MlsType = mlsType,
            MlsTo = mlsTo,
            Attributes = attributes
        };

        // copy.Text holds the characters the reader delivered inside a TextContent payload, so
        // InspectContent encodes those instead of the tree's concatenated value.
        var payload = Inspect(businessDocument, copy.Text);
        issues.AddRange(Check(envelope, payload));
        // Payload stays null when the copy never reached the business document's end tag.
        var document = copy.Payload ?? throw new EInvoiceFormatException("The envelope has no business document after its header.");
        return new PeppolEnvelopedDocument(envelope, document, issues) { Content = payload.Content };

        // Every issue found while reading is fatal in severity but collected and returned, so the
        // caller decides what to do with it.
        void Issue(string rule, string message) =>
            issues.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));

        PeppolParticipantId Participant(string name)
        {
            var identifier = header.Element(Sbdh + name)?.Element(Sbdh + "Identifier")
                ?? throw new EInvoiceFormatException("The envelope has no " + name + "/Identifier.");
            // A wrong or missing Authority is only an issue; the identifier value is still parsed.
            var authority = identifier.Attribute("Authority")?.Value.Trim();
            if (authority != "iso6523-actorid-upis")
            {
                Issue(HeaderRule, $"The Authority of {name}/Identifier shall be iso6523-actorid-upis, not '{authority}'.");
            }
            if (!PeppolParticipantId.TryParse(identifier.Value, out var id))
            {
                throw new EInvoiceFormatException(
                    $"The {name}/Identifier '{identifier.Value}' is no participant identifier of the form scheme:value.");
            }
            return id;
        }

        // With no DocumentIdentification every value read through Text is empty, which Check
        // reports under TypeRule and HeaderRule.
        string Text(string name) =>
            identification?.Element(Sbdh + name)?.Value.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Checks the envelope against the specification and against the document
    /// inside it, when the document is one of the known Peppol documents.
    /// </summary>
    /// <exception cref="EInvoiceFormatException">The payload is no XML this package can read.</exception>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(PeppolEnvelope envelope,
        ReadOnlyMemory<byte> payload) => Check(envelope, payload, options: null);

    /// <inheritdoc cref="Check(PeppolEnvelope, ReadOnlyMemory{byte})"/>
    /// <param name="envelope">The envelope to check.</param>
    /// <param name="payload">The payload to check it against.</param>
    /// <param name="options">The caps the XML of the document is read within.</param>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(PeppolEnvelope envelope,
        ReadOnlyMemory<byte> payload, EInvoiceReadOptions? options)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(envelope);
        return Check(envelope, Inspect(payload, options));
    }

    /// <summary>Checks the envelope against a text or binary payload.</summary>
    /// <param name="envelope">The envelope to check.</param>
    /// <param name="content">The content of its payload.</param>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(PeppolEnvelope envelope,
        PeppolEnvelopeContent content)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(content);
        return Check(envelope, Inspect(content));
    }

    /// <summary>
    /// Gathers every violation without stopping at the first, so a caller sees all breaches at
    /// once. Only the Standard and TypeVersion mismatches are warnings; everything else is fatal.
    /// </summary>
    static List<EInvoiceRuleViolation> Check(PeppolEnvelope envelope, PayloadInfo document)
    {
        var violations = new List<EInvoiceRuleViolation>();
        void Fatal(string rule, string message) =>
            violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));
        void Warning(string rule, string message) =>
            violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Warning, message));
        // A whitespace-only value counts as missing.
        void Required(string value, string field, string rule)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                Fatal(rule, "The envelope shall have " + field + ".");
            }
        }

        // The version is compared exactly, so " 1.0" or "1" fails.
        if (envelope.HeaderVersion != "1.0")
        {
            Fatal(HeaderRule, "The HeaderVersion shall be 1.0, not '" + envelope.HeaderVersion + "'.");
        }
        Required(envelope.InstanceId, "an InstanceIdentifier, unique for each envelope", HeaderRule);
        Required(envelope.Standard, "a Standard", TypeRule);
        Required(envelope.TypeVersion, "a TypeVersion", TypeRule);
        Required(envelope.Type, "a Type", TypeRule);
        // Participant identifier rules come from PeppolParticipantId.Check and are merged into the
        // same list.
        violations.AddRange(envelope.Sender.Check("the sender"));
        violations.AddRange(envelope.Receiver.Check("the receiver"));

        // A nested envelope is fatal but still falls into the else branch below, so its Type and
        // Standard are compared with the StandardBusinessDocument root as well.
        if (document.Kind == PayloadKind.Envelope)
        {
            Fatal(PayloadRule, "The business document shall not be another envelope.");
        }
        if (document.Kind == PayloadKind.Content)
        {
            foreach (var problem in document.ContentProblems)
            {
                Fatal(PayloadRule, problem);
            }
        }
        else
        {
            // A wrong Type is fatal, while a wrong Standard below is only a warning; both are
            // compared after trimming.
            if (!string.IsNullOrWhiteSpace(envelope.Type) &&
                envelope.Type.Trim() != document.Root.LocalName)
            {
                Fatal(TypeRule, $"The Type '{envelope.Type}' shall be the local name of the root element of the document, {document.Root.LocalName}.");
            }
            if (!string.IsNullOrWhiteSpace(envelope.Standard) &&
                envelope.Standard.Trim() != document.Root.NamespaceName)
            {
                Warning(TypeRule, $"The Standard '{envelope.Standard}' should be the namespace of the root element of the document, {document.Root.NamespaceName}.");
            }
            // The expected version is the document's own, or 2.1 for known UBL kinds without
            // UBLVersionID; for unknown roots it is null and TypeVersion goes unchecked.
            var syntaxVersion = document.SyntaxVersion ??
                (document.Kind is PayloadKind.Invoice or PayloadKind.Response or PayloadKind.PostAward ? "2.1" : null);
            if (syntaxVersion is { } syntax && !string.IsNullOrWhiteSpace(envelope.TypeVersion) &&
                envelope.TypeVersion.Trim() != syntax)
            {
                Warning(TypeRule, $"The TypeVersion '{envelope.TypeVersion}' should be the version of the document syntax, {syntax}.");
            }
        }

        Required(envelope.DocumentTypeId, "a document type identifier (scope DOCUMENTID)", DocumentTypeRule);
        // The document type id is compared only when the scheme is acceptable, the payload is XML,
        // the document has a customization and an id was given. That keeps a missing-id or
        // bad-scheme envelope to one violation.
        if (envelope.DocumentTypeScheme != DocumentTypeScheme &&
            envelope.DocumentTypeScheme != WildcardDocumentTypeScheme)
        {
            Fatal(DocumentTypeRule, $"The scheme of the document type identifier shall be {DocumentTypeScheme} or {WildcardDocumentTypeScheme}, not '{envelope.DocumentTypeScheme}'.");
        }
        else if (document.Kind != PayloadKind.Content &&
            document.CustomizationId is { } customization &&
            !string.IsNullOrWhiteSpace(envelope.DocumentTypeId))
        {
            // For a UBL invoice with customization C the expected id is
            // urn:oasis:names:specification:ubl:schema:xsd:Invoice-2::Invoice##C::2.1.
            var expected = DocumentTypeIdOf(document.Root, customization, document.SyntaxVersion);
            var given = envelope.DocumentTypeId.Trim();
            // Under the wildcard scheme a * in the id gets its own message; any other difference
            // falls to the plain mismatch below.
            if (envelope.DocumentTypeScheme == WildcardDocumentTypeScheme &&
                given.Contains('*', StringComparison.Ordinal))
            {
                Fatal(DocumentTypeRule, $"The document type identifier '{envelope.DocumentTypeId}' shall not carry the wildcard indicator * in the envelope (BR-PDW-02); with the scheme {WildcardDocumentTypeScheme} the envelope names the full customization of the document, {expected}.");
            }
            else if (given != expected)
            {
                Fatal(DocumentTypeRule, $"The document type identifier '{envelope.DocumentTypeId}' shall be that of the document, {expected}.");
            }
        }
        Required(envelope.ProcessId, "a process identifier (scope PROCESSID)", ProcessRule);
        // Only the single standard process scheme is accepted; no alternative scheme is allowed
        // here.
        if (envelope.ProcessScheme != ProcessScheme)
        {
            Fatal(ProcessRule, $"The scheme of the process identifier shall be {ProcessScheme}, not '{envelope.ProcessScheme}'.");
        }
        // The document's profile is already trimmed by NonEmpty, and the envelope value is trimmed
        // before the exact comparison.
        if (document.ProfileId is { } profileId &&
            !string.IsNullOrWhiteSpace(envelope.ProcessId) && envelope.ProcessId.Trim() != profileId)
        {
            Fatal(ProcessRule, $"The process identifier '{envelope.ProcessId}' shall be the business process of the document, {profileId}.");
        }

        // Exactly two characters, each an uppercase ASCII letter or an ASCII digit: BE passes, be
        // and BEL fail, and B1 passes.
        if (envelope.CountryC1.Length != 2 ||
            envelope.CountryC1.Any(c => !char.IsAsciiLetterUpper(c) && !char.IsAsciiDigit(c)))
        {
            Fatal(CountryRule, "The country of the original sender (scope COUNTRY_C1) shall be an ISO 3166-1 alpha-2 code in capitals, such as BE, not '" + envelope.CountryC1 + "'.");
        }
        if (envelope.MlsType is { } mls && mls != MlsAlwaysSend && mls != MlsFailureOnly)
        {
            Fatal(MlsRule, $"The scope MLS_TYPE shall be {MlsAlwaysSend} or {MlsFailureOnly}, not '{mls}'.");
        }
        if (envelope.MlsTo is { } mlsTo)
        {
            violations.AddRange(mlsTo.Check("the receiver of the Message Level Status (MLS_TO)"));
        }
        // A key is reported once under the first rule it breaks. Only keys outside the reserved
        // list reach the uniqueness test, and a duplicate is reported on its second and later
        // occurrences.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var scope in envelope.Attributes)
        {
            if (string.IsNullOrWhiteSpace(scope.Key))
            {
                Fatal(AttributeRule, "An additional attribute shall have a key.");
            }
            else if (FutureKeys.Contains(scope.Key, StringComparer.Ordinal))
            {
                Fatal(AttributeRule, "The key " + scope.Key + " is reserved for potential future use in the Peppol network (chapter 2.7.1 of the envelope specification); an additional attribute cannot use it yet.");
            }
            else if (ReservedKeys.Contains(scope.Key, StringComparer.Ordinal))
            {
                Fatal(AttributeRule, "The key " + scope.Key + " is reserved; an additional attribute cannot use it.");
            }
            else if (!seen.Add(scope.Key))
            {
                Fatal(AttributeRule, "The key " + scope.Key + " shall be unique in the envelope.");
            }
        }

        // These names only shape the messages, naming where CII or UBL keeps the endpoints.
        var field = document.Cii ? "URIUniversalCommunication" : "EndpointID";
        var seller = document.Cii ? "seller (SellerTradeParty)" : "seller (AccountingSupplierParty)";
        var buyer = document.Cii ? "buyer (BuyerTradeParty)" : "buyer (AccountingCustomerParty)";
        // Self-billing swaps the party roles: the buyer sends and the seller receives. Responses
        // and post-award documents use the role names Inspect chose, and other kinds get no party
        // check.
        switch (document.Kind)
        {
            case PayloadKind.Invoice when IsSelfBilling(document):
                MatchParty(envelope.Receiver, document.Supplier, "receiver", seller, field, "BR-SBDH-3", Fatal);
                MatchParty(envelope.Sender, document.Customer, "sender", buyer, field, "BR-SBDH-4", Fatal);
                break;
            case PayloadKind.Invoice:
                MatchParty(envelope.Receiver, document.Customer, "receiver", buyer, field, "BR-SBDH-1", Fatal);
                MatchParty(envelope.Sender, document.Supplier, "sender", seller, field, "BR-SBDH-2", Fatal);
                break;
            case PayloadKind.Response:
            case PayloadKind.PostAward:
                MatchParty(envelope.Receiver, document.Customer, "receiver", document.ReceiverRole, field, PartiesRule, Fatal);
                MatchParty(envelope.Sender, document.Supplier, "sender", document.SenderRole, field, PartiesRule, Fatal);
                break;
        }

        return violations;
    }

    /// <summary>
    /// Compares the envelope participant with the document endpoint as trimmed scheme:value text.
    /// Every mismatch is passed to fail, which Check supplies as Fatal.
    /// </summary>
    static void MatchParty(PeppolParticipantId envelope, ElectronicAddress? endpoint,
        string role, string party, string field, string rule, Action<string, string> fail)
    {
        // A document without the endpoint cannot be matched, so the envelope participant is
        // reported against it.
        if (endpoint is null)
        {
            fail(rule,
                $"The document has no {field} for the {party}, so the envelope {role} {envelope} cannot match it.");
            return;
        }
        var actual = endpoint.Scheme.Trim() + ":" + endpoint.Value.Trim();
        var supplied = envelope.Scheme.Trim() + ":" + envelope.Value.Trim();
        if (string.Equals(supplied, actual, StringComparison.Ordinal))
        {
            return;
        }
        // For example, envelope 0088:ABC against document 0088:abc matches only ignoring case and
        // gets the case message; 0088:ABC against 9925:ABC gets the general one.
        if (string.Equals(supplied, actual, StringComparison.OrdinalIgnoreCase))
        {
            fail(rule,
                $"The envelope {role} {supplied} shall match the {field} of the {party}, {actual}, character by character; they differ only in case.");
            return;
        }
        fail(rule,
            $"The envelope {role} {supplied} shall match the {field} of the {party} with its schemeID, {actual}.");
    }

    /// <summary>
    /// Either the exact self-billing customization or the exact self-billing profile is enough;
    /// both comparisons are ordinal.
    /// </summary>
    static bool IsSelfBilling(PayloadInfo info) =>
        string.Equals(info.CustomizationId, "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:selfbilling:3.0", StringComparison.Ordinal) ||
        string.Equals(info.ProfileId, "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0", StringComparison.Ordinal);

    /// <summary>
    /// Returns the sending and receiving role names with their addresses. For responses and
    /// post-award documents Inspect already put the sending party into Supplier and the receiving
    /// one into Customer.
    /// </summary>
    static (string SenderRole, ElectronicAddress? Sender, string ReceiverRole, ElectronicAddress? Receiver) Parties(PayloadInfo info)
    {
        if (info.Kind is PayloadKind.Response or PayloadKind.PostAward)
        {
            return (info.SenderRole, info.Supplier, info.ReceiverRole, info.Customer);
        }
        return IsSelfBilling(info)
            ? ("buyer", info.Customer, "seller", info.Supplier)
            : ("seller", info.Supplier, "buyer", info.Customer);
    }

    /// <summary>
    /// Joins the root namespace and local name with the customization and the syntax version, which
    /// defaults to 2.1.
    /// </summary>
    static string DocumentTypeIdOf(XName root, string customization, string? syntaxVersion) =>
        $"{root.NamespaceName}::{root.LocalName}##{customization}::{syntaxVersion ?? "2.1"}";

    /// <summary>
    /// A zero offset is written in UTC with a Z suffix, any other offset as +hh:mm. The F
    /// specifiers drop trailing zero digits of the fraction.
    /// </summary>
    static string DateTime(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero
            ? value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture)
            : value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws on a missing or unparsable value. A value without a zone is accepted as UTC and
    /// reported through fail, which Read supplies as Issue.
    /// </summary>
    static DateTimeOffset ReadDateTime(string text, Action<string, string> fail)
    {
        if (text.Length == 0)
        {
            throw new EInvoiceFormatException("The envelope has no CreationDateAndTime.");
        }
        if (!DateTimeOffset.TryParseExact(text, DateTimeFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var value))
        {
            throw new EInvoiceFormatException(
                "The CreationDateAndTime '" + text + "' is no xs:dateTime, such as 2026-11-09T10:30:00Z.");
        }
        // Zoned means a final Z, or an offset such as +02:00 at the end: a sign six characters
        // from the end and a colon three from the end.
        var zoned = text.EndsWith('Z') ||
            (text.Length >= 6 && (text[^6] is '+' or '-') && text[^3] == ':');
        if (!zoned)
        {
            fail(HeaderRule, "The CreationDateAndTime '" + text + "' shall carry a time zone, such as Z or +02:00; it was read as UTC.");
        }
        return value;
    }

    /// <summary>
    /// Settings for re-reading the payload when writing: DTDs prohibited, no resolver, the
    /// character cap from the options, and processing instructions skipped.
    /// </summary>
    static XmlReaderSettings CopySettings(long maxCharacters) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = maxCharacters,
        IgnoreProcessingInstructions = true
    };

    /// <summary>
    /// Loads the payload within the options' caps; with no root element this is a format error. No
    /// text is passed, so a content root read this way uses its tree value.
    /// </summary>
    static PayloadInfo Inspect(ReadOnlyMemory<byte> payload, EInvoiceReadOptions? options)
    {
        using var stream = EInvoiceXmlReader.OpenRead(payload);
        return Inspect(EInvoiceXmlReader.LoadDocument(stream, options).Root
            ?? throw new EInvoiceFormatException("The business document has no root element."), null);
    }

    /// <summary>
    /// A content payload given as an object has no ids or endpoints; only its element name, kind
    /// and problems matter to Check.
    /// </summary>
    static PayloadInfo Inspect(PeppolEnvelopeContent content) =>
        new(XName.Get(content.Kind == PeppolEnvelopeContentKind.Text ? "TextContent" : "BinaryContent", ContentNamespace),
            PayloadKind.Content, null, null, null, null, null, false)
        {
            Content = content,
            ContentProblems = ContentProblems(content)
        };

    static PayloadInfo Inspect(XElement root, string? text)
    {
        // A text or binary content element is recognised by namespace and local name before any
        // document kind is considered.
        if (root.Name.NamespaceName == ContentNamespace &&
            root.Name.LocalName is "BinaryContent" or "TextContent")
        {
            return InspectContent(root, text);
        }

        // CII is always the Invoice kind with syntax version D16B and Cii set. Seller and buyer
        // endpoints come from URIID under the header trade agreement, and the customization and
        // process come from the document context parameters.
        if (root.Name == Rsm + "CrossIndustryInvoice")
        {
            var context = root.Element(Rsm + "ExchangedDocumentContext");
            var agreement = root.Element(Rsm + "SupplyChainTradeTransaction")?.Element(Ram + "ApplicableHeaderTradeAgreement");
            return new PayloadInfo(root.Name, PayloadKind.Invoice,
                NonEmpty(context?.Element(Ram + "GuidelineSpecifiedDocumentContextParameter")?.Element(Ram + "ID")),
                NonEmpty(context?.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(Ram + "ID")),
                CiiVersion, CiiParty("SellerTradeParty"), CiiParty("BuyerTradeParty"), true);

            ElectronicAddress? CiiParty(string party) =>
                Endpoint(agreement?.Element(Ram + party)?.Element(Ram + "URIUniversalCommunication")?.Element(Ram + "URIID"));
        }

        // Any root not listed, including a content element in the wrong namespace, is Other, which
        // Create refuses and Check gives no party or version check.
        var kind = (root.Name.NamespaceName, root.Name.LocalName) switch
        {
            (Namespace, "StandardBusinessDocument") => PayloadKind.Envelope,
            ("urn:oasis:names:specification:ubl:schema:xsd:Invoice-2", "Invoice") => PayloadKind.Invoice,
            ("urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2", "CreditNote") => PayloadKind.Invoice,
            (ApplicationResponseNs, "ApplicationResponse") => PayloadKind.Response,
            (OrderNs, "Order") => PayloadKind.PostAward,
            (OrderResponseNs, "OrderResponse") => PayloadKind.PostAward,
            (DespatchAdviceNs, "DespatchAdvice") => PayloadKind.PostAward,
            _ => PayloadKind.Other
        };
        // Role element names by root. For Order the buyer sends, for OrderResponse the seller
        // sends, and for DespatchAdvice the despatch supplier sends; the fallback names suit
        // ApplicationResponse.
        var (senderRole, receiverRole) = root.Name.LocalName switch
        {
            "Order" => ("BuyerCustomerParty", "SellerSupplierParty"),
            "OrderResponse" => ("SellerSupplierParty", "BuyerCustomerParty"),
            "DespatchAdvice" => ("DespatchSupplierParty", "DeliveryCustomerParty"),
            _ => ("SenderParty", "ReceiverParty")
        };
        // ApplicationResponse keeps EndpointID directly under SenderParty and ReceiverParty, while
        // the other UBL kinds nest it under a cac:Party element.
        var (supplier, customer) = kind switch
        {
            PayloadKind.Invoice => (UblParty("AccountingSupplierParty"), UblParty("AccountingCustomerParty")),
            PayloadKind.Response => (Endpoint(root.Element(Cac + "SenderParty")?.Element(Cbc + "EndpointID")),
                Endpoint(root.Element(Cac + "ReceiverParty")?.Element(Cbc + "EndpointID"))),
            PayloadKind.PostAward => (UblParty(senderRole), UblParty(receiverRole)),
            _ => ((ElectronicAddress?)null, (ElectronicAddress?)null)
        };
        return new PayloadInfo(root.Name, kind,
            NonEmpty(root.Element(Cbc + "CustomizationID")),
            NonEmpty(root.Element(Cbc + "ProfileID")),
            NonEmpty(root.Element(Cbc + "UBLVersionID")),
            supplier, customer, false)
        {
            SenderRole = senderRole,
            ReceiverRole = receiverRole
        };

        ElectronicAddress? UblParty(string party) =>
            Endpoint(root.Element(Cac + party)?.Element(Cac + "Party")?.Element(Cbc + "EndpointID"));
    }

    static PayloadInfo InspectContent(XElement root, string? text)
    {
        // A missing mimeType becomes empty, and a blank encoding becomes null so it is not written
        // back.
        var mimeType = root.Attribute("mimeType")?.Value.Trim() ?? string.Empty;
        var encodingValue = root.Attribute("encoding")?.Value.Trim();
        var encoding = encodingValue is { Length: > 0 } ? encodingValue : null;
        PeppolEnvelopeContent? content = null;
        var problems = new List<string>();
        // Text content is always built, so its problems come only from ContentProblems; binary
        // content is built only when the Base64 decodes.
        if (root.Name.LocalName == "TextContent")
        {
            content = new PeppolEnvelopeContent(PeppolEnvelopeContentKind.Text, mimeType,
                Encoding.UTF8.GetBytes(text ?? root.Value)) { Encoding = encoding };
        }
        else
        {
            try
            {
                content = new PeppolEnvelopeContent(PeppolEnvelopeContentKind.Binary, mimeType,
                    Convert.FromBase64String(root.Value)) { Encoding = encoding };
            }
            catch (FormatException)
            {
                // A failed decode leaves content null, so ContentProblems is not run and the MIME
                // type is checked just below instead.
                problems.Add("The BinaryContent is no valid Base64.");
            }
        }
        if (content is not null)
        {
            problems.AddRange(ContentProblems(content));
        }
        else if (mimeType.Length == 0)
        {
            problems.Add("The BinaryContent shall have the attribute mimeType with the MIME type of the payload.");
        }
        return new PayloadInfo(root.Name, PayloadKind.Content, null, null, null, null, null, false)
        {
            Content = content,
            ContentProblems = problems
        };
    }

    /// <summary>
    /// Problems shared by written and read content: a missing MIME type, plain XML MIME types, and
    /// for text, data that is not valid UTF-8 or holds characters XML cannot carry.
    /// </summary>
    static List<string> ContentProblems(PeppolEnvelopeContent content)
    {
        var problems = new List<string>();
        var element = content.Kind == PeppolEnvelopeContentKind.Text ? "TextContent" : "BinaryContent";
        var mimeType = content.MimeType.Trim();
        if (mimeType.Length == 0)
        {
            problems.Add("The " + element + " shall have the attribute mimeType with the MIME type of the payload.");
        }
        else if (mimeType.Equals("application/xml", StringComparison.OrdinalIgnoreCase) ||
            mimeType.Equals("text/xml", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add($"The {element} shall not carry plain XML ({mimeType}); put the XML document into the envelope as it is.");
        }
        if (content.Kind == PeppolEnvelopeContentKind.Text)
        {
            // The XML character check runs only on valid UTF-8, so one bad payload yields one of
            // the two text problems, not both.
            if (!Utf8.IsValid(content.Data.Span))
            {
                problems.Add("The data of the TextContent is no valid UTF-8; send the payload as BinaryContent.");
            }
            else
            {
                try
                {
                    XmlConvert.VerifyXmlChars(content.Text);
                }
                catch (XmlException)
                {
                    problems.Add("The TextContent has characters XML cannot carry; send the payload as BinaryContent.");
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// Returns the trimmed text of the element, or null when the element is missing or the text is
    /// blank.
    /// </summary>
    internal static string? NonEmpty(XElement? element)
    {
        var value = element?.Value.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// A blank or missing endpoint gives null; a missing schemeID gives an empty scheme, which then
    /// never matches an envelope participant's scheme.
    /// </summary>
    internal static ElectronicAddress? Endpoint(XElement? endpoint)
    {
        var value = NonEmpty(endpoint);
        if (value is null)
        {
            return null;
        }
        // endpoint cannot be null here, since NonEmpty returned a value for it.
        return new ElectronicAddress(value, endpoint!.Attribute("schemeID")?.Value.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Summary of a payload root that Create, Check and Parties rely on. The role names matter only
    /// for responses and post-award documents; Content and ContentProblems are filled only for the
    /// Content kind.
    /// </summary>
    sealed record PayloadInfo(XName Root, PayloadKind Kind, string? CustomizationId, string? ProfileId,
        string? SyntaxVersion, ElectronicAddress? Supplier, ElectronicAddress? Customer, bool Cii)
    {
        public string SenderRole { get; init; } = "SenderParty";
        public string ReceiverRole { get; init; } = "ReceiverParty";
        public PeppolEnvelopeContent? Content { get; init; }
        public IReadOnlyList<string> ContentProblems { get; init; } = [];
    }

    /// <summary>Copies the business document out of the envelope while the envelope is read.</summary>
    sealed class PayloadCopy : IDisposable
    {
        /// <summary>
        /// _output and _writer exist only while the business document is being copied. _text
        /// collects characters only for a TextContent payload.
        /// </summary>
        MemoryStream? _output;
        XmlWriter? _writer;
        StringBuilder? _text;
        bool _headerSeen;
        bool _done;
        /// <summary>
        /// Namespace declarations of the envelope root, re-declared on the copied document so
        /// prefixes it inherits still resolve on their own.
        /// </summary>
        Dictionary<string, string> _rootDeclarations = new();

        public byte[]? Payload { get; private set; }

        /// <summary>
        /// Null unless the payload is a TextContent element.
        /// </summary>
        public string? Text => _text?.ToString();

        /// <summary>
        /// Called for each node the reader reaches. Before copying starts it records the root
        /// declarations and skips the first header. The next depth-1 element opens the copy, and
        /// every node is written until that element ends, after which all later nodes are ignored.
        /// </summary>
        public void Observe(XmlReader reader)
        {
            if (_done)
            {
                return;
            }
            if (_writer is null)
            {
                // Depth 0 is the envelope root; only its declarations are needed.
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 0)
                {
                    _rootDeclarations = Declarations(reader);
                    return;
                }
                // Nodes inside the header are deeper than 1 and are skipped here, as is whitespace
                // between top-level elements.
                if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1)
                {
                    return;
                }
                if (!_headerSeen && reader.LocalName == "StandardBusinessDocumentHeader" &&
                    reader.NamespaceURI == Namespace)
                {
                    _headerSeen = true;
                    return;
                }
                // A fresh document is started for the payload, with a newline after its
                // declaration.
                _output = new MemoryStream();
                _writer = XmlWriter.Create(_output, WriterSettings);
                _writer.WriteStartDocument();
                _writer.WriteWhitespace("\n");
                if (reader.NamespaceURI == ContentNamespace && reader.LocalName == "TextContent")
                {
                    _text = new StringBuilder();
                }
            }

            var x = _writer;
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // An element bound to the xmlns namespace cannot be written back, so it is
                    // refused as a format error.
                    if (reader.Prefix == "xmlns" || reader.NamespaceURI == XNamespace.Xmlns.NamespaceName)
                    {
                        throw new EInvoiceFormatException("An envelope payload element cannot use the reserved xmlns namespace.");
                    }
                    // The original prefix is kept, so the copy reads like the source.
                    x.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    if (reader.Depth == 1)
                    {
                        // Only the payload root gets the inherited declarations, since deeper
                        // elements see them through it.
                        DeclareInherited(reader, x);
                    }
                    x.WriteAttributes(reader, defattr: false);
                    // An empty payload root has no EndElement node, so the copy has to finish
                    // here.
                    if (reader.IsEmptyElement)
                    {
                        x.WriteEndElement();
                        if (reader.Depth == 1)
                        {
                            Finish();
                        }
                    }
                    break;
                // While copying, the only depth-1 end tag is that of the payload root, so it
                // closes the copy.
                case XmlNodeType.EndElement:
                    x.WriteFullEndElement();
                    if (reader.Depth == 1)
                    {
                        Finish();
                    }
                    break;
                // Text, CDATA and whitespace all go into _text, so a TextContent payload keeps its
                // characters as the reader delivered them.
                case XmlNodeType.Text:
                    x.WriteString(reader.Value);
                    _text?.Append(reader.Value);
                    break;
                case XmlNodeType.CDATA:
                    x.WriteCData(reader.Value);
                    _text?.Append(reader.Value);
                    break;
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    x.WriteWhitespace(reader.Value);
                    _text?.Append(reader.Value);
                    break;
                case XmlNodeType.Comment:
                    x.WriteComment(reader.Value);
                    break;
            }
        }

        /// <summary>
        /// Releases the writer and buffer when the copy never finished; after Finish the disposals
        /// just repeat.
        /// </summary>
        public void Dispose()
        {
            _writer?.Dispose();
            _output?.Dispose();
        }

        /// <summary>
        /// Writes each root declaration the payload root neither declares itself nor uses for its
        /// own prefix, skipping undeclarations with an empty namespace. For example, a cbc prefix
        /// declared only on the envelope root is declared again on the copy.
        /// </summary>
        void DeclareInherited(XmlReader reader, XmlWriter x)
        {
            var declared = Declarations(reader);
            // The element's own prefix is already declared by WriteStartElement, so it must not be
            // written twice.
            declared.TryAdd(reader.Prefix, reader.NamespaceURI);
            foreach (var (prefix, ns) in _rootDeclarations)
            {
                if (declared.ContainsKey(prefix) || ns.Length == 0)
                {
                    continue;
                }
                if (prefix.Length == 0)
                {
                    x.WriteAttributeString("xmlns", XmlnsNs, ns);
                }
                else
                {
                    x.WriteAttributeString("xmlns", prefix, XmlnsNs, ns);
                }
            }
        }

        /// <summary>
        /// Maps each xmlns attribute to its prefix, with the empty key for a default declaration,
        /// whose attribute has no prefix.
        /// </summary>
        static Dictionary<string, string> Declarations(XmlReader reader)
        {
            var declarations = new Dictionary<string, string>(StringComparer.Ordinal);
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.NamespaceURI == XmlnsNs)
                    {
                        declarations[reader.Prefix.Length == 0 ? string.Empty : reader.LocalName] = reader.Value;
                    }
                }
                while (reader.MoveToNextAttribute());
                // The reader must return to the element, because the calls after this one read the
                // element and its attributes from that position.
                reader.MoveToElement();
            }
            return declarations;
        }

        /// <summary>
        /// Ends and flushes the copy, appends a newline, takes the bytes and sets _done so later
        /// nodes are ignored. CloseOutput false in WriterSettings keeps _output usable after the
        /// writer is disposed.
        /// </summary>
        void Finish()
        {
            _writer!.WriteEndDocument();
            _writer.Dispose();
            _output!.WriteByte((byte)'\n');
            Payload = _output.ToArray();
            _done = true;
        }
    }

    /// <summary>
    /// Payload categories used by Create, Check and Parties. Invoice covers UBL Invoice, CreditNote
    /// and CII invoices; PostAward covers Order, OrderResponse and DespatchAdvice.
    /// </summary>
    enum PayloadKind
    {
        /// <summary>
        /// Any root not recognised; refused by Create and skipped by party and version checks.
        /// </summary>
        Other,
        Invoice,
        Response,
        PostAward,
        /// <summary>
        /// A StandardBusinessDocument nested as the business document, which Check reports as
        /// fatal.
        /// </summary>
        Envelope,
        /// <summary>
        /// A TextContent or BinaryContent element carrying a non-XML payload.
        /// </summary>
        Content
    }
}

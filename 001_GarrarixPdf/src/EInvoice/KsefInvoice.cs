using System.Text;
using System.Xml.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// KSeF FA(3): the Polish national e-invoicing system’s structured invoice format. Build an <see cref="Invoice"/> and pass
/// it to <see cref="Write"/> to get the XML to upload; <see cref="Read"/> goes back.
///
/// <para>The writer checks the invoice against the FA(3) rules, validates its own output against the shipped schema
/// when that is supported, and reads the written file back to report what the exchange lost. The reader reports the
/// schema violations of the document it loaded.</para>
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class KsefInvoice
{
    /// <summary>
    /// <c>http://crd.gov.pl/wzor/2025/06/25/13775/</c>: the FA(3) logical format and the namespace the schemas declare.
    /// </summary>
    public const string Namespace = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>The FA(3) form code.</summary>
    public const string FormCode = "FA (3)";

    /// <summary><c>1-0E</c>: FA(3) in its SYSTEM version.</summary>
    public const string SchemaVersion = "1-0E";

    // ----- Diagnostics -------------------------------------------------------------------------------------

    /// <summary>Rule identifier for the seller.</summary>
    public const string SellerRule = "GARRARIX-KSEF-SELLER";

    /// <summary>Rule identifier for the VAT rate.</summary>
    public const string VatRateRule = "GARRARIX-KSEF-VAT-RATE";

    /// <summary>Rule identifier for corrections.</summary>
    public const string CorrectionRule = "GARRARIX-KSEF-CORRECTION";

    /// <summary>Rule identifier for the currency.</summary>
    public const string CurrencyRule = "GARRARIX-KSEF-CURRENCY";

    /// <summary>Rule identifier for allowances.</summary>
    public const string AllowanceRule = "GARRARIX-KSEF-ALLOWANCE";

    /// <summary>Rule identifier for the margin scheme.</summary>
    public const string MarginRule = "GARRARIX-KSEF-MARGIN";

    /// <summary>Rule identifier for the OSS country.</summary>
    public const string OssRule = "GARRARIX-KSEF-OSS";

    /// <summary>Rule identifier for new vehicle lines.</summary>
    public const string NewVehicleRule = "GARRARIX-KSEF-NEW-VEHICLE";

    /// <summary>Rule identifier for third parties.</summary>
    public const string ThirdPartyRule = "GARRARIX-KSEF-THIRD-PARTY";

    /// <summary>Rule identifier for prepayments.</summary>
    public const string PrepaymentRule = "GARRARIX-KSEF-PREPAYMENT";

    /// <summary>Rule identifier for attachments.</summary>
    public const string AttachmentRule = "GARRARIX-KSEF-ATTACHMENT";

    // ----- Write -------------------------------------------------------------------------------------------

    /// <summary>
    /// Serialises <paramref name="invoice"/> to FA(3) XML.
    ///
    /// <para>What happens is governed by <paramref name="options"/>:
    /// <list type="bullet">
    /// <item><description>
    ///   <see cref="KsefWriteOptions.Validate"/>: a rule breach throws before anything is written, and the written XML is
    ///   validated against the FA(3) schema; a non-conforming file throws <see cref="EInvoiceValidationException"/>
    ///   carrying both the rule and the schema violations.
    /// </description></item>
    /// <item><description>
    ///   <see cref="KsefWriteOptions.FailOnLoss"/>: the written file is read back, and any lost information throws
    ///   <see cref="EInvoiceDataLossException"/>.
    /// </description></item>
    /// </list></para>
    /// </summary>
    public static KsefWriteResult Write(Invoice invoice, KsefWriteOptions? options = null)
    {
        // The licence check runs before the null check, so an unlicensed call fails on the licence
        // even with a null invoice.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        // A null options object means the library defaults: Validate and FailOnLoss both on.
        options ??= KsefWriteOptions.Default;

        // Rules first: with validation on, a breach is never written.
        var rules = KsefRules.Check(invoice);
        if (options.Validate)
        {
            // Skipped when Validate is off, but the rule check above still runs so its outcome can
            // be returned.
            rules.ThrowIfInvalid();
        }

        var xml = KsefFa3Writer.Write(invoice, options);

        // The writer's own output against the schema; the rule violations travel with the schema ones.
        if (options.Validate && EInvoiceValidationFeature.IsSupported)
        {
            // Only checked when the platform supports schema validation; otherwise Validate still
            // enforces the rules but the output goes unchecked against the schema.
            var schemaViolations = EInvoiceSchemas.Validate(xml);
            if (schemaViolations.Count > 0)
            {
                throw new EInvoiceValidationException(
                    new EInvoiceValidationResult(EInvoiceProfile.EN16931, [.. rules.Violations, .. schemaViolations]));
            }
        }

        // The read-back below parses this same XDocument, not these bytes, so the encoding,
        // indentation and line endings chosen in Serialize are never part of the loss comparison.
        var bytes = Serialize(xml);

        // What did the exchange actually lose? Read the written document back and compare it with the input.
        var back = KsefFa3Reader.Read(xml, null);
        // The comparison always runs, even with FailOnLoss off, so the result's LostTerms reports
        // the loss either way. The null passed above means the read-back carries no schema
        // violations of its own.
        var lost = EInvoiceConversion.CompareWritten(invoice, back.Invoice);

        // The loss check comes after schema validation, so a file that breaks the schema throws
        // EInvoiceValidationException even when it would also lose data.
        if (options.FailOnLoss && lost.Count > 0)
        {
            throw new EInvoiceDataLossException(lost);
        }

        // With Validate off, rule violations do not throw; they reach the caller only through the
        // result's Validation.
        return new KsefWriteResult(bytes, lost, rules);
    }

    /// <summary>
    /// Reports the FA(3) rule violations an <paramref name="invoice"/> would raise, without serialising anything.
    /// </summary>
    public static EInvoiceValidationResult Validate(Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);

        // Ignores KsefWriteOptions, so the rules are reported whatever Validate would be set to
        // when writing.
        return KsefRules.Check(invoice);
    }

    // ----- Read --------------------------------------------------------------------------------------------

    /// <summary>
    /// Parses an FA(3) invoice. Throws <see cref="EInvoiceFormatException"/> if the root of <paramref name="xml"/> is
    /// not FA(3)’s <c>Faktura</c>.
    /// <para>When schema validation is supported, the document is validated against the FA(3) schema and the
    /// violations are returned on <see cref="KsefInvoiceDocument.SchemaViolations"/>; otherwise that list is empty.</para>
    /// </summary>
    public static KsefInvoiceDocument Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        // The stream only has to outlive LoadDocument; everything after works on the loaded
        // XDocument.
        using var stream = EInvoiceXmlReader.OpenRead(xml);

        var document = EInvoiceXmlReader.LoadDocument(stream, options);

        var root = document.Root;
        // The comparison covers the namespace as well as the local name, so a Faktura root in any
        // other namespace is rejected here.
        if (root is null || root.Name != KsefFa3Writer.Ns + "Faktura")
        {
            throw new EInvoiceFormatException(
                $"The XML is not an FA(3) invoice: its root is {document.Root?.Name.ToString() ?? "missing"}, not {{{Namespace}}}Faktura.");
        }

        // Empty, not null, when schema validation is unavailable.
        var schemaViolations = EInvoiceValidationFeature.IsSupported
            ? EInvoiceSchemas.Validate(document)
            : Array.Empty<EInvoiceRuleViolation>();

        // On reading, schema violations are reported on the document, never thrown.
        return KsefFa3Reader.Read(document, schemaViolations);
    }

    // ----- Serialise ---------------------------------------------------------------------------------------

    /// <summary>
    /// UTF-8 WITHOUT a BOM, indented by two spaces, with LF line endings.
    /// </summary>
    private static byte[] Serialize(XDocument document)
    {
        using var stream = new MemoryStream();
        // With no BOM the bytes begin directly with the XML declaration. Under the default
        // NewLineHandling, line breaks inside text values are also written as LF, so a "\r\n" in a
        // value comes out as "\n".
        var settings = new System.Xml.XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
        };
        // The writer must be disposed before ToArray: closing it flushes buffered output into the
        // stream, and reading earlier could return a truncated document.
        using (var writer = System.Xml.XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return stream.ToArray();
    }
}

/// <summary>How <see cref="KsefInvoice.Write"/> behaves.</summary>
public sealed record KsefWriteOptions
{
    /// <summary>
    /// Initialised here so a record built without setting PrecedingKsefNumbers still returns an
    /// empty dictionary, never null.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> precedingKsefNumbers = new Dictionary<string, string>();

    /// <summary>
    /// Throw on a rule breach and validate the written XML against the shipped FA(3) schema.
    /// <see langword="true"/> by default: a non-conforming file is never returned as a result
    /// (<see cref="EInvoiceValidationException"/>, carrying the violations).
    /// </summary>
    public bool Validate { get; init; } = true;

    /// <summary>
    /// Refuse to return a file that loses information: the written file is read back and compared with the invoice,
    /// and any loss throws <see cref="EInvoiceDataLossException"/>. Independent of <see cref="Validate"/>.
    /// </summary>
    public bool FailOnLoss { get; init; } = true;

    /// <summary>When the file was produced, if given.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// <c>DaneSystem</c>: the system the file was written by. <c>Garrarix.PDF</c> by default.
    /// </summary>
    public string SystemInfo { get; init; } = "Garrarix.PDF";

    /// <summary>
    /// <c>NrKSeF</c> of the invoices a correction references. A <see langword="null"/> value is stored as an empty
    /// dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> PrecedingKsefNumbers
    {
        get => precedingKsefNumbers;
        // The dictionary is stored as given, not copied, so later changes to a mutable dictionary
        // the caller passed show through these options.
        init => precedingKsefNumbers = value ?? new Dictionary<string, string>();
    }

    /// <summary>The library’s own defaults.</summary>
    public static KsefWriteOptions Default { get; } = new();
}

/// <summary>The outcome of <see cref="KsefInvoice.Write"/>.</summary>
public sealed class KsefWriteResult
{
    internal KsefWriteResult(byte[] xml, IReadOnlyList<EInvoiceTermLoss> lostTerms, EInvoiceValidationResult validation)
    {
        Xml = xml;
        LostTerms = lostTerms;
        Validation = validation;
    }

    /// <summary>The FA(3) XML, UTF-8 without a BOM.</summary>
    public byte[] Xml { get; }

    /// <summary>
    /// The FA(3) rule check of the invoice that was written.
    /// </summary>
    public EInvoiceValidationResult Validation { get; }

    /// <summary>
    /// What the written <see cref="Xml"/> did not carry, found by reading it back.
    /// </summary>
    public IReadOnlyList<EInvoiceTermLoss> LostTerms { get; }

    /// <summary>
    /// <see langword="true"/> when nothing was lost: the written file carries everything.
    /// </summary>
    public bool IsLossless => LostTerms.Count == 0;
}

/// <summary>What <see cref="KsefInvoice.Read"/> produced.</summary>
public sealed class KsefInvoiceDocument
{
    internal KsefInvoiceDocument(
        Invoice invoice,
        string invoiceKind,
        DateTimeOffset? createdAt,
        string? systemInfo,
        IReadOnlyDictionary<string, string> precedingKsefNumbers,
        IReadOnlyList<EInvoiceTermLoss> unreadElements,
        IReadOnlyList<EInvoiceRuleViolation> schemaViolations)
    {
        Invoice = invoice;
        InvoiceKind = invoiceKind;
        CreatedAt = createdAt;
        SystemInfo = systemInfo;
        PrecedingKsefNumbers = precedingKsefNumbers;
        UnreadElements = unreadElements;
        SchemaViolations = schemaViolations;
    }

    /// <summary>
    /// The parsed invoice.
    /// </summary>
    public Invoice Invoice { get; }

    /// <summary>The name of the KSeF invoice type this document is.</summary>
    public string InvoiceKind { get; }

    /// <summary>When the file was produced, when the file carries it.</summary>
    public DateTimeOffset? CreatedAt { get; }

    /// <summary><c>DaneSystem</c>, when the file carries one.</summary>
    public string? SystemInfo { get; }

    /// <summary>
    /// The <c>NrKSeF</c> of the invoices a correction references, as the file names them.
    /// </summary>
    public IReadOnlyDictionary<string, string> PrecedingKsefNumbers { get; }

    /// <summary>
    /// FA(3) content the invoice model does not carry.
    /// </summary>
    public IReadOnlyList<EInvoiceTermLoss> UnreadElements { get; }

    /// <summary>
    /// The schema violations found on reading; empty when schema validation is unavailable.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> SchemaViolations { get; }
}

/// <summary>
/// How one or more amounts are remitted to the seller.
/// </summary>
public sealed record PaymentInstructions
{
    /// <summary>Builds a block carrying <paramref name="MeansCode"/> with no credit transfers.</summary>
    public PaymentInstructions(PaymentMeansCode MeansCode)
    {
        this.MeansCode = MeansCode;
        // Starts empty so a block built only with a means code has no null list; an object
        // initializer can still replace it.
        CreditTransfers = Array.Empty<CreditTransfer>();
    }

    public PaymentMeansCode MeansCode { get; init; }

    /// <summary>
    /// The payment means as text.
    /// </summary>
    public string? MeansText { get; init; }

    /// <summary>
    /// The remittance information the buyer should quote with the payment.
    /// </summary>
    public string? RemittanceInformation { get; init; }

    /// <summary>
    /// Accounts to which the remittance may be transferred.
    /// </summary>
    public IReadOnlyList<CreditTransfer> CreditTransfers { get; init; }

    /// <summary>
    /// Direct-debit mandate and debited account.
    /// </summary>
    public DirectDebit? DirectDebit { get; init; }

    /// <summary>
    /// The payment card, for code <see cref="PaymentMeansCode.BankCard"/>.
    /// </summary>
    public PaymentCard? Card { get; init; }

    /// <summary>An IBAN-only SEPA credit transfer (code <see cref="PaymentMeansCode.SepaCreditTransfer"/>).</summary>
    public static PaymentInstructions SepaCreditTransfer(string iban, string? bic = null, string? accountName = null)
    {
        ArgumentNullException.ThrowIfNull(iban);
        // Only the IBAN and the BIC are compacted; the account name is kept exactly as given. A
        // null bic stays null instead of reaching Compact.
        return new(PaymentMeansCode.SepaCreditTransfer)
        {
            CreditTransfers =
            [
                // Spaces are layout only, so they are removed before the identifiers are kept.
                new CreditTransfer(
                    Compact(iban),
                    accountName,
                    bic is null ? null : Compact(bic)),
            ],
        };
    }

    /// <summary>A SEPA direct debit (code <see cref="PaymentMeansCode.SepaDirectDebit"/>): who was mandated, who is to be debited, and to which account.</summary>
    public static PaymentInstructions SepaDirectDebit(string mandateReference, string creditorId, string debitedIban) =>
        new(PaymentMeansCode.SepaDirectDebit)
        {
            DirectDebit = new DirectDebit(mandateReference, creditorId, Compact(debitedIban)),
        };

    /// <summary>
    /// Removes the spaces from an account identifier.
    /// </summary>
    internal static string Compact(string value) => Text.SpaceCompaction.RemoveSpaces(value);

    /// <summary>
    /// Deconstructs to the means code alone, as a positional record with that single parameter
    /// would, so "var (code) = instructions" works.
    /// </summary>
    public void Deconstruct(out PaymentMeansCode MeansCode) => MeansCode = this.MeansCode;
}

/// <summary>An account the remittance may be transferred to.</summary>
/// <param name="AccountId">The account number, e.g. an IBAN.</param>
/// <param name="AccountName">The account holder.</param>
/// <param name="ServiceProviderId">The payment service provider, e.g. a BIC.</param>
public sealed record CreditTransfer(string AccountId, string? AccountName = null, string? ServiceProviderId = null);

/// <summary>A SEPA direct debit: the mandate it rests on, the creditor entitled to it, and the account to debit.</summary>
/// <param name="MandateReference">The reference of the mandate the debit rests on.</param>
/// <param name="CreditorId">The creditor identifier the mandate was given to.</param>
/// <param name="DebitedAccountId">The account that will be debited.</param>
public sealed record DirectDebit(
    string MandateReference,
    string CreditorId,
    string DebitedAccountId)
{
    /// <summary>The holder of the debited account.</summary>
    public string? DebitedAccountName { get; init; }

    /// <summary>The payment service provider of the debited account.</summary>
    public string? DebtorServiceProviderId { get; init; }
}

/// <summary>
/// A charge or an allowance on its own: an amount to add to or to take off the invoice, and what it is for.
/// </summary>
/// <param name="Reason">The free-text reason.</param>
/// <param name="Amount">
/// Signed: a charge is positive, an allowance negative.
/// </param>
public sealed record FinancialAdjustment(string Reason, decimal Amount);

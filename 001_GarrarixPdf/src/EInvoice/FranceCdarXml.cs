using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads and writes the French CDAR status message (the cross domain acknowledgement and response) and checks it
/// against the French rules.
/// </summary>
internal static class FranceCdarXml
{
    private const string StatusCodeRule = "BR-FR-CDV-12";
    private const string ColonGuidelineId = "urn:cpro.gouv.fr:1p0:CDV:invoice";

    /// <summary>
    /// Whether the guideline identifier names a French CDAR status guideline.
    /// </summary>
    public static bool IsReadable(string guideline) => guideline switch
    {
        "urn.cpro.gouv.fr:1p0:CDV:invoice" or ColonGuidelineId or "urn.cpro.gouv.fr:1p0:CDV:einvoicingF2" => true,
        _ => false,
    };

    /// <summary>
    /// Maps a France status message to its CDAR shape. A reason or collected amounts go into one detail, the
    /// amounts as MEN characteristics with the currency and the payment date.
    /// </summary>
    public static CdarStatus ToCdar(FranceStatusMessage m)
    {
        var details = new List<CdarDetail>();
        // A detail is written only when there is a reason or an amount, so a bare status has an
        // empty detail list.
        if (m.ReasonCode is not null || m.ReasonText is not null || m.PaidAmounts.Count > 0)
        {
            details.Add(new CdarDetail(
                m.ReasonCode,
                null,
                m.ReasonText,
                new List<CdarCharacteristic>(m.PaidAmounts.Select(a =>
                    new CdarCharacteristic("MEN", a.Amount, m.Currency, m.PaymentDate, a.VatRate, true)))));
        }

        var status = new CdarStatus
        {
            BusinessProcess = m.BusinessProcess,
            GuidelineId = m.GuidelineId,
            MessageId = m.MessageId,
            Name = FranceStatus.Name(m.StatusCode),
            StatusDate = m.StatusDate,
            Sender = Party(FranceStatus.SenderOf(m)),
            Issuer = Party(FranceStatus.IssuerOf(m)),
            Recipients = new List<CdarParty>(m.Recipients.Select(Party)),
            AcknowledgementTypeCode = FranceStatus.AcknowledgementTypeOf(m.StatusCode),
            InvoiceNumber = m.InvoiceNumber,
            DocumentStatus = FranceStatus.DocumentStatusOf(m.StatusCode),
            InvoiceTypeCode = m.InvoiceTypeCode?.ToString(CultureInfo.InvariantCulture),
            InvoiceIssueDate = m.InvoiceIssueDate,
            StatusCode = m.StatusCode.ToString(CultureInfo.InvariantCulture),
            InvoiceIssuer = m.InvoiceIssuer is null ? null : new CdarParty(m.InvoiceIssuer, null, null, null),
            Details = details,
        };
        return status;
    }

    /// <summary>
    /// Writes a France status message as a CDAR document.
    /// </summary>
    public static void Write(FranceStatusMessage m, Stream output)
    {
        var cdar = ToCdar(m);
        CdarXml.EnsureXmlText(cdar, "message"); // the payment follow-up may carry a free-text reason
        CdarXml.Write(cdar, output);
    }

    /// <summary>
    /// Reads a French CDAR status message. A document that is not a status message at all returns no message.
    /// </summary>
    public static (FranceStatusMessage? Message, IReadOnlyList<EInvoiceRuleViolation> Violations) Read(
        ReadOnlyMemory<byte> xml, EInvoiceReadOptions options)
    {
        using var input = EInvoiceXmlReader.OpenRead(xml);
        return Read(EInvoiceXmlReader.LoadDocument(input, options).Root);
    }

    /// <summary>
    /// Reads a French CDAR status message and adds the rules that are checked on the elements of the document as it
    /// was received (<see cref="FixedElementRules"/>). A document that is not a status message returns no message.
    /// </summary>
    public static (FranceStatusMessage? Message, IReadOnlyList<EInvoiceRuleViolation> Violations) ReadForCheck(
        ReadOnlyMemory<byte> xml, EInvoiceReadOptions options)
    {
        using var input = EInvoiceXmlReader.OpenRead(xml);
        var root = EInvoiceXmlReader.LoadDocument(input, options).Root;
        var read = Read(root);
        // The fixed element rules run only on a CDAR root. For any other root, Read has already
        // returned its syntax problem and no message.
        if (root is not { Name.LocalName: "CrossDomainAcknowledgementAndResponse" })
            return read;
        var rules = FixedElementRules(root);
        // Violations from reading come first, then the fixed element rules.
        var violations = new List<EInvoiceRuleViolation>(read.Violations.Count + rules.Count);
        violations.AddRange(read.Violations);
        violations.AddRange(rules);
        return (read.Message, violations);
    }

    /// <summary>
    /// The rules of the CDAR status message that are checked on the elements of the document as it was received —
    /// BR-FR-CDV-03 (the message identifier), -09 (the document type of an acknowledgement), -16 (the sequence number
    /// of a status detail), -CL-05 (the invoice status code), -CL-07 (the role of the invoice issuer), -CL-08 (the
    /// role of a recipient), -CL-10 (the action code) and -CL-11 (the type code of a detail characteristic).
    /// </summary>
    internal static IReadOnlyList<EInvoiceRuleViolation> FixedElementRules(XElement root)
    {
        XNamespace rsm = "urn:un:unece:uncefact:data:standard:CrossDomainAcknowledgementAndResponse:100";
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        var violations = new List<EInvoiceRuleViolation>();
        void Fail(string rule, string text) => violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, text));

        foreach (var document in root.Elements(rsm + "ExchangedDocument"))
        {
            if (document.Element(ram + "ID") is null)
                Fail("BR-FR-CDV-03", "The status message has no identifier ExchangedDocument/ID (MDT-4).");
        }

        foreach (var acknowledgement in root.Elements(rsm + "AcknowledgementDocument"))
        {
            var codes = acknowledgement.Elements(ram + "TypeCode").Select(t => t.Value).ToList();
            // Each TypeCode outside 23 and 305 is reported separately, so two wrong codes give two
            // violations.
            foreach (var code in codes.Where(t => t is not ("23" or "305")))
                Fail("BR-FR-CDV-09", $"The document type AcknowledgementDocument/TypeCode (MDT-77) is '{code}'; it shall be 23 or 305.");

            foreach (var reference in acknowledgement.Elements(ram + "ReferenceReferencedDocument"))
            {
                var references = reference.Elements(ram + "StatusCode").Select(s => s.Value).ToList();
                if (references.Count > 0)
                {
                    // With no TypeCode at all, both All calls are true and both lists are checked;
                    // the two lists share no code, so such a reference always fails one of them.
                    // With a mix of 23 and 305, neither list is checked. The check passes if any
                    // status code is in the list, but the message quotes only the first.
                    if (codes.All(t => t == "305") && !references.Any(s => s is "10" or "51" or "43" or "8" or "48"))
                        Fail("BR-FR-CDV-CL-05", $"The status of the invoice ReferenceReferencedDocument/StatusCode (MDT-88) of a platform status (305) is '{references[0]}'; it shall be 10, 51, 43, 8 or 48.");
                    if (codes.All(t => t == "23") && !references.Any(s => s is "45" or "39" or "49" or "37" or "47" or "50" or "46" or "1" or "5"))
                        Fail("BR-FR-CDV-CL-05", $"The status of the invoice ReferenceReferencedDocument/StatusCode (MDT-88) of a status of the buyer or the supplier (23) is '{references[0]}'; it shall be 45, 39, 37, 50, 49, 47, 46, 1 or 5.");
                }

                // Elements on the sequence covers the role codes of every IssuerTradeParty, so
                // each non-SE role is reported.
                foreach (var issuer in reference.Elements(ram + "IssuerTradeParty").Elements(ram + "RoleCode").Where(r => r.Value != "SE"))
                    Fail("BR-FR-CDV-CL-07", $"The role of the seller that issued the invoice (MDT-132) is '{issuer.Value}'; it shall be SE.");
                foreach (var recipient in reference.Elements(ram + "RecipientTradeParty").Elements(ram + "RoleCode")
                             .Where(r => r.Value is not ("BY" or "AB" or "DL" or "SE" or "PE" or "SR" or "PR" or "WK" or "II" or "IV" or "DFH")))
                    Fail("BR-FR-CDV-CL-08", $"The role of a recipient of the invoice (MDT-158) is '{recipient.Value}'; it shall be BY, AB, DL, SE, SR, WK, DFH, PE, PR, II or IV.");

                foreach (var detail in reference.Elements(ram + "SpecifiedDocumentStatus"))
                {
                    // The sequence number is only checked for being present; its value is not
                    // read.
                    if (detail.Element(ram + "SequenceNumeric") is null)
                        Fail("BR-FR-CDV-16", "A status detail SpecifiedDocumentStatus has no sequence number SequenceNumeric (MDT-124-2).");
                    foreach (var action in detail.Elements(ram + "RequestedActionCode").Where(a => a.Value is not ("NOA" or "CNA" or "PIN" or "NIN" or "CNF" or "CNP" or "OTH")))
                        Fail("BR-FR-CDV-CL-10", $"The invoice action code RequestedActionCode (MDT-121) is '{action.Value}'; it shall be NOA, PIN, NIN, CNF, CNP, CNA or OTH.");
                    foreach (var characteristic in detail.Elements(ram + "SpecifiedDocumentCharacteristic").Elements(ram + "TypeCode")
                                 .Where(c => c.Value is not ("MEN" or "REM" or "MPA" or "RAP" or "RAB" or "MAP" or "MAJ" or "ESC" or "MNA" or "CBB" or "DIV" or "DVA" or "MAPTTC" or "MNATTC")))
                        Fail("BR-FR-CDV-CL-11", $"The type of an amount SpecifiedDocumentCharacteristic/TypeCode (MDT-207) is '{characteristic.Value}'; it shall be MEN, MPA, RAP, ESC, RAB, REM, MAP, MAPTTC, MNA, MNATTC, CBB, DIV, DVA or MAJ.");
                }
            }
        }

        return violations;
    }

    private static (FranceStatusMessage? Message, IReadOnlyList<EInvoiceRuleViolation> Violations) Read(XElement? root)
    {
        if (root is not { Name.LocalName: "CrossDomainAcknowledgementAndResponse" })
            return (null, [Syntax($"The root element {root?.Name.LocalName ?? "(none)"} is not CrossDomainAcknowledgementAndResponse; the file is not a CDAR status message.")]);

        var cdar = CdarXml.Read(root);

        // An invoice date that is present but could not be read as a date makes the message unreadable.
        var dateTimeElement = root.Elements().FirstOrDefault(e => e.Name.LocalName is "AcknowledgementDocument")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName is "ReferenceReferencedDocument")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName is "FormattedIssueDateTime");
        // When the invoice date element is present but was not read as a date, FromCdar still runs
        // so its problems are reported too. The message is then dropped.
        if (dateTimeElement is not null && cdar.InvoiceIssueDate is null)
        {
            var (_, violations) = FromCdar(cdar);
            return (null, [.. violations, Syntax("The invoice date ReferenceReferencedDocument/FormattedIssueDateTime (MDT-100) is not a date of format 102 (CCYYMMDD).")]);
        }
        return FromCdar(cdar);
    }

    /// <summary>
    /// Reads a CDAR document as a France status message. Without the guideline, the invoice number, the status date
    /// or a numeric status code there is no message; the problems say what is missing.
    /// </summary>
    public static (FranceStatusMessage? Message, IReadOnlyList<EInvoiceRuleViolation> Violations) FromCdar(CdarStatus c)
    {
        var problems = new List<EInvoiceRuleViolation>();

        void Need(object? value, string what)
        {
            if (value is null)
                problems.Add(Syntax($"The CDAR status misses {what}, or it is not in its format."));
        }

        Need(c.GuidelineId, "ExchangedDocumentContext/GuidelineSpecifiedDocumentContextParameter/ID (the profile identifier, MDT-3)");
        Need(c.InvoiceNumber, "AcknowledgementDocument/ReferenceReferencedDocument/IssuerAssignedID (the invoice number, MDT-87)");
        Need(c.StatusDate, "AcknowledgementDocument/IssueDateTime (the status date, format 204, MDT-78)");
        // NumberStyles.None accepts digits only: "200" parses, but " 200", "+200" and "-1" do not.
        var hasStatusCode = int.TryParse(c.StatusCode, NumberStyles.None, CultureInfo.InvariantCulture, out var statusCode);
        // A missing code on a document that has a reference is reported under BR-FR-CDV-12. A code
        // that is present but not a number, or absent without a reference, is a syntax problem.
        if (!hasStatusCode && c.StatusCode is null && c.HasReference)
        {
            // The referenced status has no status code: the French status message misses its status code BR-FR-CDV-12.
            problems.Add(new EInvoiceRuleViolation(StatusCodeRule, EInvoiceSeverity.Fatal, "The status misses its status code ReferenceReferencedDocument/ProcessConditionCode (MDT-105)."));
        }
        else if (!hasStatusCode)
        {
            problems.Add(Syntax($"The status code ReferenceReferencedDocument/ProcessConditionCode (MDT-105) is '{c.StatusCode ?? "(none)"}'; it shall be a number such as 200."));
        }

        int? invoiceTypeCode = null;
        if (c.InvoiceTypeCode is not null)
        {
            // A non-numeric invoice type is reported but does not block the message. It is left
            // null because the check below does not look at it.
            if (int.TryParse(c.InvoiceTypeCode, NumberStyles.None, CultureInfo.InvariantCulture, out var t)) invoiceTypeCode = t;
            else problems.Add(Syntax($"The invoice type code ReferenceReferencedDocument/TypeCode (MDT-91) is '{c.InvoiceTypeCode}'; it shall be a number such as 380."));
        }

        // Every missing required value is collected before returning, so the caller sees all of
        // them at once rather than only the first.
        if (c.GuidelineId is null || c.InvoiceNumber is null || c.StatusDate is null || !hasStatusCode)
            return (null, problems);

        // Only the first detail is read. ToCdar writes at most one detail, so a message written
        // here reads back the same way.
        var detail = c.Details.Count > 0 ? c.Details[0] : null;
        var paidAmounts = new List<FranceStatusAmount>();
        DateOnly? paymentDate = null;
        string? currency = null;
        foreach (var characteristic in detail?.Characteristics ?? [])
        {
            if (characteristic.TypeCode != "MEN")
                continue;
            // The payment date comes from the first MEN characteristic, even one without an amount
            // or rate.
            paymentDate ??= characteristic.Date;
            if (!characteristic.HasAmountOrRate)
                continue;
            // The currency comes only from a MEN entry that has an amount or rate. If there is
            // none, the message gets EUR.
            currency ??= characteristic.Currency;
            // An amount is kept only when both its amount and its VAT rate were read. An entry
            // with just one of them is reported and skipped.
            if (characteristic.Amount is not { } amount || characteristic.Rate is not { } rate)
            {
                problems.Add(Syntax("An amount collected (SpecifiedDocumentCharacteristic MEN) needs a ValueAmount and a ValuePercent that are numbers."));
                continue;
            }
            paidAmounts.Add(new FranceStatusAmount(rate, amount));
        }

        var message = new FranceStatusMessage
        {
            InvoiceNumber = c.InvoiceNumber,
            InvoiceIssueDate = c.InvoiceIssueDate,
            StatusCode = statusCode,
            StatusDate = c.StatusDate.Value,
            GuidelineId = c.GuidelineId,
            BusinessProcess = c.BusinessProcess,
            Sender = Party(c.Sender),
            Issuer = Party(c.Issuer),
            Recipients = [.. c.Recipients.Select(Party).OfType<FranceStatusParty>()],
            InvoiceIssuer = c.InvoiceIssuer?.Id,
            MessageId = c.MessageId,
            InvoiceTypeCode = invoiceTypeCode,
            ReasonCode = detail?.ReasonCode,
            ReasonText = detail?.ReasonText,
            PaymentDate = paymentDate,
            PaidAmounts = paidAmounts,
            Currency = currency ?? "EUR",
        };
        return (message, problems);
    }

    /// <summary>
    /// All format problems share one rule identifier and are always fatal. They can only be told
    /// apart by their text.
    /// </summary>
    private static EInvoiceRuleViolation Syntax(string text)
        => new("GARRARIX-FR-CDV-SYNTAX", EInvoiceSeverity.Fatal, text);

    private static CdarParty Party(FranceStatusParty p) => new(p.Id, p.Name, p.RoleCode, p.ElectronicAddress);
    /// <summary>
    /// A missing party maps to null, which lets Recipients filter it out and leaves Sender and
    /// Issuer unset.
    /// </summary>
    private static FranceStatusParty? Party(CdarParty? p) => p is null ? null : new() { Id = p.Id, Name = p.Name, RoleCode = p.RoleCode, ElectronicAddress = p.Address };
}

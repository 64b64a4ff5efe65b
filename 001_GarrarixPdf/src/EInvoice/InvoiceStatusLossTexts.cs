/*
 * Builds the localised sentences that explain which data a target status-message syntax cannot
 * take. Format chooses a sentence template by the kind of loss and fills it with the syntax name
 * from SyntaxName, the loss's First and Second values and, for dropped data only, the field name
 * from FieldName. Each text comes from Pick, which chooses among an English, a German and a French
 * version. Every switch has a fallback arm: unlisted loss kinds use the "has no {3}" template,
 * unlisted syntaxes are named as a Peppol Message Level Response, and unlisted fields get the
 * reason code, field or suggestion wording.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.EInvoice;

/// <summary>Texts the diagnosis of invoice status messages names the syntax and the fields by. They explain, to
/// whoever is converting a file, which of its data the target syntax cannot take.</summary>
internal static class InvoiceStatusLossTexts
{
    /// <summary>The localised sentence for one loss, in the language of the conversion.</summary>
    public static string Format(InvoiceStatusLoss loss, InvoiceStatusSyntax syntax, EInvoiceReportLanguage language)
    {
        // The name is computed for every loss, though the CodeChanges, NoPeppolReason and
        // ReasonCodeDropped templates never use {0}. Each name begins with a capitalised
        // indefinite article because {0}, where it appears, always opens the sentence.
        string syntaxName = SyntaxName(syntax, language);

        // The placeholders have fixed meanings across all templates: {0} is the syntax name, {1}
        // is loss.First, {2} is loss.Second and {3} is the field name. Only CodeChanges uses {2},
        // and only the fallback arm uses {3}. InvoiceStatusLossKind.Dropped has no arm of its own,
        // so it reaches the fallback. For Shortened, {1} carries the character limit: with First
        // set to 500, the English text reads "... carries at most 500 characters of reason text;
        // the rest is cut."
        string template = loss.Kind switch
        {
            InvoiceStatusLossKind.ReadOnly => Pick(
                language,
                "{0} is read only.",
                "{0} wird nur gelesen.",
                "{0} est en lecture seule."),
            InvoiceStatusLossKind.NoCode => Pick(
                language,
                "{0} has no code for the status {1}.",
                "{0} hat keinen Code für den Status {1}.",
                "{0} n'a pas de code pour le statut {1}."),
            InvoiceStatusLossKind.CodeChanges => Pick(
                language,
                "The status code {1} becomes {2}.",
                "Der Statuscode {1} wird zu {2}.",
                "Le code de statut {1} devient {2}."),
            InvoiceStatusLossKind.NoPeppolReason => Pick(
                language,
                "The reason code {1} is no Peppol code; it is written as OTH with its text.",
                "Der Grundcode {1} ist kein Peppol-Code; er wird als OTH mit seinem Text geschrieben.",
                "Le code de motif {1} n'est pas un code Peppol ; il est écrit comme OTH avec son texte."),
            InvoiceStatusLossKind.Withdrawal => Pick(
                language,
                "{0} cannot withdraw a status; the withdrawal {1} cannot be written.",
                "{0} kann keinen Status zurücknehmen; die Rücknahme {1} kann nicht geschrieben werden.",
                "{0} ne peut pas retirer un statut ; le retrait {1} ne peut pas être écrit."),
            InvoiceStatusLossKind.ReasonCodeDropped => Pick(
                language,
                "The reason code {1} has no counterpart in the target syntax; it is dropped.",
                "Der Grundcode {1} hat in der Zielsyntax keine Entsprechung; er entfällt.",
                "Le code de motif {1} n'a pas d'équivalent dans la syntaxe cible ; il est omis."),
            InvoiceStatusLossKind.DefaultReasonCode => Pick(
                language,
                "{0} needs a reason code; {1} is written.",
                "{0} braucht einen Grundcode; {1} wird geschrieben.",
                "{0} exige un code de motif ; {1} est écrit."),
            InvoiceStatusLossKind.Shortened => Pick(
                language,
                "{0} carries at most {1} characters of reason text; the rest is cut.",
                "{0} trägt höchstens {1} Zeichen Text der Gründe; der Rest entfällt.",
                "{0} porte au plus {1} caractères de texte des motifs ; le reste est coupé."),
            InvoiceStatusLossKind.BuyerWithoutIdentifier => Pick(
                language,
                "{0} names the buyer as the issuer of a buyer status; without an invoice recipient (InvoiceRecipient) the issuer has no identifier, which BR-FR-CDV-07 asks for.",
                "{0} nennt bei einem Status des Käufers den Käufer als Aussteller; ohne Rechnungsempfänger (InvoiceRecipient) hat der Aussteller keine Kennung, die BR-FR-CDV-07 verlangt.",
                "{0} désigne l'acheteur comme émetteur d'un statut de l'acheteur ; sans destinataire de la facture (InvoiceRecipient), l'émetteur n'a pas l'identifiant que demande BR-FR-CDV-07."),
            _ => Pick(
                language,
                "{0} has no {3}; it is dropped.",
                "{0} kann {3} nicht tragen; die Angabe entfällt.",
                "{0} ne peut pas porter {3} ; l'information est omise."),
        };

        // The field name is looked up only for Dropped and is the empty string for every other
        // kind. A kind that has no arm of its own but is not Dropped therefore still gets the
        // fallback template, with {3} empty. For Dropped, FieldName supplies a noun phrase that
        // fits after "has no", "kann ... nicht tragen" or "ne peut pas porter". The German and
        // French phrases carry their own articles; the English ones have none.
        string field = loss.Kind == InvoiceStatusLossKind.Dropped ? FieldName(loss.Field, language) : string.Empty;
        // All four arguments are always passed, and string.Format ignores the ones a template does
        // not reference, so the same call serves every template. The invariant culture means First
        // and Second are formatted the same way whatever the report language. For example, a
        // ReadOnly loss for Cdar in German yields "Eine CDAR-Nachricht wird nur gelesen."
        return string.Format(CultureInfo.InvariantCulture, template, syntaxName, loss.First, loss.Second, field);
    }

    /// <summary>The name of a syntax, as the sentence names it.</summary>
    internal static string SyntaxName(InvoiceStatusSyntax syntax, EInvoiceReportLanguage language) => syntax switch
    {
        InvoiceStatusSyntax.PeppolInvoiceResponse => Pick(language,
        "A Peppol Invoice Response",
        "Eine Peppol Invoice Response",
        "Une Peppol Invoice Response"),
        InvoiceStatusSyntax.Cdar => Pick(language,
        "A CDAR message",
        "Eine CDAR-Nachricht",
        "Un message CDAR"),
        InvoiceStatusSyntax.SdiNotification => Pick(language,
        "An SDI outcome (NotificaEsitoCommittente)",
        "Ein SDI-Ergebnis (NotificaEsitoCommittente)",
        "Un résultat SDI (NotificaEsitoCommittente)"),
        InvoiceStatusSyntax.SpainUbl => Pick(language,
        "A Spanish status message",
        "Eine spanische Statusnachricht",
        "Un message de statut espagnol"),
        InvoiceStatusSyntax.CroatiaEReporting => Pick(language,
        "A Croatian e-reporting message",
        "Eine kroatische eIzvještavanje-Meldung",
        "Un message eIzvještavanje croate"),
        _ => Pick(language,
        "A Peppol Message Level Response",
        "Eine Peppol Message Level Response",
        "Une Peppol Message Level Response"),
    };

    /// <summary>The name of a data a status message can carry.</summary>
    internal static string FieldName(InvoiceStatusField field, EInvoiceReportLanguage language) => field switch
    {
        InvoiceStatusField.Amounts => Pick(language,
        "amounts",
        "die Beträge",
        "les montants"),
        InvoiceStatusField.IssuerWithoutName => Pick(language,
        "invoice issuer without a name",
        "einen Rechnungsaussteller ohne Namen",
        "un émetteur de la facture sans nom"),
        InvoiceStatusField.RecipientWithoutName => Pick(language,
        "invoice recipient without a name",
        "einen Rechnungsempfänger ohne Namen",
        "un destinataire de la facture sans nom"),
        InvoiceStatusField.IssuerOrRecipientAddress => Pick(language,
        "electronic address of the invoice issuer or recipient",
        "die elektronische Adresse des Rechnungsausstellers oder -empfängers",
        "l'adresse électronique de l'émetteur ou du destinataire de la facture"),
        InvoiceStatusField.OtherContact => Pick(language,
        "contact other than the sender's",
        "einen anderen Kontakt als den des Absenders",
        "un contact autre que celui de l'expéditeur"),
        InvoiceStatusField.TransmissionId => Pick(language,
        "transmission identifier",
        "die Übertragungskennung",
        "l'identifiant de transmission"),
        InvoiceStatusField.FileName => Pick(language,
        "file name",
        "den Dateinamen",
        "le nom de fichier"),
        InvoiceStatusField.ReasonSuggestion => Pick(language,
        "suggestion for a reason",
        "den Lösungsvorschlag zu einem Grund",
        "la suggestion d'un motif"),
        InvoiceStatusField.InvoiceRecipient => Pick(language,
        "invoice recipient",
        "den Rechnungsempfänger",
        "le destinataire de la facture"),
        InvoiceStatusField.PartyContact => Pick(language,
        "contact of a party",
        "den Kontakt einer Partei",
        "le contact d'une partie"),
        InvoiceStatusField.Note => Pick(language,
        "note",
        "die Notiz",
        "la note"),
        InvoiceStatusField.ReasonFieldOrValue => Pick(language,
        "field or expected value for a reason",
        "das Feld oder den erwarteten Wert eines Grundes",
        "le champ ou la valeur attendue d'un motif"),
        InvoiceStatusField.EffectiveDateNotPayment => Pick(language,
        "effective date other than a payment date",
        "ein anderes Wirksamkeitsdatum als ein Zahlungsdatum",
        "une date d'effet autre qu'une date de paiement"),
        InvoiceStatusField.Parties => Pick(language,
        "parties",
        "die Parteien",
        "les parties"),
        InvoiceStatusField.IssueTime => Pick(language,
        "issue time",
        "den Ausstellungszeitpunkt",
        "l'heure d'émission"),
        InvoiceStatusField.InvoiceTypeCode => Pick(language,
        "invoice type code",
        "den Rechnungsartcode",
        "le code de type de facture"),
        InvoiceStatusField.EffectiveDate => Pick(language,
        "effective date",
        "das Wirksamkeitsdatum",
        "la date d'effet"),
        InvoiceStatusField.FullIssueDate => Pick(language,
        "full invoice issue date (only its year is written)",
        "das vollständige Rechnungsdatum (nur das Jahr wird geschrieben)",
        "la date d'émission complète de la facture (seule l'année est écrite)"),
        InvoiceStatusField.IssueDateWithoutNumber => Pick(language,
        "invoice issue date without an invoice number",
        "ein Rechnungsdatum ohne Rechnungsnummer",
        "une date d'émission de la facture sans numéro de facture"),
        InvoiceStatusField.NumberWithoutIssueDate => Pick(language,
        "invoice number without an invoice issue date (the invoice reference needs both)",
        "eine Rechnungsnummer ohne Rechnungsdatum (der Rechnungsverweis braucht beides)",
        "un numéro de facture sans date d'émission (la référence de la facture exige les deux)"),
        InvoiceStatusField.IssuerAddressOrScheme => Pick(language,
        "electronic address or identifier scheme of the invoice issuer (only its tax number and name are written)",
        "die elektronische Adresse oder das Kennungsschema des Rechnungsausstellers (nur Steuernummer und Name werden geschrieben)",
        "l'adresse électronique ou le schéma d'identifiant de l'émetteur de la facture (seuls son numéro fiscal et son nom sont écrits)"),
        InvoiceStatusField.Reasons => Pick(language,
        "reasons",
        "die Gründe",
        "les motifs"),
        InvoiceStatusField.PartyDetails => Pick(language,
        "names, electronic addresses or contacts of the parties (only the tax numbers of the invoice issuer and recipient are written)",
        "Namen, elektronische Adressen oder Kontakte der Parteien (nur die Steuernummern von Rechnungsaussteller und -empfänger werden geschrieben)",
        "les noms, adresses électroniques ou contacts des parties (seuls les numéros fiscaux de l'émetteur et du destinataire de la facture sont écrits)"),
        InvoiceStatusField.AmountSplit => Pick(language,
        "split of the amount by VAT rate (the sum is written)",
        "die Aufteilung des Betrags nach Steuersatz (die Summe wird geschrieben)",
        "la ventilation du montant par taux de TVA (la somme est écrite)"),
        _ => Pick(language,
        "reason code, field or suggestion (only the reason texts are written)",
        "Code, Feld oder Lösungsvorschlag eines Grundes (nur die Texte der Gründe werden geschrieben)",
        "le code, le champ ou la suggestion d'un motif (seuls les textes des motifs sont écrits)"),
    };

    /// <summary>
    /// Any language value other than German or French, including an enum value with no named
    /// member, falls back to the English text. Every call site must therefore supply all three
    /// versions, even where only one is used.
    /// </summary>
    private static string Pick(EInvoiceReportLanguage language, string english, string german, string french) => language switch
    {
        EInvoiceReportLanguage.German => german,
        EInvoiceReportLanguage.French => french,
        _ => english,
    };
}

/*
 * Holds the labels of the readable invoice view in five languages, plus the number and date
 * formats each language is printed with. The strings sit in one frozen table keyed by a label
 * identifier. Each value is an array read by language position. Get and Find pick the column
 * through Index, which sends any out-of-range language to column 0, the English one. Culture
 * builds a CultureInfo for a language on its first request: Fixed overrides the separators and the
 * date and time patterns, makes the culture read-only, and the result is cached in Cultures, so
 * later calls for that language return the same instance. Tag and IsRightToLeft give the language
 * tag and text direction for the same language values, and no call order is needed because the
 * table is complete once the type is initialised.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The strings of the invoice view, gathered in one place. Each carries its value in all
/// five languages.
///
/// Cultures are built here rather than looked up. A machine missing a culture's data must
/// not turn into a render failure, so a missing culture falls back to the invariant one.
/// </summary>
internal static class InvoiceViewText
{
    /// <summary>
    /// Number of languages. It is the length that every value array in Entries and the Cultures
    /// cache must have. Index maps any language whose integer value is below 0 or at least this
    /// number to 0. Adding a language therefore needs this raised, one more string in every entry,
    /// a case in Create and a case in Tag. An entry with fewer than five strings would only fail,
    /// with IndexOutOfRangeException, when a language past its end is asked for.
    /// </summary>
    public const int LanguageCount = 5;

    /// <summary>
    /// One slot per language index, filled on demand by Culture and never cleared; a null slot
    /// means that language's culture has not been built yet. Slots are written without a lock, and
    /// the comment in Culture explains why a second build is harmless. Slot 4 ends up holding an
    /// adjusted clone of the invariant culture rather than a named culture.
    /// </summary>
    private static readonly CultureInfo[] Cultures = new CultureInfo[LanguageCount];

    /// <summary>
    /// Label table keyed by an identifier. Each value holds its five translations in the order
    /// English, German, French, Italian, Arabic, which matches the indices Create gives to de-DE,
    /// fr-FR and it-IT (1 to 3), with Arabic at 4. Keys compare ordinally, so they are
    /// case-sensitive: "severity.Fatal" is found, "severity.fatal" is not. The initializer uses the
    /// indexer, so a key written twice keeps the later array instead of throwing. Keys for coded
    /// values are a prefix plus the code, as in "vat.S", "means.58" or "unit.HUR". Freezing makes
    /// the table unchangeable after static initialisation, so reads need no locking.
    /// </summary>
    public static FrozenDictionary<string, string[]> Entries { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["title"]            = new[] { "Invoice", "Rechnung", "Facture", "Fattura", "فاتورة" },
        ["title.326"]        = new[] { "Partial invoice", "Teilrechnung", "Facture partielle", "Fattura parziale", "فاتورة جزئية" },
        ["title.380"]        = new[] { "Commercial invoice", "Rechnung", "Facture", "Fattura", "فاتورة تجارية" },
        ["title.381"]        = new[] { "Credit note", "Gutschrift", "Avoir", "Nota di credito", "إشعار دائن" },
        ["title.384"]        = new[] { "Corrected invoice", "Korrigierte Rechnung", "Facture rectificative", "Fattura rettificativa", "فاتورة مصححة" },
        ["title.386"]        = new[] { "Prepayment invoice", "Vorauszahlungsrechnung", "Facture d'acompte", "Fattura di acconto", "فاتورة دفعة مسبقة" },
        ["title.389"]        = new[] { "Self-billed invoice", "Rechnung im Gutschriftsverfahren", "Autofacture", "Autofattura", "فاتورة ذاتية" },
        ["title.261"]        = new[] { "Self-billed credit note", "Gutschrift im Gutschriftsverfahren", "Avoir autofacturé", "Nota di credito in autofatturazione", "إشعار دائن ذاتي" },
        ["title.527"]        = new[] { "Self-billed debit note", "Belastungsanzeige im Gutschriftsverfahren", "Note de débit autofacturée", "Nota di debito in autofatturazione", "إشعار مدين ذاتي" },
        ["title.875"]        = new[] { "Partial construction invoice", "Abschlagsrechnung (Bauleistung)", "Facture partielle de travaux", "Fattura parziale lavori", "فاتورة أشغال جزئية" },
        ["title.876"]        = new[] { "Partial final construction invoice", "Teilschlussrechnung (Bauleistung)", "Facture partielle finale de travaux", "Fattura parziale finale lavori", "فاتورة أشغال جزئية نهائية" },
        ["title.877"]        = new[] { "Final construction invoice", "Schlussrechnung (Bauleistung)", "Facture finale de travaux", "Fattura finale lavori", "فاتورة أشغال نهائية" },

        ["section.document"]      = new[] { "Invoice data", "Rechnungsdaten", "Données de la facture", "Dati della fattura", "بيانات الفاتورة" },
        ["section.source"]        = new[] { "Source file", "Quelldatei", "Fichier source", "File di origine", "الملف المصدر" },
        ["section.lines"]         = new[] { "Invoice lines", "Rechnungspositionen", "Lignes de facture", "Righe della fattura", "بنود الفاتورة" },
        ["section.loss"]          = new[] { "Notes on the conversion", "Hinweise zur Umwandlung", "Remarques sur la conversion", "Note sulla conversione", "ملاحظات حول التحويل" },
        ["section.validation"]    = new[] { "Validation report", "Prüfbericht", "Rapport de validation", "Rapporto di validazione", "تقرير التحقق" },
        ["section.adjustments"]   = new[] { "Financial adjustments", "Finanzielle Anpassungen", "Ajustements financiers", "Rettifiche finanziarie", "التسويات المالية" },
        ["section.lineSeller"]    = new[] { "Vendor of the line", "Verkäufer der Position", "Vendeur de la ligne", "Venditore della riga", "بائع البند" },
        ["section.lineSellerAddress"] = new[] { "Postal address of the vendor of the line", "Anschrift des Verkäufers der Position", "Adresse postale du vendeur de la ligne", "Indirizzo del venditore della riga", "العنوان البريدي لبائع البند" },
        ["section.manufacturer"]  = new[] { "Manufacturer", "Hersteller", "Fabricant", "Produttore", "الصانع" },
        ["section.manufacturerAddress"] = new[] { "Manufacturer postal address", "Anschrift des Herstellers", "Adresse postale du fabricant", "Indirizzo del produttore", "العنوان البريدي للصانع" },

        ["BG-1"]  = new[] { "Invoice note", "Bemerkung zur Rechnung", "Note de la facture", "Nota della fattura", "ملاحظة الفاتورة" },
        ["BG-3"]  = new[] { "Preceding invoice", "Vorausgegangene Rechnung", "Facture antérieure", "Fattura precedente", "الفاتورة السابقة" },
        ["BG-4"]  = new[] { "Seller", "Verkäufer", "Vendeur", "Venditore", "البائع" },
        ["BG-5"]  = new[] { "Seller postal address", "Anschrift des Verkäufers", "Adresse postale du vendeur", "Indirizzo del venditore", "العنوان البريدي للبائع" },
        ["BG-6"]  = new[] { "Seller contact", "Kontakt des Verkäufers", "Contact du vendeur", "Contatto del venditore", "جهة اتصال البائع" },
        ["BG-7"]  = new[] { "Buyer", "Käufer", "Acheteur", "Acquirente", "المشتري" },
        ["BG-8"]  = new[] { "Buyer postal address", "Anschrift des Käufers", "Adresse postale de l'acheteur", "Indirizzo dell'acquirente", "العنوان البريدي للمشتري" },
        ["BG-9"]  = new[] { "Buyer contact", "Kontakt des Käufers", "Contact de l'acheteur", "Contatto dell'acquirente", "جهة اتصال المشتري" },
        ["BG-10"] = new[] { "Payee", "Zahlungsempfänger", "Bénéficiaire", "Beneficiario", "المستفيد من الدفع" },
        ["BG-11"] = new[] { "Seller tax representative", "Steuerlicher Vertreter des Verkäufers", "Représentant fiscal du vendeur", "Rappresentante fiscale del venditore", "الممثل الضريبي للبائع" },
        ["BG-12"] = new[] { "Tax representative postal address", "Anschrift des steuerlichen Vertreters", "Adresse postale du représentant fiscal", "Indirizzo del rappresentante fiscale", "العنوان البريدي للممثل الضريبي" },
        ["BG-13"] = new[] { "Delivery information", "Lieferinformationen", "Informations de livraison", "Informazioni sulla consegna", "معلومات التسليم" },
        ["BG-14"] = new[] { "Invoicing period", "Abrechnungszeitraum", "Période de facturation", "Periodo di fatturazione", "فترة الفوترة" },
        ["BG-15"] = new[] { "Deliver to address", "Lieferanschrift", "Adresse de livraison", "Indirizzo di consegna", "عنوان التسليم" },
        ["BG-16"] = new[] { "Payment instructions", "Zahlungsanweisungen", "Instructions de paiement", "Istruzioni di pagamento", "تعليمات الدفع" },
        ["BG-17"] = new[] { "Credit transfer", "Überweisung", "Virement", "Bonifico", "تحويل بنكي" },
        ["BG-18"] = new[] { "Payment card information", "Kartenzahlung", "Carte de paiement", "Carta di pagamento", "معلومات بطاقة الدفع" },
        ["BG-19"] = new[] { "Direct debit", "Lastschrift", "Prélèvement", "Addebito diretto", "اقتطاع مباشر" },
        ["BG-20"] = new[] { "Document level allowance", "Nachlass auf Dokumentenebene", "Remise au niveau du document", "Sconto a livello di documento", "خصم على مستوى الوثيقة" },
        ["BG-21"] = new[] { "Document level charge", "Zuschlag auf Dokumentenebene", "Charge au niveau du document", "Maggiorazione a livello di documento", "رسم على مستوى الوثيقة" },
        ["BG-22"] = new[] { "Document totals", "Gesamtbeträge", "Montants totaux", "Totali del documento", "مجاميع الوثيقة" },
        ["BG-23"] = new[] { "VAT breakdown", "Aufschlüsselung der Umsatzsteuer", "Ventilation de la TVA", "Riepilogo IVA", "تفصيل الضريبة على القيمة المضافة" },
        ["BG-24"] = new[] { "Additional supporting document", "Rechnungsbegründende Unterlage", "Pièce justificative", "Documento di supporto", "وثيقة داعمة" },
        ["BG-25"] = new[] { "Invoice line", "Rechnungsposition", "Ligne de facture", "Riga di fattura", "بند الفاتورة" },
        ["BG-26"] = new[] { "Invoice line period", "Abrechnungszeitraum der Position", "Période de la ligne", "Periodo della riga", "فترة البند" },
        ["BG-27"] = new[] { "Invoice line allowance", "Nachlass auf Positionsebene", "Remise sur la ligne", "Sconto sulla riga", "خصم على البند" },
        ["BG-28"] = new[] { "Invoice line charge", "Zuschlag auf Positionsebene", "Charge sur la ligne", "Maggiorazione sulla riga", "رسم على البند" },
        ["BG-29"] = new[] { "Price details", "Preisdetails", "Détails du prix", "Dettagli del prezzo", "تفاصيل السعر" },
        ["BG-30"] = new[] { "Line VAT information", "Umsatzsteuer der Position", "TVA de la ligne", "IVA della riga", "الضريبة على القيمة المضافة للبند" },
        ["BG-31"] = new[] { "Item information", "Artikelinformationen", "Informations sur l'article", "Informazioni sull'articolo", "معلومات السلعة" },
        ["BG-32"] = new[] { "Item attribute", "Artikeleigenschaft", "Attribut de l'article", "Attributo dell'articolo", "خاصية السلعة" },
        ["BG-35"] = new[] { "Cash discount", "Skonto", "Escompte", "Sconto per pagamento anticipato", "خصم الدفع المبكر" },
        ["BG-36"] = new[] { "Late payment interest", "Verzugszinsen", "Intérêts de retard", "Interessi di mora", "فوائد التأخير" },

        ["BT-1"] = new[] { "Invoice number", "Rechnungsnummer", "Numéro de facture", "Numero della fattura", "رقم الفاتورة" },
        ["BT-2"] = new[] { "Issue date", "Rechnungsdatum", "Date d'émission", "Data di emissione", "تاريخ الإصدار" },
        ["BT-166"] = new[] { "Issue time", "Uhrzeit der Ausstellung", "Heure d'émission", "Ora di emissione", "وقت الإصدار" },
        ["BT-3"] = new[] { "Invoice type code", "Rechnungsart", "Type de facture", "Tipo di documento", "نوع الفاتورة" },
        ["BT-5"] = new[] { "Invoice currency", "Rechnungswährung", "Devise de la facture", "Valuta della fattura", "عملة الفاتورة" },
        ["BT-6"] = new[] { "VAT accounting currency", "Währung der Umsatzsteuer", "Devise de comptabilisation de la TVA", "Valuta di contabilizzazione dell'IVA", "عملة احتساب الضريبة على القيمة المضافة" },
        ["BT-167"] = new[] { "Exchange rate", "Wechselkurs", "Taux de change", "Tasso di cambio", "سعر الصرف" },
        ["BT-7"] = new[] { "VAT point date", "Steuerfälligkeitsdatum", "Date d'exigibilité de la TVA", "Data di esigibilità dell'IVA", "تاريخ استحقاق الضريبة" },
        ["BT-8"] = new[] { "VAT point date code", "Code des Steuerfälligkeitsdatums", "Code de la date d'exigibilité de la TVA", "Codice della data di esigibilità dell'IVA", "رمز تاريخ استحقاق الضريبة" },
        ["BT-9"] = new[] { "Payment due date", "Fälligkeitsdatum", "Date d'échéance", "Data di scadenza", "تاريخ استحقاق الدفع" },
        ["BT-10"] = new[] { "Buyer reference", "Käuferreferenz", "Référence de l'acheteur", "Riferimento dell'acquirente", "مرجع المشتري" },
        ["BT-11"] = new[] { "Project reference", "Projektreferenz", "Référence du projet", "Riferimento al progetto", "مرجع المشروع" },
        ["BT-12"] = new[] { "Contract reference", "Vertragsnummer", "Référence du contrat", "Riferimento al contratto", "مرجع العقد" },
        ["BT-13"] = new[] { "Purchase order reference", "Bestellnummer", "Référence de la commande", "Riferimento all'ordine d'acquisto", "مرجع طلب الشراء" },
        ["BT-14"] = new[] { "Sales order reference", "Auftragsnummer", "Référence de la commande client", "Riferimento all'ordine di vendita", "مرجع طلب البيع" },
        ["BT-15"] = new[] { "Receiving advice reference", "Wareneingangsmeldung", "Référence de l'avis de réception", "Riferimento all'avviso di ricevimento", "مرجع إشعار الاستلام" },
        ["BT-16"] = new[] { "Despatch advice reference", "Versandanzeige", "Référence de l'avis d'expédition", "Riferimento al documento di trasporto", "مرجع إشعار الإرسال" },
        ["BT-17"] = new[] { "Tender or lot reference", "Vergabe- oder Losnummer", "Référence de l'appel d'offres ou du lot", "Riferimento alla gara o al lotto", "مرجع طلب العروض أو الحصة" },
        ["BT-18"] = new[] { "Invoiced object identifier", "Objektkennung", "Identifiant de l'objet facturé", "Identificativo dell'oggetto fatturato", "معرّف الشيء المفوتر" },
        ["BT-19"] = new[] { "Buyer accounting reference", "Buchungsreferenz des Käufers", "Référence comptable de l'acheteur", "Riferimento contabile dell'acquirente", "المرجع المحاسبي للمشتري" },
        ["BT-20"] = new[] { "Payment terms", "Zahlungsbedingungen", "Conditions de paiement", "Condizioni di pagamento", "شروط الدفع" },
        ["BT-21"] = new[] { "Invoice note subject code", "Betreff der Bemerkung", "Code du sujet de la note", "Codice dell'argomento della nota", "رمز موضوع الملاحظة" },
        ["BT-22"] = new[] { "Invoice note", "Bemerkung", "Note", "Nota", "ملاحظة" },
        ["BT-23"] = new[] { "Business process type", "Prozesskennung", "Type de processus métier", "Tipo di processo", "نوع العملية التجارية" },
        ["BT-24"] = new[] { "Specification identifier", "Spezifikationskennung", "Identifiant de spécification", "Identificativo della specifica", "معرّف المواصفة" },
        ["BT-25"] = new[] { "Preceding invoice reference", "Nummer der vorausgegangenen Rechnung", "Référence de la facture antérieure", "Riferimento alla fattura precedente", "مرجع الفاتورة السابقة" },
        ["BT-26"] = new[] { "Preceding invoice issue date", "Datum der vorausgegangenen Rechnung", "Date de la facture antérieure", "Data della fattura precedente", "تاريخ إصدار الفاتورة السابقة" },

        ["edition"]                 = new[] { "EN 16931 edition", "Ausgabe der EN 16931", "Édition de l'EN 16931", "Edizione della EN 16931", "إصدار المعيار EN 16931" },
        ["party.name"]              = new[] { "Name", "Name", "Raison sociale", "Denominazione", "الاسم" },
        ["party.tradingName"]       = new[] { "Trading name", "Handelsname", "Nom commercial", "Nome commerciale", "الاسم التجاري" },
        ["party.identifier"]        = new[] { "Identifier", "Kennung", "Identifiant", "Identificativo", "المعرّف" },
        ["party.legalId"]           = new[] { "Legal registration identifier", "Registernummer", "Identifiant d'enregistrement légal", "Numero di registrazione", "معرّف التسجيل القانوني" },
        ["party.vatId"]             = new[] { "VAT identifier", "Umsatzsteuer-Identifikationsnummer", "Numéro de TVA", "Partita IVA", "رقم التعريف في الضريبة على القيمة المضافة" },
        ["party.taxNumber"]         = new[] { "Tax registration identifier", "Steuernummer", "Identifiant fiscal", "Codice fiscale", "المعرّف الضريبي" },
        ["party.legalInfo"]         = new[] { "Additional legal information", "Weitere rechtliche Informationen", "Informations juridiques complémentaires", "Informazioni legali aggiuntive", "معلومات قانونية إضافية" },
        ["party.electronicAddress"] = new[] { "Electronic address", "Elektronische Adresse", "Adresse électronique", "Indirizzo elettronico", "العنوان الإلكتروني" },

        ["address.line1"]       = new[] { "Address line 1", "Straße", "Ligne d'adresse 1", "Riga dell'indirizzo 1", "سطر العنوان 1" },
        ["address.line2"]       = new[] { "Address line 2", "Adresszusatz", "Ligne d'adresse 2", "Riga dell'indirizzo 2", "سطر العنوان 2" },
        ["address.line3"]       = new[] { "Address line 3", "Adresszeile 3", "Ligne d'adresse 3", "Riga dell'indirizzo 3", "سطر العنوان 3" },
        ["address.city"]        = new[] { "City", "Ort", "Ville", "Città", "المدينة" },
        ["address.postCode"]    = new[] { "Post code", "Postleitzahl", "Code postal", "CAP", "الرمز البريدي" },
        ["address.subdivision"] = new[] { "Country subdivision", "Bundesland oder Region", "Subdivision du pays", "Provincia o regione", "الجهة أو الإقليم" },
        ["address.country"]     = new[] { "Country code", "Ländercode", "Code pays", "Codice del paese", "رمز البلد" },

        ["contact.name"]  = new[] { "Contact point", "Kontaktstelle", "Point de contact", "Referente", "جهة الاتصال" },
        ["contact.phone"] = new[] { "Telephone", "Telefon", "Téléphone", "Telefono", "الهاتف" },
        ["contact.email"] = new[] { "E-mail", "E-Mail", "Courriel", "E-mail", "البريد الإلكتروني" },

        ["BT-70"] = new[] { "Deliver to party name", "Name des Empfängers", "Nom du destinataire", "Nome del destinatario", "اسم المستلم" },
        ["BT-71"] = new[] { "Deliver to location identifier", "Kennung des Lieferorts", "Identifiant du lieu de livraison", "Identificativo del luogo di consegna", "معرّف مكان التسليم" },
        ["BT-72"] = new[] { "Actual delivery date", "Lieferdatum", "Date de livraison", "Data di consegna", "تاريخ التسليم الفعلي" },
        ["period.start"] = new[] { "Start date", "Beginn", "Date de début", "Data di inizio", "تاريخ البداية" },
        ["period.end"]   = new[] { "End date", "Ende", "Date de fin", "Data di fine", "تاريخ النهاية" },

        ["BT-81"] = new[] { "Payment means type code", "Zahlungsart", "Moyen de paiement", "Mezzo di pagamento", "رمز وسيلة الدفع" },
        ["BT-82"] = new[] { "Payment means text", "Zahlungsart (Text)", "Libellé du moyen de paiement", "Descrizione del mezzo di pagamento", "وصف وسيلة الدفع" },
        ["BT-83"] = new[] { "Remittance information", "Verwendungszweck", "Référence de paiement", "Causale del pagamento", "مرجع الدفع" },
        ["BT-84"] = new[] { "Payment account identifier", "Kontonummer (IBAN)", "Identifiant du compte de paiement (IBAN)", "Conto di pagamento (IBAN)", "معرّف حساب الدفع" },
        ["BT-85"] = new[] { "Payment account name", "Kontoinhaber", "Nom du compte de paiement", "Intestatario del conto", "اسم حساب الدفع" },
        ["BT-86"] = new[] { "Payment service provider identifier", "Kennung des Zahlungsdienstleisters (BIC)", "Identifiant du prestataire de paiement (BIC)", "Identificativo del prestatore di servizi di pagamento (BIC)", "معرّف مقدم خدمة الدفع" },
        ["BT-87"] = new[] { "Payment card primary account number", "Kartennummer", "Numéro de la carte", "Numero della carta", "رقم بطاقة الدفع" },
        ["BT-88"] = new[] { "Payment card holder name", "Karteninhaber", "Titulaire de la carte", "Titolare della carta", "اسم حامل البطاقة" },
        ["card.network"] = new[] { "Card network", "Kartennetz", "Réseau de la carte", "Circuito della carta", "شبكة البطاقة" },
        ["BT-89"] = new[] { "Mandate reference identifier", "Mandatsreferenz", "Référence du mandat", "Riferimento del mandato", "مرجع التفويض" },
        ["BT-90"] = new[] { "Bank assigned creditor identifier", "Gläubiger-Identifikationsnummer", "Identifiant créancier", "Identificativo del creditore", "معرّف الدائن" },
        ["BT-91"] = new[] { "Debited account identifier", "Belastetes Konto", "Compte débité", "Conto addebitato", "الحساب المدين" },
        ["debit.accountName"] = new[] { "Debited account name", "Inhaber des belasteten Kontos", "Titulaire du compte débité", "Intestatario del conto addebitato", "اسم صاحب الحساب المدين" },
        ["debit.provider"]    = new[] { "Debtor's payment service provider", "Zahlungsdienstleister des Schuldners", "Prestataire de paiement du débiteur", "Prestatore di servizi di pagamento del debitore", "مقدم خدمة الدفع للمدين" },

        ["BT-170"] = new[] { "Discount until", "Skonto bis", "Escompte jusqu'au", "Sconto fino al", "الخصم حتى" },
        ["BT-171"] = new[] { "Discount percentage", "Skontosatz", "Pourcentage d'escompte", "Percentuale di sconto", "نسبة الخصم" },
        ["BT-172"] = new[] { "Discount amount", "Skontobetrag", "Montant de l'escompte", "Importo dello sconto", "مبلغ الخصم" },
        ["BT-181"] = new[] { "Interest from", "Zinsen ab", "Intérêts à partir du", "Interessi dal", "الفوائد ابتداء من" },
        ["BT-182"] = new[] { "Yearly interest rate", "Jahreszinssatz", "Taux d'intérêt annuel", "Tasso di interesse annuo", "سعر الفائدة السنوي" },
        ["BT-183"] = new[] { "Interest amount", "Zinsbetrag", "Montant des intérêts", "Importo degli interessi", "مبلغ الفوائد" },
        ["BT-179"] = new[] { "Charges collected for a third party", "Für Dritte vereinnahmte Beträge", "Frais perçus pour le compte de tiers", "Spese riscosse per conto di terzi", "مبالغ محصلة لحساب الغير" },
        ["BT-202"] = new[] { "Preceding invoice type", "Art der vorausgegangenen Rechnung", "Type de la facture antérieure", "Tipo della fattura precedente", "نوع الفاتورة السابقة" },

        ["ac.amount"]     = new[] { "Amount", "Betrag", "Montant", "Importo", "المبلغ" },
        ["ac.base"]       = new[] { "Base amount", "Grundbetrag", "Montant de base", "Importo di base", "المبلغ الأساسي" },
        ["ac.percentage"] = new[] { "Percentage", "Prozentsatz", "Pourcentage", "Percentuale", "النسبة المئوية" },
        ["ac.reason"]     = new[] { "Reason", "Grund", "Motif", "Motivo", "السبب" },
        ["ac.reasonCode"] = new[] { "Reason code", "Code des Grundes", "Code du motif", "Codice del motivo", "رمز السبب" },

        ["vat.category"]              = new[] { "VAT category code", "Umsatzsteuerkategorie", "Catégorie de TVA", "Categoria IVA", "فئة الضريبة على القيمة المضافة" },
        ["vat.rate"]                  = new[] { "VAT rate", "Umsatzsteuersatz", "Taux de TVA", "Aliquota IVA", "سعر الضريبة على القيمة المضافة" },
        ["vat.exemptionReason"]       = new[] { "VAT exemption reason text", "Befreiungsgrund", "Motif d'exonération", "Motivo dell'esenzione", "سبب الإعفاء" },
        ["vat.exemptionReasonCode"]   = new[] { "VAT exemption reason code", "Code des Befreiungsgrundes", "Code du motif d'exonération", "Codice del motivo dell'esenzione", "رمز سبب الإعفاء" },

        ["BT-106"] = new[] { "Sum of invoice line net amounts", "Summe der Nettobeträge der Positionen", "Somme des montants nets des lignes", "Somma degli importi netti delle righe", "مجموع المبالغ الصافية للبنود" },
        ["BT-107"] = new[] { "Sum of allowances on document level", "Summe der Nachlässe", "Somme des remises", "Somma degli sconti", "مجموع الخصومات على مستوى الوثيقة" },
        ["BT-108"] = new[] { "Sum of charges on document level", "Summe der Zuschläge", "Somme des charges", "Somma delle maggiorazioni", "مجموع الرسوم على مستوى الوثيقة" },
        ["BT-109"] = new[] { "Invoice total amount without VAT", "Gesamtbetrag ohne Umsatzsteuer", "Montant total hors TVA", "Totale imponibile", "المبلغ الإجمالي دون احتساب الضريبة" },
        ["BT-110"] = new[] { "Invoice total VAT amount", "Umsatzsteuer gesamt", "Montant total de la TVA", "Totale IVA", "المبلغ الإجمالي للضريبة على القيمة المضافة" },
        ["BT-111"] = new[] { "Invoice total VAT amount in accounting currency", "Umsatzsteuer gesamt in der Buchungswährung", "Montant total de la TVA en devise de comptabilisation", "Totale IVA nella valuta di contabilizzazione", "المبلغ الإجمالي للضريبة بعملة المحاسبة" },
        ["BT-112"] = new[] { "Invoice total amount with VAT", "Gesamtbetrag einschließlich Umsatzsteuer", "Montant total TVA comprise", "Totale del documento", "المبلغ الإجمالي مع احتساب الضريبة" },
        ["BT-113"] = new[] { "Paid amount", "Gezahlter Betrag", "Montant payé", "Importo pagato", "المبلغ المدفوع" },
        ["BT-114"] = new[] { "Rounding amount", "Rundungsbetrag", "Montant d'arrondi", "Arrotondamento", "مبلغ التقريب" },
        ["BT-115"] = new[] { "Amount due for payment", "Fälliger Betrag", "Montant à payer", "Importo dovuto", "المبلغ المستحق للدفع" },
        ["BT-116"] = new[] { "VAT category taxable amount", "Steuerbasisbetrag", "Base imposable", "Imponibile", "الوعاء الضريبي للفئة" },
        ["BT-117"] = new[] { "VAT category tax amount", "Steuerbetrag", "Montant de la TVA", "Imposta", "مبلغ الضريبة للفئة" },

        ["BT-122"] = new[] { "Supporting document reference", "Kennung der Unterlage", "Référence du document", "Riferimento al documento", "مرجع الوثيقة الداعمة" },
        ["BT-123"] = new[] { "Supporting document description", "Beschreibung der Unterlage", "Description du document", "Descrizione del documento", "وصف الوثيقة الداعمة" },
        ["BT-124"] = new[] { "External document location", "Speicherort der Unterlage", "Emplacement externe du document", "Indirizzo esterno del documento", "الموقع الخارجي للوثيقة" },
        ["BT-125"] = new[] { "Attached document", "Angehängte Unterlage", "Document joint", "Documento allegato", "الوثيقة المرفقة" },
        ["attachment.embedded"] = new[] { "embedded in this file", "in dieser Datei eingebettet", "incorporé dans ce fichier", "incorporato in questo file", "مضمّنة في هذا الملف" },
        ["attachment.bytes"]    = new[] { "bytes", "Bytes", "octets", "byte", "بايت" },

        ["BT-126"] = new[] { "Invoice line identifier", "Positionsnummer", "Identifiant de la ligne", "Numero della riga", "معرّف البند" },
        ["BT-127"] = new[] { "Invoice line note", "Bemerkung zur Position", "Note de la ligne", "Nota della riga", "ملاحظة البند" },
        ["BT-128"] = new[] { "Invoice line object identifier", "Objektkennung der Position", "Identifiant d'objet de la ligne", "Identificativo dell'oggetto della riga", "معرّف الشيء في البند" },
        ["BT-129"] = new[] { "Invoiced quantity", "Menge", "Quantité facturée", "Quantità", "الكمية المفوترة" },
        ["BT-130"] = new[] { "Unit of measure", "Einheit", "Unité de mesure", "Unità di misura", "وحدة القياس" },
        ["BT-131"] = new[] { "Invoice line net amount", "Nettobetrag der Position", "Montant net de la ligne", "Importo netto della riga", "المبلغ الصافي للبند" },
        ["BT-132"] = new[] { "Referenced purchase order line", "Bestellposition", "Ligne de commande référencée", "Riga dell'ordine d'acquisto", "بند طلب الشراء المرجعي" },
        ["BT-133"] = new[] { "Invoice line buyer accounting reference", "Buchungsreferenz der Position", "Référence comptable de la ligne", "Riferimento contabile della riga", "المرجع المحاسبي للبند" },
        ["BT-146"] = new[] { "Item net price", "Nettopreis", "Prix net", "Prezzo netto", "السعر الصافي" },
        ["BT-147"] = new[] { "Item price discount", "Rabatt auf den Preis", "Remise sur le prix", "Sconto sul prezzo", "الخصم على السعر" },
        ["BT-148"] = new[] { "Item gross price", "Bruttopreis", "Prix brut", "Prezzo lordo", "السعر الإجمالي" },
        ["BT-149"] = new[] { "Item price base quantity", "Basismenge", "Quantité de base", "Quantità di base", "الكمية الأساسية للسعر" },
        ["BT-153"] = new[] { "Item name", "Artikelname", "Nom de l'article", "Nome dell'articolo", "اسم السلعة" },
        ["BT-154"] = new[] { "Item description", "Artikelbeschreibung", "Description de l'article", "Descrizione dell'articolo", "وصف السلعة" },
        ["BT-155"] = new[] { "Seller's item identifier", "Artikelnummer des Verkäufers", "Référence vendeur de l'article", "Codice articolo del venditore", "معرّف السلعة لدى البائع" },
        ["BT-156"] = new[] { "Buyer's item identifier", "Artikelnummer des Käufers", "Référence acheteur de l'article", "Codice articolo dell'acquirente", "معرّف السلعة لدى المشتري" },
        ["BT-157"] = new[] { "Item standard identifier", "Standardkennung des Artikels", "Identifiant standard de l'article", "Identificativo standard dell'articolo", "المعرّف القياسي للسلعة" },
        ["BT-158"] = new[] { "Item classification identifier", "Klassifizierung des Artikels", "Classification de l'article", "Classificazione dell'articolo", "تصنيف السلعة" },
        ["BT-159"] = new[] { "Item country of origin", "Herkunftsland", "Pays d'origine", "Paese di origine", "بلد منشأ السلعة" },
        ["BT-160"] = new[] { "Item attribute name", "Name der Eigenschaft", "Nom de l'attribut", "Nome dell'attributo", "اسم الخاصية" },
        ["BT-161"] = new[] { "Item attribute value", "Wert der Eigenschaft", "Valeur de l'attribut", "Valore dell'attributo", "قيمة الخاصية" },

        ["line.parent"]  = new[] { "Parent line", "Übergeordnete Position", "Ligne parente", "Riga padre", "البند الأصلي" },
        ["line.status"]  = new[] { "Line status code", "Statuscode der Position", "Code de statut de la ligne", "Codice di stato della riga", "رمز حالة البند" },
        ["line.subtype"] = new[] { "Line subtype", "Positionsart", "Type de ligne", "Tipo di riga", "نوع البند" },
        ["line.vatAmount"]              = new[] { "Line VAT amount", "Umsatzsteuerbetrag der Position", "Montant de TVA de la ligne", "Importo IVA della riga", "مبلغ الضريبة على القيمة المضافة للبند" },
        ["line.vatAmountInTaxCurrency"] = new[] { "Line VAT amount in the tax currency", "Umsatzsteuerbetrag der Position in der Steuerwährung", "Montant de TVA de la ligne dans la devise fiscale", "Importo IVA della riga nella valuta fiscale", "مبلغ الضريبة للبند بالعملة الضريبية" },
        ["line.grossAmount"]  = new[] { "Line total with VAT", "Positionsbetrag mit Umsatzsteuer", "Montant de la ligne TVA comprise", "Importo della riga IVA inclusa", "مبلغ البند مع احتساب الضريبة" },
        ["line.withoutAmounts"] = new[] { "Line without amounts", "Position ohne Beträge", "Ligne sans montants", "Riga senza importi", "بند دون مبالغ" },

        ["column.id"]       = new[] { "No.", "Pos.", "N°", "N.", "رقم" },
        ["column.item"]     = new[] { "Item", "Bezeichnung", "Désignation", "Descrizione", "السلعة" },
        ["column.quantity"] = new[] { "Quantity", "Menge", "Quantité", "Quantità", "الكمية" },
        ["column.unit"]     = new[] { "Unit", "Einheit", "Unité", "Unità", "الوحدة" },
        ["column.price"]    = new[] { "Net price", "Nettopreis", "Prix net", "Prezzo netto", "السعر الصافي" },
        ["column.vat"]      = new[] { "VAT", "USt.", "TVA", "IVA", "الضريبة" },
        ["column.net"]      = new[] { "Net amount", "Nettobetrag", "Montant net", "Importo netto", "المبلغ الصافي" },

        ["source.syntax"]   = new[] { "Syntax", "Syntax", "Syntaxe", "Sintassi", "الصيغة" },
        ["source.standard"] = new[] { "Standard", "Standard", "Norme", "Standard", "المعيار" },
        ["source.profile"]  = new[] { "Profile", "Profil", "Profil", "Profilo", "الملف التعريفي" },

        ["validation.profile"] = new[] { "Checked against", "Geprüft gegen", "Contrôlé selon", "Verificato rispetto a", "تم التحقق وفق" },
        ["validation.passed"]  = new[] { "No problems found.", "Keine Fehler gefunden.", "Aucun problème détecté.", "Nessun problema rilevato.", "لم يتم العثور على أي مشكلة." },
        ["severity.Fatal"]     = new[] { "Error", "Fehler", "Erreur", "Errore", "خطأ" },
        ["severity.Warning"]   = new[] { "Warning", "Warnung", "Avertissement", "Avviso", "تحذير" },

        ["yes"]    = new[] { "yes", "ja", "oui", "sì", "نعم" },
        ["footer"] = new[] { "Readable view of an electronic invoice. The XML file is the original.", "Lesbare Darstellung einer elektronischen Rechnung. Das Original ist die XML-Datei.", "Représentation lisible d'une facture électronique. L'original est le fichier XML.", "Rappresentazione leggibile di una fattura elettronica. L'originale è il file XML.", "عرض مقروء لفاتورة إلكترونية. ملف XML هو الأصل." },

        ["vat.S"]  = new[] { "Standard rate", "Normalsatz", "Taux normal", "Aliquota ordinaria", "السعر العادي" },
        ["vat.Z"]  = new[] { "Zero rated goods", "Nullsatz", "Taux zéro", "Aliquota zero", "سلع بسعر صفر" },
        ["vat.E"]  = new[] { "Exempt from VAT", "Steuerbefreit", "Exonéré de TVA", "Esente IVA", "معفى من الضريبة على القيمة المضافة" },
        ["vat.AE"] = new[] { "Reverse charge", "Umkehrung der Steuerschuldnerschaft", "Autoliquidation", "Inversione contabile", "التصفية العكسية" },
        ["vat.K"]  = new[] { "Intra-community supply", "Innergemeinschaftliche Lieferung", "Livraison intracommunautaire", "Cessione intracomunitaria", "توريد داخل الاتحاد الأوروبي" },
        ["vat.G"]  = new[] { "Export outside the EU", "Ausfuhr aus der EU", "Exportation hors de l'UE", "Esportazione fuori dall'UE", "تصدير خارج الاتحاد الأوروبي" },
        ["vat.O"]  = new[] { "Outside the scope of VAT", "Nicht steuerbar", "Hors du champ de la TVA", "Fuori campo IVA", "خارج نطاق الضريبة على القيمة المضافة" },
        ["vat.L"]  = new[] { "Canary Islands general indirect tax", "Allgemeine indirekte Steuer der Kanarischen Inseln", "Impôt indirect général des îles Canaries", "Imposta generale indiretta delle Canarie", "الضريبة العامة غير المباشرة لجزر الكناري" },
        ["vat.M"]  = new[] { "Tax for Ceuta and Melilla", "Steuer für Ceuta und Melilla", "Taxe de Ceuta et Melilla", "Imposta di Ceuta e Melilla", "ضريبة سبتة ومليلية" },

        ["means.1"]  = new[] { "Not defined", "Nicht definiert", "Non défini", "Non definito", "غير محدد" },
        ["means.10"] = new[] { "Cash", "Bar", "Espèces", "Contanti", "نقدا" },
        ["means.20"] = new[] { "Cheque", "Scheck", "Chèque", "Assegno", "شيك" },
        ["means.30"] = new[] { "Credit transfer", "Überweisung", "Virement", "Bonifico", "تحويل بنكي" },
        ["means.42"] = new[] { "Payment to bank account", "Zahlung auf ein Bankkonto", "Paiement sur un compte bancaire", "Pagamento su conto bancario", "دفع إلى حساب بنكي" },
        ["means.48"] = new[] { "Bank card", "Bankkarte", "Carte bancaire", "Carta bancaria", "بطاقة بنكية" },
        ["means.49"] = new[] { "Direct debit", "Lastschrift", "Prélèvement", "Addebito diretto", "اقتطاع مباشر" },
        ["means.57"] = new[] { "Standing agreement", "Dauerauftrag", "Accord permanent", "Accordo permanente", "اتفاق دائم" },
        ["means.58"] = new[] { "SEPA credit transfer", "SEPA-Überweisung", "Virement SEPA", "Bonifico SEPA", "تحويل SEPA" },
        ["means.59"] = new[] { "SEPA direct debit", "SEPA-Lastschrift", "Prélèvement SEPA", "Addebito diretto SEPA", "اقتطاع مباشر SEPA" },

        ["unit.C62"] = new[] { "unit", "Einheit", "unité", "unità", "وحدة" },
        ["unit.H87"] = new[] { "piece", "Stück", "pièce", "pezzo", "قطعة" },
        ["unit.HUR"] = new[] { "hour", "Stunde", "heure", "ora", "ساعة" },
        ["unit.MIN"] = new[] { "minute", "Minute", "minute", "minuto", "دقيقة" },
        ["unit.DAY"] = new[] { "day", "Tag", "jour", "giorno", "يوم" },
        ["unit.WEE"] = new[] { "week", "Woche", "semaine", "settimana", "أسبوع" },
        ["unit.MON"] = new[] { "month", "Monat", "mois", "mese", "شهر" },
        ["unit.ANN"] = new[] { "year", "Jahr", "an", "anno", "سنة" },
        ["unit.LS"]  = new[] { "lump sum", "Pauschale", "forfait", "forfait", "مبلغ جزافي" },
        ["unit.SET"] = new[] { "set", "Satz", "ensemble", "set", "مجموعة" },
        ["unit.KGM"] = new[] { "kilogram", "Kilogramm", "kilogramme", "chilogrammo", "كيلوغرام" },
        ["unit.MTR"] = new[] { "metre", "Meter", "mètre", "metro", "متر" },
        ["unit.KMT"] = new[] { "kilometre", "Kilometer", "kilomètre", "chilometro", "كيلومتر" },
        ["unit.MTK"] = new[] { "square metre", "Quadratmeter", "mètre carré", "metro quadrato", "متر مربع" },
        ["unit.LTR"] = new[] { "litre", "Liter", "litre", "litro", "لتر" },

        ["taxPoint.3"]   = new[] { "Invoice issue date", "Rechnungsdatum", "Date d'émission de la facture", "Data di emissione della fattura", "تاريخ إصدار الفاتورة" },
        ["taxPoint.35"]  = new[] { "Actual delivery date", "Lieferdatum", "Date de livraison", "Data di consegna", "تاريخ التسليم الفعلي" },
        ["taxPoint.432"] = new[] { "Paid to date", "Zahlungsdatum", "Date de paiement", "Data di pagamento", "تاريخ الدفع" },

        ["subtype.Detail"]      = new[] { "Detail", "Detail", "Détail", "Dettaglio", "تفصيل" },
        ["subtype.Group"]       = new[] { "Group", "Gruppe", "Groupe", "Gruppo", "مجموعة" },
        ["subtype.Information"] = new[] { "Information", "Information", "Information", "Informazione", "معلومة" },
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Only Arabic reads right to left. This compares the enum value directly rather than going
    /// through Index, so an out-of-range value is left to right, which fits its English fallback in
    /// Get and Culture.
    /// </summary>
    public static bool IsRightToLeft(InvoiceViewLanguage language) => language == InvoiceViewLanguage.Arabic;

    /// <summary>
    /// Language tag for the view. The default arm covers English and any out-of-range value, which
    /// matches the en-GB fallback in Index and Create. The Arabic tag names ar-MA, but Culture
    /// builds Arabic from the invariant culture, so for that language the tag and the culture used
    /// for numbers and dates differ.
    /// </summary>
    public static string Tag(InvoiceViewLanguage language) => language switch
    {
        InvoiceViewLanguage.German => "de-DE",
        InvoiceViewLanguage.French => "fr-FR",
        InvoiceViewLanguage.Italian => "it-IT",
        InvoiceViewLanguage.Arabic => "ar-MA",
        _ => "en-GB",
    };

    /// <summary>The string for a language. English when the language is out of range.</summary>
    public static string Get(string key, InvoiceViewLanguage language) => Entries[key][Index(language)];

    /// <summary>The string for a language, or null when the key is unknown.</summary>
    public static string? Find(string key, InvoiceViewLanguage language)
        => Entries.TryGetValue(key, out var entry) ? entry[Index(language)] : null;

    /// <summary>
    /// The culture a language's numbers and dates are written in, built once a language and shared;
    /// English when the language is out of range.
    /// </summary>
    public static CultureInfo Culture(InvoiceViewLanguage language)
    {
        // Clamped before the array is touched, so an out-of-range language shares English slot 0
        // instead of indexing past the end of Cultures.
        int index = Index(language);
        // Two threads may both build one; the cultures are read-only and alike, so either serves.
        return Cultures[index] ??= Create(index);
    }

    /// <summary>
    /// Maps a language to its column in Entries and its slot in Cultures by its integer value,
    /// sending values outside 0 to 4 to 0. For example, a value of 7 or -1 gives 0, so Get returns
    /// the English string and Culture returns the en-GB culture. The enum's integer values must
    /// therefore follow the column order of Entries.
    /// </summary>
    private static int Index(InvoiceViewLanguage language)
        => (int)language < 0 || (int)language >= LanguageCount ? 0 : (int)language;

    /// <summary>
    /// Builds the culture for one slot with explicit separators and an explicit short date pattern.
    /// Index 4 passes no name and starts from the invariant culture; index 0 and anything else
    /// unmatched get en-GB. Formatting 1234567.5 with "N2" gives 1,234,567.50 in English and
    /// 1.234.567,50 in German and Italian. French gives 1 234 567,50 with a narrow no-break space
    /// (U+202F) between groups, and Arabic gives the same with a no-break space (U+00A0). German
    /// and Italian share separators but differ in dates: day.month.year against day/month/year.
    /// </summary>
    private static CultureInfo Create(int index) => index switch
    {
        1 => Fixed("de-DE", ",", ".", "dd.MM.yyyy"),
        2 => Fixed("fr-FR", ",", "\u202F", "dd/MM/yyyy"),
        3 => Fixed("it-IT", ",", ".", "dd/MM/yyyy"),
        4 => Fixed(null, ",", "\u00A0", "dd/MM/yyyy"),
        _ => Fixed("en-GB", ".", ",", "dd/MM/yyyy"),
    };

    /// <summary>
    /// Adjusts a still-writable culture and returns it read-only. The date pattern must carry its
    /// separator at character index 2, after a two-digit day, as every pattern Create passes does,
    /// because the separator is read from that position.
    /// </summary>
    private static CultureInfo Fixed(string? name, string decimals, string thousands, string date)
    {
        // A null name means the invariant culture, and a name that cannot be resolved also ends up
        // invariant through Named. In both cases the separators and patterns set below are what
        // make the languages differ, while month and day names stay those of the invariant
        // culture.
        var culture = name is null ? Invariant() : Named(name);
        // n and d are this culture's own format objects, so setting them changes the culture
        // itself. That works only because the culture is still writable here, being either a fresh
        // CultureInfo or the clone from Invariant; ReadOnly at the end locks it.
        var n = culture.NumberFormat;
        // Decimal and group separators are set for plain numbers, percentages and currency alike,
        // so the "N", "P" and "C" formats of one value use the same marks. Leaving one kind out
        // would let, say, percentages keep the base culture's separators. Under French, 0.5
        // formatted with "N1" prints 0,5.
        n.NumberDecimalSeparator = decimals;
        // The group separator goes between groups of thousands. For French and Arabic it is a
        // no-break character, so in text layout that follows Unicode line breaking a long amount
        // is not split across two lines.
        n.NumberGroupSeparator = thousands;
        n.PercentDecimalSeparator = decimals;
        n.PercentGroupSeparator = thousands;
        n.CurrencyDecimalSeparator = decimals;
        n.CurrencyGroupSeparator = thousands;
        var d = culture.DateTimeFormat;
        // ShortDatePattern drives the "d" standard format and the date part of "g" and "G". In the
        // German pattern the dots are literal characters; the other languages use day/month/year.
        d.ShortDatePattern = date;
        // Takes the character at index 2: "dd.MM.yyyy" gives "." and "dd/MM/yyyy" gives "/". In a
        // pattern, "/" is a placeholder that formatting replaces with DateSeparator. Setting it
        // here keeps the slash patterns printing slashes whatever separator the base culture had.
        // The German "." is printed as written. A pattern shorter than three characters would
        // throw ArgumentOutOfRangeException.
        d.DateSeparator = date.Substring(2, 1);
        // Uses a 24-hour clock with two-digit hours and minutes, so a quarter past two in the
        // afternoon prints as 14:15 in every language. The ":" in these patterns is the
        // time-separator placeholder, replaced by the culture's TimeSeparator, which is not set
        // here.
        d.ShortTimePattern = "HH:mm";
        // LongTimePattern adds seconds, as in 14:15:09. Together with ShortDatePattern it forms
        // the general "G" format, which is also what DateTime.ToString() uses when called without
        // arguments.
        d.LongTimePattern = "HH:mm:ss";
        // Returns a read-only wrapper, so no caller can change the formats of the shared, cached
        // instance; setting a property on it throws InvalidOperationException. This is what makes
        // the unlocked double build in Culture harmless.
        return CultureInfo.ReadOnly(culture);
    }

    /// <summary>A culture by name, falling back to invariant where its data is not available.</summary>
    internal static CultureInfo Named(string name)
    {
        // Passing useUserOverride: false takes the culture's stock data and ignores the current
        // user's regional settings, so rendering does not vary with the account that runs it. Only
        // CultureNotFoundException is caught; a null name or any other failure propagates to the
        // caller. The fallback is a writable invariant clone that Fixed can still adjust.
        try { return new CultureInfo(name, useUserOverride: false); }
        catch (CultureNotFoundException) { return Invariant(); }
    }

    /// <summary>
    /// InvariantCulture itself is read-only and shared across the process, so it is cloned to get a
    /// writable copy. Setting separators or patterns on it directly would throw
    /// InvalidOperationException.
    /// </summary>
    private static CultureInfo Invariant() => (CultureInfo)CultureInfo.InvariantCulture.Clone();
}

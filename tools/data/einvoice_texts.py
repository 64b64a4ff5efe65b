#!/usr/bin/env python3
"""Writes the e-invoice report texts and message translations of 001_GarrarixPdf/data.

  python3 tools/data/einvoice_texts.py OUT_DIR

The rule texts state the EN 16931-1 business rules in English, German and French, in this
project's own words; the labels are the report's own; the message table translates a few of the
validator's messages.
"""
import json
import os
import sys

T = lambda en, de, fr: {"en": en, "de": de, "fr": fr}

LABELS = {
    "validationTitle": T("E-invoice validation report", "Prüfbericht der E-Rechnung", "Rapport de validation de la facture électronique"),
    "conversionTitle": T("E-invoice conversion report", "Umwandlungsbericht der E-Rechnung", "Rapport de conversion de la facture électronique"),
    "profile": T("Profile", "Profil", "Profil"),
    "syntax": T("Syntax", "Syntax", "Syntaxe"),
    "rulePacks": T("Rule packs", "Regelpakete", "Jeux de règles"),
    "unknown": T("unknown", "unbekannt", "inconnu"),
    "valid": T("The invoice is valid.", "Die Rechnung ist gültig.", "La facture est valide."),
    "invalid": T("The invoice is not valid.", "Die Rechnung ist nicht gültig.", "La facture n'est pas valide."),
    "errors": T("Errors", "Fehler", "Erreurs"),
    "warnings": T("Warnings", "Warnungen", "Avertissements"),
    "none": T("None.", "Keine.", "Aucun."),
    "details": T("Details", "Einzelheiten", "Détails"),
    "rule": T("Rule", "Regel", "Règle"),
    "requirement": T("Requirement", "Anforderung", "Exigence"),
    "term": T("Term", "Begriff", "Terme"),
    "termName": T("Name", "Bezeichnung", "Désignation"),
    "path": T("Path", "Pfad", "Chemin"),
    "lostTerms": T("Terms lost in the conversion", "Bei der Umwandlung verlorene Begriffe", "Termes perdus lors de la conversion"),
    "unreadTerms": T("Terms not read", "Nicht gelesene Begriffe", "Termes non lus"),
    "lossless": T("The conversion lost no term.", "Die Umwandlung hat keinen Begriff verloren.", "La conversion n'a perdu aucun terme."),
    "lost": T("These terms of the source are not in the result:", "Diese Begriffe der Quelle fehlen im Ergebnis:", "Ces termes de la source manquent dans le résultat :"),
    "unread": T("These terms of the file were not read:", "Diese Begriffe der Datei wurden nicht gelesen:", "Ces termes du fichier n'ont pas été lus :"),
    "visibleTitle": T("Visible invoice and XML", "Sichtbare Rechnung und XML", "Facture visible et XML"),
    "visibleFieldInvoiceNumber": T("Invoice number", "Rechnungsnummer", "Numéro de facture"),
    "visibleFieldIssueDate": T("Issue date", "Rechnungsdatum", "Date d'émission"),
    "visibleFieldDueDate": T("Due date", "Fälligkeitsdatum", "Date d'échéance"),
    "visibleFieldSeller": T("Seller", "Verkäufer", "Vendeur"),
    "visibleFieldBuyer": T("Buyer", "Käufer", "Acheteur"),
    "visibleFieldNetTotal": T("Total without VAT", "Gesamtbetrag ohne Umsatzsteuer", "Total hors TVA"),
    "visibleFieldVatTotal": T("Total VAT", "Umsatzsteuer gesamt", "Total TVA"),
    "visibleFieldGrossTotal": T("Total with VAT", "Gesamtbetrag mit Umsatzsteuer", "Total TTC"),
    "visibleFieldIban": T("IBAN", "IBAN", "IBAN"),
    "visibleMatch": T("{field} ({term}): the page and the XML agree.", "{field} ({term}): Seite und XML stimmen überein.", "{field} ({term}) : la page et le XML concordent."),
    "visibleMismatch": T("{field} ({term}): the page shows {visible}, the XML holds {xml}.", "{field} ({term}): die Seite zeigt {visible}, das XML enthält {xml}.", "{field} ({term}) : la page affiche {visible}, le XML contient {xml}."),
    "visibleMissing": T("{field} ({term}): the XML holds {xml}, which the page does not show.", "{field} ({term}): das XML enthält {xml}, das die Seite nicht zeigt.", "{field} ({term}) : le XML contient {xml}, que la page n'affiche pas."),
    "visibleHidden": T("{field} ({term}): {xml} is on the page but not visible.", "{field} ({term}): {xml} steht auf der Seite, ist aber nicht sichtbar.", "{field} ({term}) : {xml} figure sur la page mais n'est pas visible."),
    "visibleNotInXml": T("{field} ({term}): not in the XML.", "{field} ({term}): nicht im XML.", "{field} ({term}) : absent du XML."),
    "visibleViolationMismatch": T("The page shows {field} as {visible}, the XML as {xml}.", "Die Seite zeigt {field} als {visible}, das XML als {xml}.", "La page affiche {field} comme {visible}, le XML comme {xml}."),
    "visibleViolationMissing": T("The page does not show {field} ({xml}) of the XML.", "Die Seite zeigt {field} ({xml}) des XML nicht.", "La page n'affiche pas {field} ({xml}) du XML."),
    "visibleViolationHidden": T("{field} ({xml}) is on the page but not visible.", "{field} ({xml}) steht auf der Seite, ist aber nicht sichtbar.", "{field} ({xml}) figure sur la page mais n'est pas visible."),
    "visibleConsistent": T("The visible invoice agrees with its XML.", "Die sichtbare Rechnung stimmt mit ihrem XML überein.", "La facture visible concorde avec son XML."),
    "visibleInconsistent": T("{count} fields of the visible invoice disagree with its XML.", "{count} Felder der sichtbaren Rechnung weichen von ihrem XML ab.", "{count} champs de la facture visible diffèrent de son XML."),
    "visibleNoText": T("The PDF has no text to compare with its XML.", "Das PDF hat keinen Text zum Vergleich mit seinem XML.", "Le PDF n'a pas de texte à comparer avec son XML."),
}

# EN 16931-1 business rules, in short.
RULES = {
    "BR-01": T("An invoice shall have a specification identifier (BT-24).", "Eine Rechnung muss eine Spezifikationskennung (BT-24) haben.", "Une facture doit avoir un identifiant de spécification (BT-24)."),
    "BR-02": T("An invoice shall have an invoice number (BT-1).", "Eine Rechnung muss eine Rechnungsnummer (BT-1) haben.", "Une facture doit avoir un numéro de facture (BT-1)."),
    "BR-03": T("An invoice shall have an issue date (BT-2).", "Eine Rechnung muss ein Rechnungsdatum (BT-2) haben.", "Une facture doit avoir une date d'émission (BT-2)."),
    "BR-04": T("An invoice shall have an invoice type code (BT-3).", "Eine Rechnung muss einen Rechnungsartcode (BT-3) haben.", "Une facture doit avoir un code de type de facture (BT-3)."),
    "BR-05": T("An invoice shall have an invoice currency code (BT-5).", "Eine Rechnung muss einen Währungscode (BT-5) haben.", "Une facture doit avoir un code de devise (BT-5)."),
    "BR-06": T("An invoice shall contain the seller name (BT-27).", "Eine Rechnung muss den Namen des Verkäufers (BT-27) enthalten.", "Une facture doit contenir le nom du vendeur (BT-27)."),
    "BR-07": T("An invoice shall contain the buyer name (BT-44).", "Eine Rechnung muss den Namen des Käufers (BT-44) enthalten.", "Une facture doit contenir le nom de l'acheteur (BT-44)."),
    "BR-08": T("An invoice shall contain the seller postal address (BG-5).", "Eine Rechnung muss die Anschrift des Verkäufers (BG-5) enthalten.", "Une facture doit contenir l'adresse postale du vendeur (BG-5)."),
    "BR-09": T("The seller postal address shall contain a country code (BT-40).", "Die Anschrift des Verkäufers muss einen Ländercode (BT-40) enthalten.", "L'adresse postale du vendeur doit contenir un code pays (BT-40)."),
    "BR-10": T("An invoice shall contain the buyer postal address (BG-8).", "Eine Rechnung muss die Anschrift des Käufers (BG-8) enthalten.", "Une facture doit contenir l'adresse postale de l'acheteur (BG-8)."),
    "BR-11": T("The buyer postal address shall contain a country code (BT-55).", "Die Anschrift des Käufers muss einen Ländercode (BT-55) enthalten.", "L'adresse postale de l'acheteur doit contenir un code pays (BT-55)."),
    "BR-12": T("An invoice shall have the sum of invoice line net amounts (BT-106).", "Eine Rechnung muss die Summe der Nettobeträge der Positionen (BT-106) haben.", "Une facture doit avoir la somme des montants nets des lignes (BT-106)."),
    "BR-13": T("An invoice shall have the invoice total amount without VAT (BT-109).", "Eine Rechnung muss den Gesamtbetrag ohne Umsatzsteuer (BT-109) haben.", "Une facture doit avoir le montant total hors TVA (BT-109)."),
    "BR-14": T("An invoice shall have the invoice total amount with VAT (BT-112).", "Eine Rechnung muss den Gesamtbetrag mit Umsatzsteuer (BT-112) haben.", "Une facture doit avoir le montant total TTC (BT-112)."),
    "BR-15": T("An invoice shall have the amount due for payment (BT-115).", "Eine Rechnung muss den fälligen Zahlungsbetrag (BT-115) haben.", "Une facture doit avoir le montant à payer (BT-115)."),
    "BR-16": T("An invoice shall have at least one invoice line (BG-25).", "Eine Rechnung muss mindestens eine Rechnungsposition (BG-25) haben.", "Une facture doit avoir au moins une ligne de facture (BG-25)."),
    "BR-21": T("Each invoice line shall have an identifier (BT-126).", "Jede Rechnungsposition muss eine Kennung (BT-126) haben.", "Chaque ligne de facture doit avoir un identifiant (BT-126)."),
    "BR-22": T("Each invoice line shall have an invoiced quantity (BT-129).", "Jede Rechnungsposition muss eine Menge (BT-129) haben.", "Chaque ligne de facture doit avoir une quantité facturée (BT-129)."),
    "BR-23": T("An invoiced quantity shall have a unit of measure code (BT-130).", "Eine Menge muss einen Code der Maßeinheit (BT-130) haben.", "Une quantité facturée doit avoir un code d'unité de mesure (BT-130)."),
    "BR-24": T("Each invoice line shall have a net amount (BT-131).", "Jede Rechnungsposition muss einen Nettobetrag (BT-131) haben.", "Chaque ligne de facture doit avoir un montant net (BT-131)."),
    "BR-25": T("Each invoice line shall contain the item name (BT-153).", "Jede Rechnungsposition muss den Artikelnamen (BT-153) enthalten.", "Chaque ligne de facture doit contenir le nom de l'article (BT-153)."),
    "BR-26": T("Each invoice line shall contain the item net price (BT-146).", "Jede Rechnungsposition muss den Nettopreis (BT-146) enthalten.", "Chaque ligne de facture doit contenir le prix net (BT-146)."),
    "BR-27": T("The item net price (BT-146) shall not be negative.", "Der Nettopreis (BT-146) darf nicht negativ sein.", "Le prix net (BT-146) ne doit pas être négatif."),
    "BR-28": T("The item gross price (BT-148) shall not be negative.", "Der Bruttopreis (BT-148) darf nicht negativ sein.", "Le prix brut (BT-148) ne doit pas être négatif."),
    "BR-CO-10": T("The sum of line net amounts (BT-106) shall equal the sum of the invoice line net amounts (BT-131).", "Die Summe der Nettobeträge (BT-106) muss der Summe der Positionsnettobeträge (BT-131) entsprechen.", "La somme des montants nets (BT-106) doit être égale à la somme des montants nets des lignes (BT-131)."),
    "BR-CO-13": T("The invoice total without VAT (BT-109) shall equal the line net amounts (BT-106) minus allowances (BT-107) plus charges (BT-108).", "Der Gesamtbetrag ohne Umsatzsteuer (BT-109) muss den Positionsnettobeträgen (BT-106) abzüglich Nachlässen (BT-107) zuzüglich Zuschlägen (BT-108) entsprechen.", "Le total hors TVA (BT-109) doit être égal aux montants nets des lignes (BT-106) moins les remises (BT-107) plus les charges (BT-108)."),
    "BR-CO-14": T("The invoice total VAT amount (BT-110) shall equal the sum of the VAT category tax amounts (BT-117).", "Der Umsatzsteuergesamtbetrag (BT-110) muss der Summe der Steuerbeträge je Kategorie (BT-117) entsprechen.", "Le montant total de TVA (BT-110) doit être égal à la somme des montants de TVA par catégorie (BT-117)."),
    "BR-CO-15": T("The invoice total with VAT (BT-112) shall equal the total without VAT (BT-109) plus the total VAT amount (BT-110).", "Der Gesamtbetrag mit Umsatzsteuer (BT-112) muss dem Betrag ohne Umsatzsteuer (BT-109) zuzüglich der Umsatzsteuer (BT-110) entsprechen.", "Le total TTC (BT-112) doit être égal au total hors TVA (BT-109) plus le montant total de TVA (BT-110)."),
    "BR-CO-16": T("The amount due (BT-115) shall equal the total with VAT (BT-112) minus the paid amount (BT-113) plus the rounding amount (BT-114).", "Der fällige Betrag (BT-115) muss dem Gesamtbetrag mit Umsatzsteuer (BT-112) abzüglich des gezahlten Betrags (BT-113) zuzüglich des Rundungsbetrags (BT-114) entsprechen.", "Le montant à payer (BT-115) doit être égal au total TTC (BT-112) moins le montant payé (BT-113) plus l'arrondi (BT-114)."),
}

# The rules each VAT category repeats, {category} standing for its name.
TEMPLATES = {
    "BR-{c}-01": T("An invoice with an item, allowance or charge of the VAT category '{category}' shall have a VAT breakdown (BG-23) of that category.", "Eine Rechnung mit einer Position, einem Nachlass oder Zuschlag der Umsatzsteuerkategorie „{category}“ muss eine Aufschlüsselung (BG-23) dieser Kategorie haben.", "Une facture avec une ligne, remise ou charge de la catégorie de TVA « {category} » doit avoir une ventilation de TVA (BG-23) de cette catégorie."),
    "BR-{c}-08": T("The taxable amount of the VAT category '{category}' (BT-116) shall equal the net amounts of its lines, allowances and charges.", "Die Bemessungsgrundlage der Kategorie „{category}“ (BT-116) muss den Nettobeträgen ihrer Positionen, Nachlässe und Zuschläge entsprechen.", "La base d'imposition de la catégorie « {category} » (BT-116) doit être égale aux montants nets de ses lignes, remises et charges."),
    "BR-{c}-09": T("The VAT amount of the VAT category '{category}' (BT-117) shall follow from its taxable amount and rate.", "Der Steuerbetrag der Kategorie „{category}“ (BT-117) muss sich aus Bemessungsgrundlage und Satz ergeben.", "Le montant de TVA de la catégorie « {category} » (BT-117) doit découler de sa base et de son taux."),
    "BR-{c}-10": T("A VAT breakdown of the VAT category '{category}' shall have an exemption reason (BT-120) or its code (BT-121) where the category requires one.", "Eine Aufschlüsselung der Kategorie „{category}“ muss einen Befreiungsgrund (BT-120) oder dessen Code (BT-121) haben, wo die Kategorie einen verlangt.", "Une ventilation de la catégorie « {category} » doit avoir un motif d'exonération (BT-120) ou son code (BT-121) lorsque la catégorie l'exige."),
}

CATEGORIES = {
    "S": T("Standard rated", "Normalsatz", "Taux normal"),
    "Z": T("Zero rated goods", "Nullsatz", "Taux zéro"),
    "E": T("Exempt from VAT", "Steuerbefreit", "Exonéré de TVA"),
    "AE": T("VAT reverse charge", "Umkehr der Steuerschuld", "Autoliquidation"),
    "IC": T("Intra-community supply", "Innergemeinschaftliche Lieferung", "Livraison intracommunautaire"),
    "G": T("Export outside the EU", "Ausfuhr außerhalb der EU", "Exportation hors UE"),
    "O": T("Not subject to VAT", "Nicht steuerbar", "Non soumis à la TVA"),
    "IG": T("Canary Islands general indirect tax", "Allgemeine indirekte Steuer der Kanaren", "Impôt général indirect des Canaries"),
    "IP": T("Tax for production, services and importation in Ceuta and Melilla", "Steuer für Produktion, Dienstleistungen und Einfuhr in Ceuta und Melilla", "Taxe sur la production, les services et l'importation à Ceuta et Melilla"),
    "AF": T("Exempt under a national scheme", "Nach nationaler Regelung befreit", "Exonéré selon un régime national"),
    "AG": T("Taxed under a national scheme", "Nach nationaler Regelung besteuert", "Taxé selon un régime national"),
}

RANGES = [
    dict(prefix="BR-CL-", digits=2, frm=1, to=26, texts=T("A code shall be one of the code list the term names.", "Ein Code muss aus der Codeliste des Begriffs stammen.", "Un code doit appartenir à la liste de codes du terme.")),
    dict(prefix="BR-DEC-", digits=2, frm=1, to=28, texts=T("An amount shall have at most two decimals.", "Ein Betrag darf höchstens zwei Nachkommastellen haben.", "Un montant doit avoir au plus deux décimales.")),
]

# The validator's messages, keyed by their English text.
MESSAGES = [
    T("An invoice shall have a specification identifier (BT-24).", "Eine Rechnung muss eine Spezifikationskennung (BT-24) haben.", "Une facture doit avoir un identifiant de spécification (BT-24)."),
    T("An invoice shall have an invoice number (BT-1).", "Eine Rechnung muss eine Rechnungsnummer (BT-1) haben.", "Une facture doit avoir un numéro de facture (BT-1)."),
    T("An invoice shall have an invoice issue date (BT-2).", "Eine Rechnung muss ein Rechnungsdatum (BT-2) haben.", "Une facture doit avoir une date d'émission (BT-2)."),
    T("An invoice shall have an invoice type code (BT-3).", "Eine Rechnung muss einen Rechnungsartcode (BT-3) haben.", "Une facture doit avoir un code de type de facture (BT-3)."),
    T("An invoice shall have an invoice currency code (BT-5).", "Eine Rechnung muss einen Währungscode (BT-5) haben.", "Une facture doit avoir un code de devise (BT-5)."),
    T("An invoice shall contain the seller name (BT-27).", "Eine Rechnung muss den Namen des Verkäufers (BT-27) enthalten.", "Une facture doit contenir le nom du vendeur (BT-27)."),
    T("An invoice shall contain the buyer name (BT-44).", "Eine Rechnung muss den Namen des Käufers (BT-44) enthalten.", "Une facture doit contenir le nom de l'acheteur (BT-44)."),
    T("An invoice shall contain the seller postal address (BG-5).", "Eine Rechnung muss die Anschrift des Verkäufers (BG-5) enthalten.", "Une facture doit contenir l'adresse postale du vendeur (BG-5)."),
    T("The seller postal address (BG-5) shall contain a seller country code (BT-40).", "Die Anschrift des Verkäufers (BG-5) muss einen Ländercode (BT-40) enthalten.", "L'adresse postale du vendeur (BG-5) doit contenir un code pays (BT-40)."),
    T("An invoice shall contain the buyer postal address (BG-8).", "Eine Rechnung muss die Anschrift des Käufers (BG-8) enthalten.", "Une facture doit contenir l'adresse postale de l'acheteur (BG-8)."),
    T("The buyer postal address (BG-8) shall contain a buyer country code (BT-55).", "Die Anschrift des Käufers (BG-8) muss einen Ländercode (BT-55) enthalten.", "L'adresse postale de l'acheteur (BG-8) doit contenir un code pays (BT-55)."),
    T("An invoice shall have at least one invoice line (BG-25).", "Eine Rechnung muss mindestens eine Rechnungsposition (BG-25) haben.", "Une facture doit avoir au moins une ligne de facture (BG-25)."),
]


def main():
    out = sys.argv[1]
    texts = {
        "labels": {lang: {k: v[lang] for k, v in LABELS.items()} for lang in ("en", "de", "fr")},
        "ranges": [{"prefix": r["prefix"], "digits": r["digits"], "from": r["frm"], "to": r["to"], **r["texts"]} for r in RANGES],
        "rules": RULES,
        "templates": TEMPLATES,
        "categories": CATEGORIES,
        "terms": {},
    }
    with open(os.path.join(out, "Garrarix.Pdf.EInvoice.Reports.einvoice-report-texts.json"), "w") as f:
        json.dump(texts, f, indent=1, ensure_ascii=False)
        f.write("\n")
    messages = {"or": T(" or ", " oder ", " ou "), "messages": MESSAGES}
    with open(os.path.join(out, "Garrarix.Pdf.EInvoice.Reports.einvoice-report-messages.json"), "w") as f:
        json.dump(messages, f, indent=1, ensure_ascii=False)
        f.write("\n")


if __name__ == "__main__":
    main()

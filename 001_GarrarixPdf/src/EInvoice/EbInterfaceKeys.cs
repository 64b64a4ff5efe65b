namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The AdditionalInformation keys the ebInterface writer uses for the
/// references and the structured pieces an invoice carries that the schema has
/// no element of its own for.
/// </summary>
internal static class EbInterfaceKeys
{
    /// <summary>
    /// These strings appear as Key attributes in written documents, so changing one changes the
    /// output and what IsLineKey recognises.
    /// </summary>
    public const string PurchaseOrderReference = "PurchaseOrderReference";
    public const string SalesOrderReference = "SalesOrderReference";
    public const string ProjectReference = "ProjectReference";
    public const string ContractReference = "ContractReference";
    public const string ReceivingAdviceReference = "ReceivingAdviceReference";
    public const string DespatchAdviceReference = "DespatchAdviceReference";
    public const string TenderOrLotReference = "TenderOrLotReference";
    public const string BuyerAccountingReference = "BuyerAccountingReference";
    public const string BusinessProcess = "BusinessProcess";
    public const string InvoicedObject = "InvoicedObject";
    public const string InvoicePeriod = "InvoicePeriod";
    public const string AddressLine2 = "AddressLine2";
    public const string AddressLine3 = "AddressLine3";
    public const string CountrySubdivision = "CountrySubdivision";
    public const string LegalInformation = "LegalInformation";
    public const string Note = "Note";
    public const string OriginCountry = "OriginCountry";
    public const string ObjectIdentifier = "ObjectIdentifier";
    public const string Period = "Period";
    /// <summary>
    /// Used as the IdentificationType of a FurtherIdentification, not as an AdditionalInformation
    /// key.
    /// </summary>
    public const string LegalRegistration = "FN";
    public const string TaxNumber = "TaxNumber";

    /// <summary>Whether <paramref name="key"/> carries item level information.</summary>
    public static bool IsLineKey(string key) =>
        key == Note || key == OriginCountry || key == BuyerAccountingReference || key == Period
        || key == ObjectIdentifier || key.StartsWith(ObjectIdentifier + "#", StringComparison.Ordinal);

    /// <summary>
    /// The ebInterface payment method element a payment means code names:
    /// a transfer, SEPA direct debit, card payment, and everything else as an
    /// other payment.
    /// </summary>
    public static string MethodOf(PaymentMeansCode code) => code switch
    {
        PaymentMeansCode.CreditTransfer or PaymentMeansCode.DebitTransfer
            or PaymentMeansCode.PaymentToBankAccount or PaymentMeansCode.SepaCreditTransfer
            => "UniversalBankTransaction",
        PaymentMeansCode.DirectDebit or PaymentMeansCode.SepaDirectDebit => "SEPADirectDebit",
        PaymentMeansCode.BankCard or PaymentMeansCode.CreditCard or PaymentMeansCode.DebitCard => "PaymentCard",
        _ => "OtherPayment"
    };
}

using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json.Nodes;

namespace Garrarix.Pdf.EInvoice;

using static EInvoiceRuleData;

/// <summary>
/// Every property reads Current on each access and none caches the result, so a change of rule data
/// shows on the next read. An unknown set name passed to Set stays inside the rule data.
/// </summary>
internal static class EInvoiceCodeLists
{
    /// <summary>
    /// This is a getter, not a stored set; each call goes back to Current.
    /// </summary>
    public static FrozenSet<string> Currencies => Current.Currencies;

    public static FrozenSet<string> InvoiceTypes => Current.InvoiceTypes;

    /// <summary>UNTDID 1001 codes that type a credit note.</summary>
    public static bool IsCreditNote(int code) => code is 81 or 83 or 261 or 262 or 296 or 308 or 381 or 396 or 420 or 458 or 502 or 503 or 532;

    /// <summary>
    /// The same holds for every set below: the call returns whatever Current holds at that moment.
    /// </summary>
    public static FrozenSet<string> PaymentMeans => Current.PaymentMeans;

    public static FrozenSet<string> AllowanceReasons => Current.AllowanceReasons;

    public static FrozenSet<string> ChargeReasons => Current.ChargeReasons;

    public static FrozenSet<string> Countries => Current.Countries;

    public static FrozenSet<string> ExemptionReasons => Current.ExemptionReasons;

    public static FrozenSet<string> ElectronicAddressSchemes => Current.ElectronicAddressSchemes;

    public static FrozenSet<string> UnitCodes => Current.UnitCodes;

    public static FrozenSet<string> IdentifierSchemes => Current.IdentifierSchemes;

    public static FrozenSet<string> ObjectIdentifierSchemes => Current.ObjectIdentifierSchemes;

    public static FrozenSet<string> NoteSubjects => Current.NoteSubjects;

    public static FrozenSet<string> ItemClassificationSchemes => Current.ItemClassificationSchemes;

    /// <summary>True when the code is a VAT category of the rule data.</summary>
    public static bool IsVatCategory(string code) => Current.Set("vat-categories").Contains(code);

    /// <summary>True when a tax point date code is normative for the format.</summary>
    public static bool IsTaxPointDateCode(string code, bool cii) => Current.Set(cii ? "tax-point-codes-cii" : "tax-point-codes-ubl").Contains(code);

    /// <summary>The number of decimals of an ISO 4217 currency.</summary>
    public static int MinorUnit(string currency) => Current.MinorUnit(currency);
}

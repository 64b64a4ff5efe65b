using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

internal static partial class UblWriter
{
    private sealed partial class Ubl
    {
        /// <summary>
        /// The invoicing period (BG-14, BG-26) with its dates, and the tax point date code (BT-8) as its
        /// UNTDID 2005 description code; nothing when there is neither.
        /// </summary>
        private void Period(InvoicePeriod? period, TaxPointDateCode? taxPointCode)
        {
            if (period?.Start is null && period?.End is null && taxPointCode is null) return;
            Start("InvoicePeriod");
            if (period?.Start is { } start) Text("StartDate", XmlText.IsoDate(start));
            if (period?.End is { } end) Text("EndDate", XmlText.IsoDate(end));
            if (taxPointCode is { } code) Text("DescriptionCode", ((int)code).ToString(CultureInfo.InvariantCulture));
            End();
        }
    }
}

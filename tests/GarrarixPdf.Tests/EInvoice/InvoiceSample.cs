using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Fonts;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>The domestic German invoice the tests of the hybrid PDF, the rules, the messages and the views start from.</summary>
internal static class InvoiceSample
{
    public static Invoice Create() => new()
    {
        Number = "RE-2025-001",
        IssueDate = new DateOnly(2025, 3, 1),
        DueDate = new DateOnly(2025, 3, 31),
        DeliveryDate = new DateOnly(2025, 2, 28),
        Seller = new Party("Muster GmbH")
        {
            VatId = "DE123456789",
            Address = new PostalAddress("DE") { Line1 = "Hauptstr. 1", City = "Berlin", PostCode = "10115" },
        },
        Buyer = new Party("Kunde AG") { Address = new PostalAddress("DE") { Line1 = "Ring 2", City = "Hamburg", PostCode = "20095" } },
        Lines = [new InvoiceLine("Beratung", 10m, "HUR", 100m, VatCategory.Standard(19m)) { Id = "1" }],
    };

    /// <summary>The view in an embedded font, which its PDF/A needs.</summary>
    public static InvoiceViewOptions View { get; } = new() { Font = OpenTypeFont.Load(DejaVuSans) };

    public const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
}

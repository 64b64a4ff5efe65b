/*
 * Checks the default profile registry and the VAT category letters. Specification identifiers
 * resolve to profiles by pattern or by exact match, and unknown ones resolve to no profile.
 * Factur-X profiles also carry a PDF form with an attachment file name. Every VatCategoryCode
 * value must round-trip through its letter.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;

namespace GarrarixPdf.Tests.EInvoice;

public sealed class EInvoiceHelperTests
{
    [Fact]
    public void ShippedProfiles_ResolveTheSpecificationIdentifiers()
    {
        EInvoiceProfileRegistry registry = EInvoiceProfileRegistry.Default;

        // An XRechnung 3.0.x identifier matches the XRechnung profile by its pattern, Factur-X BASIC exactly.
        Assert.Equal("xrechnung", registry.Resolve("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0").Profile!.Id);
        Assert.Equal("basic", registry.Resolve("urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic").Profile!.Id);
        // An unknown identifier gives a result whose Profile is null, not an exception.
        Assert.Null(registry.Resolve("urn:example:unknown").Profile);

        // Factur-X profiles carry their PDF form; Peppol has none.
        EInvoiceProfileDefinition basic = registry.Get(EInvoiceProfile.Basic);
        Assert.True(basic.HasPdfForm);
        Assert.Equal("factur-x.xml", basic.FileName);
        Assert.False(registry.Get(EInvoiceProfile.Peppol).HasPdfForm);
    }

    [Fact]
    public void VatCategories_MapToTheirUncl5305Letters()
    {
        foreach (VatCategoryCode code in Enum.GetValues<VatCategoryCode>())
        {
            // Round-tripping every enum value means a code without a letter, or two codes sharing
            // one letter, fails here.
            Assert.True(VatCategories.TryParse(VatCategories.ToLetter(code), out var parsed));
            Assert.Equal(code, parsed);
        }
        // The lower-case form of a letter is refused.
        Assert.False(VatCategories.TryParse("s", out _));
        Assert.Equal("AE", VatCategory.ReverseCharge().Letter);
    }
}

using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Licensing;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The licence and about job: without a licence the designer's licensed options
/// (e-invoices and signature workflows, by the library's feature names) stay off, and say why.</summary>
public sealed class LicenceStatusTests
{
    [Theory]
    [InlineData(LicensedFeature.EInvoicing, "e-invoicing")]
    [InlineData(LicensedFeature.SignatureWorkflows, "signature workflows")]
    public void Without_a_licence_a_licensed_option_is_off_and_names_what_it_needs(LicensedFeature feature, string name)
    {
        var status = DesignerLicenseStatus.None;

        Assert.False(status.IsUsable);
        Assert.False(status.Enables(feature));
        Assert.Equal($"Needs a licence with {name}.", status.ReasonWithout(feature));
    }

    [Fact]
    public void A_licence_that_is_not_valid_enables_nothing_even_when_it_lists_the_feature()
    {
        var status = new DesignerLicenseStatus(DesignerLicenseSource.File, false, "Someone", "the signature does not match")
        {
            Features = [LicensedFeature.EInvoicing, LicensedFeature.SignatureWorkflows],
        };

        Assert.False(status.Enables(LicensedFeature.EInvoicing));
        Assert.False(status.Enables(LicensedFeature.SignatureWorkflows));
    }
}

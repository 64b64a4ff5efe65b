using System.Globalization;
using System.Text.Json;
using Garrarix.Pdf.Templates;

namespace GarrarixPdf.Tests.Templates;

public class TemplateLocalizerTests
{
    [Fact]
    public void KeysResolveThroughTheCultureAndItsParentsThenShorterNames()
    {
        ITemplateLocalizer localizer = new TemplateLocalizer()
            .AddJson("fr", "receipt", """{"title":"Reçu","rows":{"total":"Total TTC"},"count":3}""")
            .Add("sr", "receipt:title", "Račun")
            .Add("", "receipt:title", "Receipt");

        Assert.True(localizer.TryTranslate("receipt:rows.total", CultureInfo.GetCultureInfo("fr-CA"), out var total));
        Assert.Equal("Total TTC", total);
        Assert.True(localizer.TryTranslate("receipt:title", CultureInfo.GetCultureInfo("sr-Latn-RS"), out var serbian));
        Assert.Equal("Račun", serbian);
        Assert.True(localizer.TryTranslate("receipt:title", CultureInfo.GetCultureInfo("de-DE"), out var fallback));
        Assert.Equal("Receipt", fallback);
        // Numbers are not text, so they are not strings of the table.
        Assert.False(localizer.TryTranslate("receipt:count", CultureInfo.GetCultureInfo("fr"), out _));
    }

    [Fact]
    public void ALocalesFileThatIsNotAnObjectIsRefused() =>
        Assert.Throws<JsonException>(() => new TemplateLocalizer().AddJson("fr", "receipt", "[1]"));
}

using System.Globalization;
using Garrarix.Pdf.Templates;

namespace GarrarixPdf.Tests.Templates;

public class StatedGenderTests
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    [Theory]
    [InlineData("""{"anrede":"Frau","name":"Ada"}""", "Female")]
    [InlineData("""{"Salutation":"Mr."}""", "Male")]
    [InlineData("""{"gender":"divers"}""", "Diverse")]
    [InlineData("""{"pronomen":"sie/ihr"}""", "Female")]
    [InlineData("""{"gender":"m","pronouns":"she/her"}""", "Male")]
    [InlineData("""{"firstName":"Maria"}""", "Unknown")]
    public void ARecordTellsItsGenderByItsStatedFieldsNeverByItsName(string json, string expected) =>
        Assert.Equal(expected, StatedGender.Of(TemplateData.FromJson(json), German).ToString());

    [Fact]
    public void ElleDependsOnTheLanguage()
    {
        Assert.Equal(StatedGenderKind.Female, StatedGender.Of("elle", CultureInfo.GetCultureInfo("fr-FR")));
        Assert.Equal(StatedGenderKind.Diverse, StatedGender.Of("elle", CultureInfo.GetCultureInfo("es-ES")));
    }
}

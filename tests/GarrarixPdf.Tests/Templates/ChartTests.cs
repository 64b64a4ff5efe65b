using System.Text;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Graphics;

namespace GarrarixPdf.Tests.Templates;

public class ChartTests
{
    public static TheoryData<string> Kinds() => [.. ChartKind.ByName.Keys];

    [Theory]
    [MemberData(nameof(Kinds))]
    public void EveryChartKindDrawsOntoACanvas(string name)
    {
        var chart = new Chart(ChartKind.ByName[name], ["Q1", "Q2", "Q3"],
        [
            new ChartSeries("Plan", [10, 14, 9]) { Low = [8, 11, 7], High = [12, 16, 11], Open = [9, 12, 10], Sizes = [1, 2, 3] },
            new ChartSeries("Actual", [11, 13, 12]) { Low = [9, 10, 10], High = [13, 15, 14], Open = [10, 12, 11], Sizes = [2, 1, 3] },
        ])
        {
            Title = "Quarter",
            Links = [new ChartLink("Plan", "Actual", 5)],
        };
        var canvas = new PdfCanvas();

        chart.Draw(canvas, 0, 0, 300, 200);

        var content = Encoding.Latin1.GetString(canvas.Content.Span);
        Assert.Contains("(Quarter)", content);
        Assert.Matches(@"\b(re|l|c|f)\b", content);
    }

    [Fact]
    public void TheBuilderKeepsEveryRowAndWhatAPrebuiltSeriesCarries()
    {
        // A gap among a category's rows adds nothing to their sum, and a prebuilt series given a
        // kind keeps its prices and error bars.
        var prices = new ChartSeries("Price", [10, 12]) { Low = [8, 9], High = [13, 14], Open = [9, 11], ErrorPlus = [1, 2] };
        var chart = new ChartBuilder()
            .Column(new[] { ("Q1", 5d), ("Q1", double.NaN), ("Q1", 3d), ("Q2", 4d) }, r => r.Item1, r => r.Item2)
            .Series(prices, ChartKind.Line)
            .Build();

        Assert.Equal([8d, 4d], chart.Series[0].Values);
        Assert.Equal([8d, 9d], chart.Series[1].Low);
        Assert.Equal([1d, 2d], chart.Series[1].ErrorPlus);
    }

    [Fact]
    public void ContrastTurnsToBlackOnAMidToneBackground()
    {
        // Grey 0.55 has a luminance of about 0.26: white cannot reach 4.5 on it, black can.
        var background = DeviceGray.Of(0.55);
        var color = ChartPalette.EnsureContrast(DeviceGray.Of(0.5), background, 4.5);
        Assert.True(ChartPalette.ContrastRatio(color, background) >= 4.5);
    }

    [Fact]
    public void ASparklineStrokesItsLineAndMarksTheLastValue()
    {
        var canvas = new PdfCanvas();

        new Sparkline([1, 4, double.NaN, 2, 5]).Draw(canvas, 0, 0, 60, 12);

        var content = Encoding.Latin1.GetString(canvas.Content.Span);
        Assert.Contains(" l", content);
        Assert.Matches(@"(?m)^S$", content);
        Assert.Contains(" c", content); // the dot at the last value is drawn with curves
    }

    [Fact]
    public void AThemeReadsTheSameFromJsonAndYaml()
    {
        var json = ChartTheme.FromJson("""{ "base": "dark", "fontSize": 11, "palette": ["#B45309"], }""");
        var yaml = ChartTheme.FromYaml("""
            base: dark
            fontSize: 11
            palette:
              - "#B45309"
            """);

        Assert.Equal(11, json.FontSize);
        Assert.Equal(json.FontSize, yaml.FontSize);
        Assert.Equal(ChartTheme.Dark.Background, yaml.Background);
        Assert.Equal(json.Palette, yaml.Palette);
        Assert.Throws<FormatException>(() => ChartTheme.FromJson("""{ "nope": 1 }"""));
    }
}

using Garrarix.Pdf.Text;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>Job 6: line breaking, bidi levels, paragraph breaking, hyphenation and dictionary word breaking.</summary>
public class TextTests
{
    [Fact]
    public void LineBreaksFollowUax14()
    {
        const string text = "Hello world (again)!\nNext 3.14";
        var breaks = LineBreaker.FindBreaks(text);

        // A break after the space before a word, none before the closing punctuation.
        Assert.Equal(BreakOpportunity.Allowed, breaks[text.IndexOf(' ')]);
        Assert.Equal(BreakOpportunity.None, breaks[text.IndexOf(')') - 1]);
        Assert.Equal(BreakOpportunity.None, breaks[text.IndexOf('!') - 1]);
        // A line feed forces one, a number keeps its decimal point, and the text ends with one.
        Assert.Equal(BreakOpportunity.Mandatory, breaks[text.IndexOf('\n')]);
        Assert.Equal(BreakOpportunity.None, breaks[text.IndexOf('.')]);
        Assert.Equal(BreakOpportunity.Mandatory, breaks[^1]);
    }

    [Fact]
    public void BidiLevelsPutHebrewAndArabicRightToLeft()
    {
        const string text = "abc \u05D0\u05D1\u05D2 123 \u0627\u0644";
        var levels = new byte[text.Length];

        var paragraph = BidiAlgorithm.ResolveLevels(text, levels);

        Assert.Equal(0, paragraph);
        Assert.Equal(0, levels[0]);
        Assert.Equal(1, levels[text.IndexOf('\u05D0')]);
        Assert.Equal(1, levels[text.IndexOf('\u0627')]);
        // European digits between right-to-left letters take level 2 (rule I2).
        Assert.Equal(2, levels[text.IndexOf('1')]);
        // A right-to-left paragraph starts at level 1 when its first strong letter says so.
        Assert.Equal(1, BidiAlgorithm.ResolveLevels("\u05D0 abc", new byte[5]));
    }

    [Fact]
    public void BidiLevelsResetATabToTheParagraphLevel()
    {
        // BidiCharacterTest.txt: 0661 0009 0028 0662 0029, auto direction, gives levels 2 0 1 2 1 (rule L1).
        var levels = new byte[5];

        Assert.Equal(0, BidiAlgorithm.ResolveLevels("\u0661\t(\u0662)", levels, TextDirection.Auto));
        Assert.Equal(new byte[] { 2, 0, 1, 2, 1 }, levels);
    }

    [Fact]
    public void ParagraphBreakerFindsTheTotalFit()
    {
        // Six words of width 10 with spaces of 4 (stretch 6, shrink 1), on lines 30 wide.
        var items = new List<ParagraphItem>();
        for (var i = 0; i < 6; i++)
        {
            if (i > 0) items.Add(ParagraphItem.Glue(4, 6, 1));
            items.Add(ParagraphItem.Box(10));
        }
        items.AddRange(ParagraphItem.End);

        var lines = ParagraphBreaker.Break(items.ToArray(), [30.0]);

        // Two words and a space fill 24 of 30 with the whole stretch; three would overfill: three lines of two.
        Assert.Equal(3, lines.Length);
        Assert.Equal(0, lines[0].Start);
        Assert.Equal(3, lines[0].End);
        Assert.Equal(4, lines[1].Start);
        Assert.Equal(items.Count - 1, lines[^1].End);
        Assert.Equal(1.0, lines[0].Ratio, 6);
    }

    [Fact]
    public void PatternsHyphenateByLanguage()
    {
        var english = PatternHyphenator.ForLanguage("en-US")!;
        var points = new int[16];

        var count = english.Hyphenate("hyphenation", points);

        // hy-phen-ation: the US patterns allow these points and none next to the edges.
        Assert.Contains(2, points[..count]);
        Assert.Contains(6, points[..count]);
        Assert.All(points[..count], p => Assert.InRange(p, english.LeftMin, "hyphenation".Length - english.RightMin));
        Assert.Null(PatternHyphenator.ForLanguage("xx"));
        Assert.NotNull(PatternHyphenator.ForLanguage("de-DE"));
    }

    [Fact]
    public void ThaiIsCutIntoDictionaryWords()
    {
        // "สวัสดี" (hello) then "ครับ" (polite particle), written without a space.
        const string text = "สวัสดีครับ";
        var breaks = new int[text.Length];

        var count = DictionaryWordBreaker.SoutheastAsian.FindWordBreaks(text, breaks);

        Assert.Equal(1, count);
        Assert.Equal(6, breaks[0]);
        // The typesetter marks the opportunity after the last character of the first word.
        var opportunities = new BreakOpportunity[text.Length];
        WordBreakRuns.AddBreaks(text, opportunities, DictionaryWordBreaker.SoutheastAsian);
        Assert.Equal(BreakOpportunity.Allowed, opportunities[5]);
    }
}

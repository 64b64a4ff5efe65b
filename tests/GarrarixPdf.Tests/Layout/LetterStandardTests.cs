/*
 * Checks that a letter standard read from JSON carries its identity, zones and marks, and that a
 * file with problems fails with every problem listed. The FormB string is the input for all cases:
 * the second test makes small text replacements on it so that it goes wrong in one known way at a
 * time. SameId supplies the equality check that lets two separately parsed standards be compared.
 */
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace GarrarixPdf.Tests.Layout;

public class LetterStandardTests
{
    // The measures of DIN 5008 form B, in millimetres.
    internal const string FormB = """
        {
          "id": "din-5008-b", "name": "DIN 5008 form B", "country": "DE",
          "page": { "size": "A4" },
          "margins": { "top": 20, "right": 20, "bottom": 20, "left": 25 },
          "firstPageBodyTop": 103.46,
          "referenceLineColumns": [0, 50, 100, 150],
          "zones": {
            "letterhead": { "left": 0, "top": 0, "width": 210, "height": 45 },
            "address-window": { "left": 20, "top": 45, "width": 85, "height": 45 },
            "return-address-line": { "left": 20, "top": 45, "width": 85, "height": 5 },
            "remark-zone": { "left": 20, "top": 50, "width": 85, "height": 12.7 },
            "recipient-zone": { "left": 20, "top": 62.7, "width": 85, "height": 27.3 }
          },
          "foldMarks": [ { "top": 105 }, { "top": 210 } ],
          "punchMark": { "top": 148.5 },
          "envelopes": [ { "preset": "DL" } ]
        }
        """;

    [Fact]
    public void ReadsAStandardFromJson()
    {
        var standard = LetterStandard.FromJson(FormB);

        Assert.Equal("din-5008-b", standard.Id);
        Assert.Equal("DE", standard.Country);
        // Zone, fold and punch positions are written in millimetres in the JSON, so each expected
        // value goes through Units.Mm and is compared to three decimal places.
        Assert.Equal(Units.Mm(62.7), standard.RecipientZone.Top, 3);
        Assert.Equal(Units.Mm(105), standard.FoldMarks[0].Top, 3);
        Assert.Equal(Units.Mm(148.5), standard.PunchMark!.Top, 3);
        Assert.Single(standard.Envelopes);
        // The same JSON, encoded as UTF-8 with a byte order mark in front, must parse through the
        // byte overload to an equal standard, so the mark is skipped rather than treated as
        // content.
        Assert.Equal(standard, LetterStandard.FromJson(System.Text.Encoding.UTF8.GetBytes("\uFEFF" + FormB)), new SameId());
    }

    [Fact]
    public void ReportsEveryProblemOfAFileWithItsPath()
    {
        // Two faults in one file, a missing name and a recipient-zone width of -1. Both must come
        // back in a single exception, each prefixed by its JSON path, so reading goes on past the
        // first error.
        var broken = FormB.Replace("\"name\": \"DIN 5008 form B\", ", "").Replace("\"width\": 85, \"height\": 27.3", "\"width\": -1, \"height\": 27.3");
        var e = Assert.Throws<LetterStandardFormatException>(() => LetterStandard.FromJson(broken));
        Assert.Contains(e.Errors, x => x.StartsWith("name:", StringComparison.Ordinal));
        Assert.Contains(e.Errors, x => x.StartsWith("zones.recipient-zone.width:", StringComparison.Ordinal));

        // Renaming "country" to "county" leaves one unknown key. Exactly one error is expected, so
        // the now missing country is not reported as a second one.
        var unknown = Assert.Throws<LetterStandardFormatException>(() => LetterStandard.FromJson(FormB.Replace("\"country\"", "\"county\"")));
        Assert.Contains("unknown property 'county'", Assert.Single(unknown.Errors));

        // A key repeated inside the same object is refused with a single error rather than letting
        // the last value win.
        var twice = Assert.Throws<LetterStandardFormatException>(() => LetterStandard.FromJson(FormB.Replace("\"country\": \"DE\"", "\"country\": \"DE\", \"country\": \"AT\"")));
        Assert.Contains("appears twice", Assert.Single(twice.Errors));
    }

    /// <summary>
    /// Compares only Id and the recipient zone's top. The hash uses Id alone, which stays
    /// consistent because equal items always share an Id.
    /// </summary>
    private sealed class SameId : IEqualityComparer<LetterStandard>
    {
        public bool Equals(LetterStandard? x, LetterStandard? y) => x?.Id == y?.Id && x?.RecipientZone.Top == y?.RecipientZone.Top;
        public int GetHashCode(LetterStandard obj) => obj.Id.GetHashCode();
    }
}

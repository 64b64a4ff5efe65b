namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// The letter standards this library knows by id: DIN 5008 form A and form B. Each is read from its standard file
/// like any other, so a built-in standard is held to the same checks.
/// </summary>
public static class LetterStandards
{
    /// <summary>DIN 5008 form A: the 27 mm letterhead, the address field from 27 mm, fold marks at 87 and 192 mm.</summary>
    public static LetterStandard Din5008A { get; } = LetterStandard.FromJson("""
        {
          "id": "din5008-a", "name": "DIN 5008 form A", "country": "DE", "source": "DIN 5008, form A",
          "page": { "size": "A4" },
          "margins": { "top": 20, "right": 20, "bottom": 20, "left": 25 },
          "firstPageBodyTop": 98.46,
          "referenceLineColumns": [0, 50, 100, 150],
          "zones": {
            "letterhead": { "left": 0, "top": 0, "width": 210, "height": 27 },
            "address-window": { "left": 20, "top": 27, "width": 85, "height": 45 },
            "return-address-line": { "left": 20, "top": 27, "width": 85, "height": 5 },
            "remark-zone": { "left": 20, "top": 32, "width": 85, "height": 12.7 },
            "recipient-zone": { "left": 20, "top": 44.7, "width": 85, "height": 27.3 },
            "information-block": { "left": 125, "top": 32, "width": 75, "height": 40 },
            "reference-line": { "left": 25, "top": 80.46, "width": 175, "height": 8.46 }
          },
          "foldMarks": [ { "top": 87 }, { "top": 192 } ],
          "punchMark": { "top": 148.5 },
          "envelopes": [ { "preset": "DL" } ]
        }
        """);

    /// <summary>DIN 5008 form B: the 45 mm letterhead, the address field from 45 mm, fold marks at 105 and 210 mm.</summary>
    public static LetterStandard Din5008B { get; } = LetterStandard.FromJson("""
        {
          "id": "din5008-b", "name": "DIN 5008 form B", "country": "DE", "source": "DIN 5008, form B",
          "page": { "size": "A4" },
          "margins": { "top": 20, "right": 20, "bottom": 20, "left": 25 },
          "firstPageBodyTop": 103.46,
          "referenceLineColumns": [0, 50, 100, 150],
          "zones": {
            "letterhead": { "left": 0, "top": 0, "width": 210, "height": 45 },
            "address-window": { "left": 20, "top": 45, "width": 85, "height": 45 },
            "return-address-line": { "left": 20, "top": 45, "width": 85, "height": 5 },
            "remark-zone": { "left": 20, "top": 50, "width": 85, "height": 12.7 },
            "recipient-zone": { "left": 20, "top": 62.7, "width": 85, "height": 27.3 },
            "information-block": { "left": 125, "top": 50, "width": 75, "height": 40 },
            "reference-line": { "left": 25, "top": 97.46, "width": 175, "height": 4.23 }
          },
          "foldMarks": [ { "top": 105 }, { "top": 210 } ],
          "punchMark": { "top": 148.5 },
          "envelopes": [ { "preset": "DL" } ]
        }
        """);

    /// <summary>Every built-in standard.</summary>
    public static IReadOnlyList<LetterStandard> All { get; } = [Din5008A, Din5008B];

    /// <summary>Every zone of every built-in standard as its <c>standard:zone</c> key, such as <c>din5008-b:information-block</c>.</summary>
    public static IReadOnlyList<string> ZoneKeys { get; } = [.. All.SelectMany(static s => s.Zones.Select(z => s.Id + ":" + z.Name))];

    /// <summary>The built-in standard with the id, compared case-insensitively after a trim; null when there is none.</summary>
    public static LetterStandard? Find(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        string key = id.Trim();
        return All.FirstOrDefault(s => string.Equals(s.Id, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The zone a <c>standard:zone</c> key names among the built-in standards; null when there is none.</summary>
    public static LetterZone? FindZone(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        int colon = key.IndexOf(':', StringComparison.Ordinal);
        return colon > 0 && Find(key[..colon]) is { } standard ? standard.Zone(key[(colon + 1)..].Trim()) : null;
    }
}

/*
 * Sorts the catalog's OutputIntents entries into PDF/A and PDF/X lists by their S subtype, reading
 * each one's DestOutputProfile stream as an ICC header where possible. Entries that are not
 * dictionaries, or that have any other subtype, are skipped.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

internal sealed class OutputIntentFacts
{
    /// <summary>
    /// Header is null when the profile is not a stream, or when its decoded bytes are under 128
    /// long or lack the acsp signature.
    /// </summary>
    public List<(PdfDictionary Dict, PdfObjectId? Reference, PdfObject Profile, IccHeader? Header)> PdfA { get; } = new();
    public List<(PdfDictionary Dict, PdfObjectId? Reference, PdfObject Profile, IccHeader? Header)> PdfX { get; } = new();

    /// <summary>
    /// Takes the first intent whose header parsed, so an unreadable profile earlier in the list
    /// does not hide a later readable one.
    /// </summary>
    public string? ColorSpace =>
        PdfA.Select(p => p.Header?.ColorSpace).FirstOrDefault(c => c is not null);

    /// <summary>
    /// True even when no PDF/A profile could be read.
    /// </summary>
    public bool HasIntent => PdfA.Count > 0;

    public string? PdfXColorSpace =>
        PdfX.Select(p => p.Header?.ColorSpace).FirstOrDefault(c => c is not null);

    private OutputIntentFacts() { }

    public static OutputIntentFacts Read(ValidationRun run)
    {
        var catalog = run.Catalog;
        var facts = new OutputIntentFacts();

        var intents = catalog.GetArray(Cos.OutputIntents);
        if (intents is null) return facts;

        foreach (var item in intents)
        {
            if (ValidationRun.SafeResolve(item) is not PdfDictionary intent) continue;
            var subtype = intent.GetName(Cos.S);
            var target = subtype?.Equals(Cos.GtsPdfa1) == true ? facts.PdfA
                       : subtype?.Equals(Cos.GtsPdfx)  == true ? facts.PdfX
                       : null;
            if (target is null) continue;

            var profileValue = intent[Cos.DestOutputProfile];
            IccHeader? header = ValidationRun.SafeResolve(profileValue) is PdfStream profileStream
                ? IccHeader.TryRead(run.Decode(profileStream))
                : null;

            target.Add((intent, Cos.IdOf(item), profileValue, header));
        }
        return facts;
    }
}

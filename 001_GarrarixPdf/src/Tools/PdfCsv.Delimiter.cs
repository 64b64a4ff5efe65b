namespace Garrarix.Pdf.Tools;

public static partial class PdfCsv
{
    /// <summary>
    /// The separator of the first line: the candidate that occurs most often outside quotes, the first in
    /// <see cref="CandidateDelimiters"/> on a tie; a comma when none occurs.
    /// </summary>
    internal static char DetectDelimiter(string csv)
    {
        Span<int> counts = stackalloc int[CandidateDelimiters.Length];
        var quoted = false;
        foreach (var c in csv)
        {
            if (c == '"')
                quoted = !quoted;
            else if (!quoted && c is '\n' or '\r')
                break;
            else if (!quoted && Array.IndexOf(CandidateDelimiters, c) is >= 0 and var at)
                counts[at]++;
        }
        var best = 0;
        for (var i = 1; i < counts.Length; i++)
            if (counts[i] > counts[best])
                best = i;
        return counts[best] > 0 ? CandidateDelimiters[best] : ',';
    }
}

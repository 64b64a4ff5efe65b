namespace Garrarix.Pdf.Templates;

/// <summary>
/// A machine-applicable edit for a <see cref="TemplateDiagnostic"/>: a display-oriented title,
/// and the replacements to apply to the template text, each given by the line, column and
/// length of the range it replaces and the text to put there.
/// </summary>
public sealed record TemplateFix(string Title, IReadOnlyList<TemplateEdit> Edits);

/// <summary>A single replacement in the template text.</summary>
public sealed record TemplateEdit(int Line, int Column, int Length, string Replacement);

/// <summary>Builds the edits of a <see cref="TemplateFix"/>, with <see cref="Closest"/> finding which known name a misspelled one is meant to be.</summary>
internal static class TemplateFixes
{
  /// <summary>Optimal-string-alignment distance, ignoring case: insertion, deletion, substitution and adjacent transposition each count one.</summary>
  internal static int Distance(string a, string b)
  {
    // three rows suffice: the two before the current one, and the current one
    var columns = b.Length + 1;
    // Here earlier holds row i-2, prev row i-1 and get row i. Only the transposition step reads
    // two rows back.
    var earlier = new int[columns];
    var prev = new int[columns];
    var get = new int[columns];
    // Row 0 means turning an empty prefix of a into j characters of b, which takes j insertions.
    for (var j = 0; j <= b.Length; j++) prev[j] = j;

    for (var i = 1; i <= a.Length; i++)
    {
      // Column 0 means deleting all i characters of a.
      get[0] = i;
      for (var j = 1; j <= b.Length; j++)
      {
        var cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
        var d = Math.Min(Math.Min(get[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
        // This is an adjacent swap: "tabel" against "table" scores 1, not the 2 that two
        // substitutions would cost.
        if (i > 1 && j > 1
            && char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 2]) && char.ToLowerInvariant(a[i - 2]) == char.ToLowerInvariant(b[j - 1]))
          d = Math.Min(d, earlier[j - 2] + 1);
        get[j] = d;
      }
      (earlier, prev, get) = (prev, get, earlier);
    }

    // After the last rotation the finished row sits in prev. With an empty a the loop never runs,
    // and the result is b's length.
    return prev[b.Length];
  }

  /// <summary>The known name nearest to <paramref name="wrong"/> by edit distance, within a small distance; <c>null</c> when nothing is close enough or two are tied, so the caller offers no guess at all rather than a poor one.</summary>
  public static string? Closest(string wrong, IEnumerable<string> known)
  {
    // one edit for a short name, two for a longer one
    var maxDistance = wrong.Length <= 4 ? 1 : 2;
    // For example, "fnt" (3 characters) allows 1 edit and "tabel" (5) allows 2.
    string? best = null;
    var bestDistance = int.MaxValue;
    var tied = false;
    foreach (var candidate in known)
    {
      // the name itself is not a suggestion
      if (string.Equals(candidate, wrong, StringComparison.Ordinal)) continue;

      // a length check first — a candidate more than the allowed distance longer or shorter than
      // the word can't be within it, and that keeps the quadratic distance off nearly every pair
      if (Math.Abs(candidate.Length - wrong.Length) > maxDistance) continue;
      // Case is ignored, so a name that differs only in case scores 0 and is offered. The check
      // above skips only an exact match.
      var distance = Distance(wrong, candidate);
      if (distance <= maxDistance)
      {
        // A strictly nearer candidate clears any earlier tie.
        if (distance < bestDistance) { best = candidate; bestDistance = distance; tied = false; }
        else if (distance == bestDistance && !string.Equals(best, candidate, StringComparison.Ordinal)) tied = true;
      }
    }
    // The result is also null when known is empty.
    return tied ? null : best;
  }

  /// <summary>A single-edit fix — the common case, where the compiler knows the one token at fault.</summary>
  public static TemplateFix One(string title, SourcePos pos, int length, string replacement)
    => new(title, [new TemplateEdit(pos.Line, pos.Column, length, replacement)]);
}

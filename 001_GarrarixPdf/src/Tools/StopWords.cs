namespace Garrarix.Pdf.Tools;

/// <summary>
/// Stop-word lists for the top-term tables. A fixed subset per language rather than a
/// frequency corpus: the tables answer "what is this document about", and what that needs is
/// knowing that "the" and "der" are not it, not a ranked dictionary.
/// </summary>
internal static class StopWords
{
    /// <summary>
    /// Entries are lowercase and compared ordinally, matching the invariant-lowercase term keys. An
    /// accented word matches only in the same precomposed form.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Lists = new(StringComparer.Ordinal)
    {
        ["en"] = Set("a an and are as at be been but by can do for from had has have he her his i if in into is it its may more no not of on or our she so such than that the their them then there these they this to was we were what when which who will with would you your"),
        ["de"] = Set("aber als am an auch auf aus bei bin bis da das dass dem den der des die dies diese dieser du durch ein eine einem einen einer es für hat haben ich ihr im in ist ja kann mit nach nicht noch nur oder sich sie sind so über um und uns von vor war wie wir wird wurde zu zum zur"),
        ["es"] = Set("a al con de del el en es esta este la las le lo los más no o para por que se sin su sus un una y ya"),
        ["fr"] = Set("à au aux avec ce ces dans de des du elle en est et il ils je la le les leur mais ne nous ou par pas pour qui que sa se son sont sur un une vous"),
        ["pt"] = Set("a ao aos as com da das de do dos e é em na nas no nos o os ou para pela pelo por que se sem seu sua um uma")
    };

    /// <summary>
    /// Any other language uses the English list, as Readability falls back to the English formulas.
    /// </summary>
    public static HashSet<string> For(string language)
        => Lists.TryGetValue(language, out var list) ? list : Lists["en"];

    /// <summary>
    /// Split on single spaces. An empty entry from a double space would never match, since top
    /// terms need more than one character.
    /// </summary>
    private static HashSet<string> Set(string words)
        => new(words.Split(' '), StringComparer.Ordinal);
}

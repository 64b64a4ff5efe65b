using Garrarix.Pdf.Content;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Counts the text an inspection extracted: characters, words, sentences, paragraphs,
/// syllables and per-term frequencies, and turns them into statistics with readability scores.
/// 
/// A word is a run of letters and digits, or of katakana, that may carry combining marks and
/// format controls, and the joiners people write inside one: commas and semicolons between
/// digits, a dot between two letters or two digits, and apostrophes, colons, underscores and
/// middle dots before a letter. Each ideograph is a word of its own. A sentence ends at a
/// terminator followed by whitespace or the end of the text, or at a full-width terminator.
/// Readability applies the published formulas per language: Flesch and Flesch-Kincaid, Amstad
/// and the Wiener Sachtextformel, Fernández Huerta, Kandel-Moles and the Portuguese Flesch.
/// </summary>
internal sealed class TextCounter
{
    public int Characters { get; private set; }
    public int CharactersWithoutSpaces { get; private set; }
    public int Letters { get; private set; }
    public int Digits { get; private set; }
    public int Punctuation { get; private set; }
    public int Words { get; private set; }
    public int WordCharacters { get; private set; }
    public int Sentences { get; private set; }
    public int Paragraphs { get; private set; }
    public int Syllables { get; private set; }
    public int PolysyllabicWords { get; private set; }
    public int MonosyllabicWords { get; private set; }
    public int LongWords { get; private set; }

    public IReadOnlyDictionary<string, int> Terms => _terms;

    /// <summary>Counts one paragraph's characters, words and sentences; blank text is no paragraph.</summary>
    public void AddParagraph(string text, string language)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        Paragraphs++;
        foreach (var rune in text.EnumerateRunes())
        {
            // Line breaks count in neither character total, and other whitespace counts in
            // Characters only: "a b\n" gives Characters 3 and CharactersWithoutSpaces 2.
            if (rune.Value is '\n' or '\r') continue;

            Characters++;
            if (Rune.IsWhiteSpace(rune)) continue;

            CharactersWithoutSpaces++;
            // Symbols such as "+" count in CharactersWithoutSpaces but in none of these three
            // classes.
            if (Rune.IsLetter(rune)) Letters++;
            else if (Rune.IsDigit(rune)) Digits++;
            else if (Rune.IsPunctuation(rune)) Punctuation++;
        }

        int wordsInSentence = 0;
        foreach (var (word, sentenceEnd) in Segment(text))
        {
            if (word.Length > 0)
            {
                AddWord(word, language);
                wordsInSentence++;
            }

            // Only a sentence holding a word is counted, so "?!" or "..." after a sentence adds no
            // empty ones.
            if (sentenceEnd && wordsInSentence > 0)
            {
                Sentences++;
                wordsInSentence = 0;
            }
        }

        // Trailing words with no terminator still make a final sentence.
        if (wordsInSentence > 0) Sentences++;
    }

    public static int CountWords(string text)
        => Segment(text).Count(w => w.Word.Length > 0);

    /// <summary>
    /// Splits text into words, and marks each sentence end with an empty word whose flag is set.
    /// </summary>
    internal static IEnumerable<(string Word, bool SentenceEnd)> Segment(string text)
    {
        var word = new StringBuilder();
        var kind = WordKind.None;
        int i = 0;

        while (i < text.Length)
        {
            var rune = Rune.GetRuneAt(text, i);
            int width = rune.Utf16SequenceLength;
            var category = Classify(rune);

            // An ideograph closes the current word and is a word by itself, so two ideographs give
            // two words.
            if (category == CharClass.Ideograph)
            {
                if (word.Length > 0)
                {
                    yield return (word.ToString(), false);
                    word.Clear();
                }

                kind = WordKind.None;
                yield return (rune.ToString(), false);
                i += width;
                continue;
            }

            if (category is CharClass.Letter or CharClass.Digit or CharClass.Katakana or CharClass.Extend)
            {
                // A mark keeps the current kind, so it never splits a run.
                var next = category switch
                {
                    CharClass.Katakana => WordKind.Katakana,
                    CharClass.Extend => kind,
                    _ => WordKind.Alphanumeric
                };

                // Switching between katakana and Latin letters or digits splits the run: "アA"
                // gives two words.
                if (kind != WordKind.None && next != kind && word.Length > 0)
                {
                    yield return (word.ToString(), false);
                    word.Clear();
                }

                // A mark with no word to continue is not counted on its own.
                if (category != CharClass.Extend || word.Length > 0)
                {
                    word.Append(text, i, width);
                    kind = next;
                }

                i += width;
                continue;
            }

            // Joiners are tested only inside a letter-digit word and never as the last character,
            // so a trailing one ends the word.
            if (kind == WordKind.Alphanumeric && word.Length > 0 && IsJoiner(rune.Value) && i + width < text.Length)
            {
                var after = Classify(Rune.GetRuneAt(text, i + width));
                // Steps back over a surrogate pair so the whole preceding character is classified.
                var before = Classify(Rune.GetRuneAt(text, i - 1 >= 0 && char.IsLowSurrogate(text[i - 1]) ? i - 2 : i - 1));
                // "3,14", "U.S" and "don't" stay one word each, while "v.2" and "a, b" split.
                bool joins = rune.Value is ',' or ';'
                    ? before == CharClass.Digit && after == CharClass.Digit
                    : rune.Value == '.'
                        ? before == after && after is CharClass.Letter or CharClass.Digit
                        : after == CharClass.Letter;

                if (joins)
                {
                    word.Append(text, i, width);
                    i += width;
                    continue;
                }
            }

            if (word.Length > 0)
            {
                yield return (word.ToString(), false);
                word.Clear();
            }

            kind = WordKind.None;
            // The end marker comes after the word is flushed, so that word belongs to the sentence
            // it ends.
            if (IsSentenceEnd(rune.Value) && EndsSentenceAt(text, i + width))
                yield return (string.Empty, true);
            i += width;
        }

        if (word.Length > 0)
            yield return (word.ToString(), false);
    }

    public PdfTextStatistics ToStatistics(string language, int lines, int hyphenations,
        IReadOnlyList<int> pagesWithoutText, PdfInspectOptions options)
    {
        double wordsPerSentence = Sentences == 0 ? 0 : (double)Words / Sentences;
        double averageWordLength = Words == 0 ? 0 : (double)WordCharacters / Words;
        var stopWords = StopWords.For(language);

        // Keys are already lowercase, so the lowercase stop lists match them. Ties sort ordinally
        // so the list is stable between runs.
        var topTerms = _terms
            .Where(t => t.Key.Length > 1 && !stopWords.Contains(t.Key) && t.Key.Any(char.IsLetter))
            .OrderByDescending(t => t.Value)
            .ThenBy(t => t.Key, StringComparer.Ordinal)
            .Take(options.TopTermCount)
            .Select(t => new PdfTermCount(t.Key, t.Value))
            .ToList();

        return new PdfTextStatistics
        {
            Characters = Characters,
            CharactersWithoutSpaces = CharactersWithoutSpaces,
            Letters = Letters,
            Digits = Digits,
            Punctuation = Punctuation,
            Words = Words,
            UniqueWords = _terms.Count,
            Sentences = Sentences,
            Paragraphs = Paragraphs,
            Lines = lines,
            HyphenatedLineBreaks = hyphenations,
            Syllables = Syllables,
            AverageWordLength = Math.Round(averageWordLength, 2),
            AverageSentenceLength = Math.Round(wordsPerSentence, 2),
            ReadingTimeMinutes = Math.Round(Words / options.WordsPerMinute, 2),
            Language = language,
            Readability = Readability(language),
            TopTerms = topTerms,
            PagesWithoutText = pagesWithoutText
        };
    }

    /// <summary>The readability formulas published for the language; English's for any other.</summary>
    internal IReadOnlyList<PdfReadabilityScore> Readability(string language)
    {
        // No words or no sentences gives no scores rather than dividing by zero.
        if (Words == 0 || Sentences == 0) return Array.Empty<PdfReadabilityScore>();

        double wordsPerSentence = (double)Words / Sentences;
        double syllablesPerWord = (double)Syllables / Words;
        var scores = new List<PdfReadabilityScore>();

        switch (language)
        {
            case "de":
                scores.Add(Score("Flesch Reading Ease (Amstad)", 180 - wordsPerSentence - 58.5 * syllablesPerWord));
                // The Wiener inputs are percentages of all words: 4 polysyllabic words in 20 give
                // 20.
                double polysyllabic = 100.0 * PolysyllabicWords / Words;
                double longWords = 100.0 * LongWords / Words;
                double monosyllabic = 100.0 * MonosyllabicWords / Words;
                scores.Add(Score("Wiener Sachtextformel",
                    0.1935 * polysyllabic + 0.1672 * wordsPerSentence + 0.1297 * longWords - 0.0327 * monosyllabic - 0.875));
                break;
            case "es":
                // 60 × syllables per word is 0.60 × syllables per 100 words, and 102 × sentences
                // per word is 1.02 × sentences per 100 words.
                scores.Add(Score("Fernández Huerta", 206.84 - 60 * syllablesPerWord - 102.0 * Sentences / Words));
                break;
            case "fr":
                scores.Add(Score("Kandel–Moles", 207 - 1.015 * wordsPerSentence - 73.6 * syllablesPerWord));
                break;
            case "pt":
                scores.Add(Score("Flesch Reading Ease (Portuguese)", 248.835 - 1.015 * wordsPerSentence - 84.6 * syllablesPerWord));
                break;
            default:
                // 15 words per sentence and 1.5 syllables per word give 206.835 − 15.225 − 126.9 =
                // 64.71, reported as 64.7.
                scores.Add(Score("Flesch Reading Ease", 206.835 - 1.015 * wordsPerSentence - 84.6 * syllablesPerWord));
                scores.Add(Score("Flesch–Kincaid Grade", 0.39 * wordsPerSentence + 11.8 * syllablesPerWord - 15.59));
                break;
        }

        return scores;
    }

    /// <summary>Per-language syllable estimates. Vowel runs in the Romance and Germanic languages; a dipthong counts once.</summary>
    internal static int CountSyllables(string word, string language)
    {
        int runs = 0;
        bool inRun = false;
        int letters = 0;

        foreach (var c in word)
        {
            // A non-letter ends a vowel run, so "co-op" counts two.
            if (!char.IsLetter(c))
            {
                inRun = false;
                continue;
            }

            letters++;
            bool vowel = IsVowel(char.ToLowerInvariant(c));
            if (vowel && !inRun) runs++;
            inRun = vowel;
        }

        // A word with no letters has no syllables, and any other word has at least one.
        if (letters == 0) return 0;

        // English's silent final e: dropped from a word of more than one vowel run, unless the
        // word ends in "le" or a vowel stands right before the e.
        if (language == "en" && runs > 1 && word.Length > 2 && word.EndsWith('e') &&
            !word.EndsWith("le", StringComparison.Ordinal) &&
            !IsVowel(word[^2])) runs--;

        // With the e rule, "make" counts one and "table" keeps two.
        return Math.Max(1, runs);
    }

    private static PdfReadabilityScore Score(string name, double value)
        => new(name, Math.Round(value, 1));

    private void AddWord(string word, string language)
    {
        Words++;
        // Terms are keyed by invariant lowercase, so "The" and "the" are one term and one unique
        // word.
        string key = word.ToLower(CultureInfo.InvariantCulture);
        _terms[key] = _terms.TryGetValue(key, out int count) ? count + 1 : 1;

        int wordCharacters = 0;
        // Only letters and digits count toward word length: "don't" is 4, and a long word needs 7
        // or more.
        foreach (var c in word.EnumerateRunes()) if (Rune.IsLetterOrDigit(c)) wordCharacters++;

        WordCharacters += wordCharacters;
        if (wordCharacters > 6) LongWords++;

        int forms = CountSyllables(word, language);
        Syllables += forms;
        // Two-syllable words count as neither polysyllabic nor monosyllabic.
        if (forms >= 3) PolysyllabicWords++;
        else if (forms == 1) MonosyllabicWords++;
    }

    /// <summary>
    /// Matches lowercase vowels only.
    /// </summary>
    private static bool IsVowel(char c)
        => "aeiouyäöüáéíóúàèìòùâêîôûãõœæåëïÿ".Contains(c, StringComparison.Ordinal);

    /// <summary>
    /// Whether a non-letter, non-digit may be kept inside a word: apostrophes, commas,
    /// semicolons, dots, colons, underscores and middle dots. The caller decides by the
    /// neighbours whether it joins: commas and semicolons between digits, a dot between two
    /// letters or two digits, the rest before a letter.
    /// </summary>
    private static bool IsJoiner(int c) => c is '\'' or ',' or '.' or ':' or ';' or '_' or '\u00B7' or '\u2019';

    /// <summary>Latin terminators, the ellipsis, the double exclamation mark and the full-width counterparts.</summary>
    private static bool IsSentenceEnd(int c) => c is '.' or '!' or '?' or '\u2026' or '\u203C' or '。' or '！' or '？';

    /// <summary>
    /// Whether a terminator ends a sentence: closing punctuation may follow it, then whitespace
    /// or the end of the text, unless the terminator is full-width and needs no space after it.
    /// </summary>
    private static bool EndsSentenceAt(string text, int index)
    {
        while (index < text.Length && text[index] is '.' or '!' or '?' or ')' or ']' or '"' or '\'' or '’' or '”' or '»') index++;
        // The full-width exemption looks at the character just before this point, so it holds only
        // when no closing punctuation follows the terminator. "Yes.) Next" ends a sentence, and
        // "v.2" does not.
        if (index < text.Length && !char.IsWhiteSpace(text[index]) &&
            text[index - 1] is not ('。' or '！' or '？')) return false;
        return true;
    }

    private static CharClass Classify(Rune rune)
    {
        int code = rune.Value;

        // Hiragana (U+3040–U+309F) is classed with the ideographs, so each hiragana character is a
        // word by itself, while katakana runs stay whole.
        if (code is >= 0x3040 and <= 0x309F or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF
            or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x2FFFF)
            return CharClass.Ideograph;
        if (code is >= 0x30A0 and <= 0x30FF or >= 0x31F0 and <= 0x31FF)
            return CharClass.Katakana;

        // Format controls are not letters, but following UAX #29 they are continuation
        // characters, not breaks: a ZWJ, bidi mark or soft hyphen inside a word must not split it.
        var category = Rune.GetUnicodeCategory(rune);
        // Only decimal digits are Digit. Other numbers, such as superscripts, fall to Other and
        // break a word.
        return (category is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format)
            ? CharClass.Extend
            : category == UnicodeCategory.DecimalDigitNumber ? CharClass.Digit : Rune.IsLetter(rune) ? CharClass.Letter : CharClass.Other;
    }

    private readonly Dictionary<string, int> _terms = new(StringComparer.Ordinal);

    private enum CharClass { Other, Letter, Digit, Katakana, Ideograph, Extend }
    private enum WordKind { None, Alphanumeric, Katakana }
}

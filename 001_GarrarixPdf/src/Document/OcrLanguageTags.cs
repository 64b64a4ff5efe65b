namespace Garrarix.Pdf.Document;

// How a Tesseract language file name reads as a BCP 47 tag. Most files already are one
// (zh-Hans, sr-Latn, pa-Guru), so only the three-letter codes need translating; a code
// without a translation is dropped unless its subtags are syntactically valid, because a
// document language tag is still better left to a viewer's own heuristics than set wrong.
internal static class OcrLanguageTags
{
    // Tesseract's language codes; script and historical variants map to their base language.
    private static readonly Dictionary<string, string> Tesseract = new(StringComparer.OrdinalIgnoreCase)
    {
        ["afr"] = "af",
        ["amh"] = "am",
        ["ara"] = "ar",
        ["asm"] = "as",
        ["aze"] = "az",
        ["aze_cyrl"] = "az-Cyrl",
        ["bel"] = "be",
        ["ben"] = "bn",
        ["bod"] = "bo",
        ["bos"] = "bs",
        ["bre"] = "br",
        ["bul"] = "bg",
        ["cat"] = "ca",
        ["ceb"] = "ceb",
        ["ces"] = "cs",
        ["chi_sim"] = "zh-Hans",
        ["chi_sim_vert"] = "zh-Hans",
        ["chi_tra"] = "zh-Hant",
        ["chi_tra_vert"] = "zh-Hant",
        ["chr"] = "chr",
        ["cos"] = "co",
        ["cym"] = "cy",
        ["dan"] = "da",
        ["deu"] = "de",
        ["deu_frak"] = "de",
        ["deu_latf"] = "de",
        ["div"] = "dv",
        ["dzo"] = "dz",
        ["ell"] = "el",
        ["eng"] = "en",
        ["enm"] = "enm",
        ["epo"] = "eo",
        ["est"] = "et",
        ["eus"] = "eu",
        ["fao"] = "fo",
        ["fas"] = "fa",
        ["fil"] = "fil",
        ["fin"] = "fi",
        ["fra"] = "fr",
        ["frm"] = "frm",
        ["fry"] = "fy",
        ["gla"] = "gd",
        ["gle"] = "ga",
        ["glg"] = "gl",
        ["grc"] = "grc",
        ["guj"] = "gu",
        ["hat"] = "ht",
        ["heb"] = "he",
        ["hin"] = "hi",
        ["hrv"] = "hr",
        ["hun"] = "hu",
        ["hye"] = "hy",
        ["iku"] = "iu",
        ["ind"] = "id",
        ["isl"] = "is",
        ["ita"] = "it",
        ["ita_old"] = "it",
        ["jav"] = "jv",
        ["jpn"] = "ja",
        ["jpn_vert"] = "ja",
        ["kan"] = "kn",
        ["kat"] = "ka",
        ["kat_old"] = "ka",
        ["kaz"] = "kk",
        ["khm"] = "km",
        ["kir"] = "ky",
        ["kmr"] = "kmr",
        ["kor"] = "ko",
        ["kor_vert"] = "ko",
        ["lao"] = "lo",
        ["lat"] = "la",
        ["lav"] = "lv",
        ["lit"] = "lt",
        ["ltz"] = "lb",
        ["mal"] = "ml",
        ["mar"] = "mr",
        ["mkd"] = "mk",
        ["mlt"] = "mt",
        ["mon"] = "mn",
        ["mri"] = "mi",
        ["msa"] = "ms",
        ["mya"] = "my",
        ["nep"] = "ne",
        ["nld"] = "nl",
        ["nor"] = "no",
        ["oci"] = "oc",
        ["ori"] = "or",
        ["pan"] = "pa",
        ["pol"] = "pl",
        ["por"] = "pt",
        ["pus"] = "ps",
        ["que"] = "qu",
        ["ron"] = "ro",
        ["rus"] = "ru",
        ["san"] = "sa",
        ["sin"] = "si",
        ["slk"] = "sk",
        ["slv"] = "sl",
        ["snd"] = "sd",
        ["spa"] = "es",
        ["spa_old"] = "es",
        ["sqi"] = "sq",
        ["srp"] = "sr",
        ["srp_latn"] = "sr-Latn",
        ["sun"] = "su",
        ["swa"] = "sw",
        ["swe"] = "sv",
        ["syr"] = "syr",
        ["tam"] = "ta",
        ["tat"] = "tt",
        ["tel"] = "te",
        ["tgk"] = "tg",
        ["tha"] = "th",
        ["tir"] = "ti",
        ["ton"] = "to",
        ["tur"] = "tr",
        ["uig"] = "ug",
        ["ukr"] = "uk",
        ["urd"] = "ur",
        ["uzb"] = "uz",
        ["uzb_cyrl"] = "uz-Cyrl",
        ["vie"] = "vi",
        ["yid"] = "yi",
        ["yor"] = "yo"
    };

    /// <summary>
    /// Codes are tried in list order, and within a code in '+' order. The first that yields a tag
    /// wins, so "eng+deu" gives "en". A null list or null entries count as empty. Returns null when
    /// nothing qualifies.
    /// </summary>
    public static string? FirstTag(IReadOnlyList<string> codes)
    {
        foreach (string code in codes ?? [])
        {
            // Parts are trimmed and empty parts are dropped, so "eng++ deu" tries eng, then deu.
            foreach (string part in (code ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string? tag = ToTag(part);
                if (tag is not null)
                {
                    return tag;
                }
            }
        }

        return null;
    }

    public static string? ToTag(string code)
    {
        // The lookup ignores case, so "ENG" gives "en". The code must not be null, because the
        // dictionary lookup rejects null keys.
        if (Tesseract.TryGetValue(code, out string? mapped))
        {
            return mapped;
        }

        // An unmapped code is kept only if it already reads as a tag: a two-letter
        // language followed by subtags of one to eight letters or digits.
        string[] subtags = code.Split('-');
        // An unmapped three-letter code such as "xyz" fails here. So does any unmapped underscore
        // code, since '-' is the only separator.
        if (subtags[0].Length != 2 || !subtags[0].All(char.IsAsciiLetter))
        {
            return null;
        }

        foreach (string subtag in subtags.AsSpan(1))
        {
            int length = subtag.Length;
            // An empty subtag from "en-" or "en--US" is rejected by the length check.
            if (length < 1 || length > 8 || !subtag.All(char.IsAsciiLetterOrDigit))
            {
                return null;
            }
        }

        // The code is returned exactly as written, so "en-US" and "EN-us" keep their own casing.
        return code;
    }
}

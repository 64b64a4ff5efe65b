/*
 * Gives the word a caption is labelled with for a caption kind and language, and the title of a
 * generated list for a list kind, caption kind and language. Both methods read the language the
 * same way. A null language counts as English. Only the part before the first hyphen or underscore
 * counts, lowercased, so "pt-BR" and "PT_br" both pick Portuguese. German, Spanish, French and
 * Portuguese have their own words, and any other tag falls to English. The two methods share no
 * state and can be called in any order.
 */
using System;

namespace Garrarix.Pdf.Layout.Engine
{
    /// <summary>
    /// How a kind of caption labels itself, and what the generated lists of contents,
    /// index, figures, tables, equations and listings are titled, per language (German,
    /// Spanish, French and Portuguese). English when the language has no translation.
    /// </summary>
    internal static class CaptionLabels
    {
        /// <summary>How a kind of caption labels itself in a language (a culture name; the primary tag decides).</summary>
        public static string For(CaptionKind kind, string lang)
        {
            // Split on hyphen or underscore and keep the primary tag, so "de-AT" gives "de" and
            // "fr_CA" gives "fr". An empty string yields an empty tag, which lands in the English
            // branch. ToLowerInvariant keeps the match independent of the current culture.
            string language = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
            switch (language)
            {
                case "de":
                    switch (kind)
                    {
                        case CaptionKind.Figure: return "Abbildung";
                        case CaptionKind.Table: return "Tabelle";
                        case CaptionKind.Equation: return "Gleichung";
                        case CaptionKind.Listing: return "Listing";
                    }
                    // Reached only for a kind outside the four listed; it leaves the outer switch
                    // and gets the shared "Figure" at the end.
                    break;
                case "es":
                    switch (kind)
                    {
                        case CaptionKind.Figure: return "Figura";
                        case CaptionKind.Table: return "Tabla";
                        case CaptionKind.Equation: return "Ecuación";
                        case CaptionKind.Listing: return "Listado";
                    }
                    break;
                case "fr":
                    switch (kind)
                    {
                        case CaptionKind.Figure: return "Figure";
                        case CaptionKind.Table: return "Tableau";
                        case CaptionKind.Equation: return "Équation";
                        case CaptionKind.Listing: return "Listing";
                    }
                    break;
                case "pt":
                    switch (kind)
                    {
                        case CaptionKind.Figure: return "Figura";
                        case CaptionKind.Table: return "Tabela";
                        case CaptionKind.Equation: return "Equação";
                        case CaptionKind.Listing: return "Listagem";
                    }
                    break;
                default:
                    // English names no Figure case, so Figure reaches the break and is supplied by
                    // the final return.
                    switch (kind)
                    {
                        case CaptionKind.Table: return "Table";
                        case CaptionKind.Equation: return "Equation";
                        case CaptionKind.Listing: return "Listing";
                    }
                    break;
            }
            // Shared fallback for every language: the English word Figure, also given to any kind
            // that none of the inner switches names.
            return "Figure";
        }

        /// <summary>The title a generated list of a kind gets, in a language; for a list of captions, by the kind of caption.</summary>
        public static string ListTitle(TocKind kind, CaptionKind caption, string lang)
        {
            // Same reduction of the language tag as in For; a change to how tags are read has to
            // be made in both methods.
            string language = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
            // The caption argument is read only in the default branch. For Contents and Index it
            // is ignored, and every other list kind is treated as a list of captions.
            switch (kind)
            {
                case TocKind.Contents:
                    switch (language)
                    {
                        case "de": return "Inhaltsverzeichnis";
                        case "es": return "Índice";
                        case "fr": return "Table des matières";
                        case "pt": return "Sumário";
                        default: return "Contents";
                    }
                case TocKind.Index:
                    switch (language)
                    {
                        case "de": return "Stichwortverzeichnis";
                        case "es": return "Índice alfabético";
                        case "fr": return "Index";
                        case "pt": return "Índice remissivo";
                        default: return "Index";
                    }
                default:
                    switch (language)
                    {
                        // In the four translated languages, any caption kind other than Figure,
                        // Table or Equation gets the listings title. In English only Listing does,
                        // and other kinds fall to the figures title.
                        case "de":
                            switch (caption)
                            {
                                case CaptionKind.Figure: return "Abbildungsverzeichnis";
                                case CaptionKind.Table: return "Tabellenverzeichnis";
                                case CaptionKind.Equation: return "Gleichungsverzeichnis";
                                default: return "Listingverzeichnis";
                            }
                        case "es":
                            switch (caption)
                            {
                                case CaptionKind.Figure: return "Índice de figuras";
                                case CaptionKind.Table: return "Índice de tablas";
                                case CaptionKind.Equation: return "Índice de ecuaciones";
                                default: return "Índice de listados";
                            }
                        case "fr":
                            switch (caption)
                            {
                                case CaptionKind.Figure: return "Table des figures";
                                case CaptionKind.Table: return "Liste des tableaux";
                                case CaptionKind.Equation: return "Liste des équations";
                                default: return "Liste des listings";
                            }
                        case "pt":
                            switch (caption)
                            {
                                case CaptionKind.Figure: return "Lista de figuras";
                                case CaptionKind.Table: return "Lista de tabelas";
                                case CaptionKind.Equation: return "Lista de equações";
                                default: return "Lista de listagens";
                            }
                        default:
                            // Figure and any kind not named here reach the break and get "List of
                            // figures" below.
                            switch (caption)
                            {
                                case CaptionKind.Table: return "List of tables";
                                case CaptionKind.Equation: return "List of equations";
                                case CaptionKind.Listing: return "List of listings";
                            }
                            break;
                    }
                    // Reached only from the English branch, for Figure or a caption kind the
                    // English switch does not name.
                    return "List of figures";
            }
        }
    }
}

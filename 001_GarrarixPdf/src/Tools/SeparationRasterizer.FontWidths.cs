/*
 * Reads a font dictionary into per-code glyph widths in text-space units, plus vertical metrics
 * for CID fonts, so text layout can advance by looking codes up. From picks its path by Subtype.
 * Type0 fonts take DW and the W array from their first descendant, then ReadVertical parses DW2,
 * W2 and the writing mode. Every other font takes FirstChar and Widths, scaled by 1/1000 or, for
 * Type 3, by the first FontMatrix entry. Width and VerticalMetrics only read the tables that From
 * fills, falling back to per-font defaults for codes without an entry.
 */
namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    /// <summary>Glyph widths, and vertical metrics, of one font.</summary>
    private sealed class FontWidths {
        // Widths are numbers in a document; it controls how many it supplies, so both tables stop growing here.
        private readonly Dictionary<int, double> _widths = [];

        /// <summary>
        /// Per-CID vertical metrics as the three numbers a W2 entry gives, each already divided by
        /// 1000; VerticalMetrics returns them in that order.
        /// </summary>
        private readonly Dictionary<int, (double mX, double mY, double vy)> _vertical = [];

        /// <summary>
        /// Fallback width for unlisted codes; it keeps 0.5 only when From finds neither a
        /// descendant CID font nor a Widths array.
        /// </summary>
        private double _default = 0.5;

        /// <summary>
        /// DW2 defaults of 0.88 for vy and -1 for the first element, replaced only when DW2 has
        /// exactly two entries.
        /// </summary>
        private double _defaultVy = 0.88;

        private double _defaultW1 = -1;

        /// <summary>
        /// Set only for Type0 fonts.
        /// </summary>
        public bool TwoByte { get; private set; }

        public bool IsType3 { get; private set; }

        public bool Vertical { get; private set; }

        public double Width(int code) => _widths.TryGetValue(code, out var width) ? width : _default;

        /// <summary>
        /// A CID missing from W2 gets the DW2 first value, half the horizontal width w0, and the
        /// DW2 vy; for w0 0.6 and no DW2 that is (-1, 0.3, 0.88).
        /// </summary>
        public (double mX, double mY, double vy) VerticalMetrics(int cid, double w0) =>
            _vertical.TryGetValue(cid, out var v) ? v : (_defaultW1, w0 / 2, _defaultVy);

        public static FontWidths From(PdfDictionary font) {
            var result = new FontWidths();
            var subtype = PdfReportBuilder.Name(font.Get(PdfName.Subtype));
            result.IsType3 = subtype == "Type3";
            if (subtype == "Type0") {
                result.TwoByte = true;
                var descendants = font.GetArray(PdfName.Of("DescendantFonts"));
                if (descendants is { Count: > 0 } && descendants[0].Resolve() is PdfDictionary cid) {
                    result._default = Number(cid.Get(PdfName.Of("DW")), 1000) / 1000.0;
                    result.ReadVertical(font, cid);
                    var w = cid.GetArray(PdfName.Of("W"));
                    var written = 0;
                    // W mixes two forms: [10 [500 600]] sets codes 10 and 11 to 0.5 and 0.6, while
                    // [20 25 300] sets codes 20 to 25 to 0.3. written counts every stored code
                    // across both forms, so no W array adds more than MaxWidthEntries entries.
                    for (var i = 0; w != null && i < w.Count && written < MaxWidthEntries;) {
                        var start = (int)Number(w[i].Resolve(), 0);
                        if (i + 1 < w.Count && w[i + 1].Resolve() is PdfArray individual) {
                            for (var k = 0;
                                 k < individual.Count && written < MaxWidthEntries;
                                 k++, written++) {
                                result._widths[start + k] = Number(individual[k].Resolve(), 0) / 1000.0;
                            }

                            i += 2;
                        }
                        else if (i + 2 < w.Count) {
                            // The range end is capped 65535 past start, so a huge second number
                            // cannot stretch the loop beyond that span.
                            var last = (int)Math.Min(Number(w[i + 1].Resolve(), start), start + 65535);
                            var width = Number(w[i + 2].Resolve(), 0) / 1000.0;
                            for (var c = start; c <= last && written < MaxWidthEntries;
                                 c++, written++) {
                                result._widths[c] = width;
                            }

                            i += 3;
                        }
                        else {
                            // A trailing fragment that fits neither form ends parsing; entries
                            // already read stay.
                            break;
                        }
                    }
                }
            }
            else {
                // Glyph widths are 1/1000 text space for ordinary fonts; Type 3 glyph space is whatever
                // FontMatrix says, so the factor is taken from it.
                var scale = 0.001;
                if (result.IsType3) {
                    var matrix = font.GetArray(PdfName.Of("FontMatrix"));
                    if (matrix is { Count: 6 }) {
                        // Only a of [a b c d e f] is used, so a FontMatrix of [0.01 0 0 0.01 0 0]
                        // turns a Widths entry of 50 into 0.5.
                        scale = Number(matrix[0].Resolve(), 0.001);
                    }
                }

                var first = (int)Number(font.Get(PdfName.Of("FirstChar")), 0);
                var widths = font.GetArray(PdfName.Of("Widths"));
                if (widths != null) {
                    // FirstChar 32 with Widths [250 333] gives code 32 width 0.25 and code 33
                    // width 0.333; at most 65536 entries are read.
                    for (var i = 0; i < widths.Count && i < 65536; i++) {
                        result._widths[first + i] = Number(widths[i].Resolve(), 0) * scale;
                    }

                    // Once a Widths array is present, an absent MissingWidth makes unlisted codes
                    // zero-width rather than 0.5.
                    result._default =
                        font.GetDictionary(PdfName.Of("FontDescriptor"))?.Get(PdfName.Of("MissingWidth")) is { } mw
                            ? Number(mw, 0) * scale
                            : 0;
                }
            }

            return result;
        }

        private void ReadVertical(PdfDictionary font, PdfDictionary cid) {
            var encoding = font.Get(PdfName.Of("Encoding"))?.Resolve();
            // Vertical writing comes from a predefined CMap name ending in -V, such as Identity-V,
            // or from WMode 1 in an embedded CMap stream; any other encoding leaves it false.
            Vertical = encoding is PdfName name
                ? name.ToString().EndsWith("-V", StringComparison.Ordinal)
                : encoding is PdfStream stream && stream.Dictionary.GetInt(PdfName.Of("WMode"), 0) == 1;
            var dw2 = cid.GetArray(PdfName.Of("DW2"));
            if (dw2 is { Count: 2 }) {
                _defaultVy = Number(dw2[0].Resolve(), 880) / 1000.0;
                _defaultW1 = Number(dw2[1].Resolve(), -1000) / 1000.0;
            }

            var w2 = cid.GetArray(PdfName.Of("W2"));
            var written = 0;
            // W2 follows W but carries three numbers per CID: [5 [-1000 500 880 -1000 250 880]]
            // fills CIDs 5 and 6, and the range form takes five entries, start, end and one shared
            // triple. An incomplete trailing triple in an individual list is skipped.
            for (var i = 0; w2 != null && i < w2.Count && written < MaxWidthEntries;) {
                var start = (int)Number(w2[i].Resolve(), 0);
                if (i + 1 < w2.Count && w2[i + 1].Resolve() is PdfArray individual) {
                    for (var k = 0;
                         k + 2 < individual.Count && written < MaxWidthEntries;
                         k += 3, written++) {
                        _vertical[start + (k / 3)] = (
                            Number(individual[k].Resolve(), 0) / 1000.0,
                            Number(individual[k + 1].Resolve(), 0) / 1000.0,
                            Number(individual[k + 2].Resolve(), 0) / 1000.0);
                    }

                    i += 2;
                }
                else if (i + 4 < w2.Count) {
                    var last = (int)Math.Min(Number(w2[i + 1].Resolve(), start), start + 65535);
                    var triple = (Number(w2[i + 2].Resolve(), 0) / 1000.0,
                        Number(w2[i + 3].Resolve(), 0) / 1000.0,
                        Number(w2[i + 4].Resolve(), 0) / 1000.0);
                    for (var c = start; c <= last && written < MaxWidthEntries; c++, written++) {
                        _vertical[c] = triple;
                    }

                    i += 5;
                }
                else {
                    break;
                }
            }
        }
    }
}

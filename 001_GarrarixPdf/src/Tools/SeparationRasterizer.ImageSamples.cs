/*
 * Holds packed, decoded image samples with their row layout and reads single samples by row,
 * column and component for colour conversion, colour-key masking and cache keys. Jpx turns JPEG
 * 2000 output into one or two ImageSamples, inferring the channel count from the decoded size and
 * splitting off a trailing alpha channel. Raw is the common reader behind Key, Components01 and,
 * below 16 bits, InKeyRange. For 16-bit data it keeps only the high byte, so MaxRaw and
 * Components01 scale by 255 there.
 */
namespace Garrarix.Pdf.Tools;

using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;

internal sealed partial class SeparationRasterizer {
    /// <summary>Decoded samples for one image, with everything needed to read a sample by its indices.</summary>
    private sealed partial class ImageSamples {
        private ImageSamples(ReadOnlyMemory<byte> data, int width, int height, int bits, int components,
            InkColorSpace space) {
            Data = data;
            Width = width;
            Height = height;
            Bits = bits;
            Components = components;
            Space = space;
            // Rows are byte aligned: 3 pixels of 3 components at 4 bits make 36 bits, hence 5
            // bytes; the long product keeps wide images from overflowing before the division.
            RowBytes = (int)(((long)width * components * bits + 7) / 8);
        }

        public ReadOnlyMemory<byte> Data { get; }

        public int Width { get; }

        public int Height { get; }

        public int Bits { get; }

        public int Components { get; }

        public int RowBytes { get; }

        public InkColorSpace Space { get; }
        /// <summary>
        /// 255 rather than 65535 at 16 bits, matching Raw, which returns only the high byte.
        /// </summary>
        public int MaxRaw => Bits == 16 ? 0xFF : (1 << Bits) - 1;

        public static string? LastFilter(PdfDictionary dictionary) {
            var filters = Filters(dictionary);
            // A Filter array of [/FlateDecode /DCTDecode] gives DCTDecode; no Filter gives null.
            return filters is { Count: > 0 } ? filters[^1] : null;
        }

        private static List<string> Filters(PdfDictionary dictionary) {
            var value = dictionary.Get(PdfName.Filter)?.Resolve();
            // Array entries that are not names become empty strings.
            return value switch {
                PdfName name => [name.ToString()],
                PdfArray array => [.. array.Select(f => PdfReportBuilder.Name(f) ?? string.Empty)],
                _ => [],
            };
        }

        /// <summary>Opacity samples split off the image data itself, if there are any.</summary>
        public ImageSamples? Alpha { get; private init; }

        /// <summary>Decodes one JPEG 2000 plane and, when its alpha is declared, its companion too.</summary>
        private static ImageSamples? Jpx(PdfStream image, InkColorSpace space, int bits, int width, int height,
            InkRaster raster) {
            var decoded = image.ReadDecoded();
            // The full decoded size goes to raster.Spend before any check can reject the image.
            raster.Spend(decoded.Length);
            var count = (long)width * height;
            var dictionary = image.Dictionary;
            var smask = dictionary.Get(PdfName.Of("SMask")) is PdfStream;
            // A separate SMask stream takes precedence: SMaskInData is then ignored, and an extra
            // channel is dropped rather than kept as alpha.
            var alphaInData = smask
                ? 0
                : (int)Number(dictionary.Get(PdfName.Of("SMaskInData")), 0);
            // Covers SMaskInData 1 and 2; only 2 also runs Unpremultiply below.
            var premultiplied = alphaInData is 1 or 2;
            var colorSpace = dictionary.Get(PdfName.Of("ColorSpace")) != null;
            if (count > 0 && dictionary.Get(PdfName.BitsPerComponent) == null) {
                bits = JpxBits(decoded.Length, count, colorSpace ? Math.Max(1, space.Components) : 0, premultiplied);
            }

            var sample = bits / 8;
            // Rejects depths other than 8 and 16, and data whose length is not a whole number of
            // samples per pixel.
            if (bits is not (8 or 16) || count <= 0 || decoded.Length == 0 || decoded.Length % (count * sample) != 0) {
                return null;
            }

            var codestream = (int)(decoded.Length / (count * sample));
            // Without a ColorSpace entry the channel count picks the layout: 1 or 2 channels mean
            // gray, 3 mean RGB, and 4 mean RGB plus alpha when alpha is declared, CMYK otherwise.
            var components = colorSpace
                ? Math.Max(1, space.Components)
                : codestream switch {
                    1 or 2 => 1,
                    3 => 3,
                    4 => premultiplied ? 3 : 4,
                    _ => 4,
                };

            var decodedSpace = colorSpace
                ? space
                : components switch {
                    1 => InkColorSpace.Gray,
                    3 => InkColorSpace.Rgb,
                    _ => InkColorSpace.Cmyk,
                };
            // A 100 by 100 8-bit image decoding to 40,000 bytes has 4 channels; with no ColorSpace
            // and no declared alpha that is CMYK, returned as is.
            if (codestream == components) {
                return new ImageSamples(decoded, width, height, bits, components, decodedSpace);
            }

            // Only exactly one extra channel is split off; any other mismatch returns null.
            if (codestream != components + 1) {
                return null;
            }

            var colour = new byte[count * components * sample];
            var alpha = new byte[count * sample];
            var stride = codestream * sample;
            // Per pixel, the first components samples go to colour and the last sample to alpha.
            for (long pixel = 0; pixel < count; pixel++) {
                Array.Copy(decoded, pixel * stride, colour, pixel * components * sample, components * sample);
                Array.Copy(decoded, (pixel * stride) + (components * sample), alpha, pixel * sample, sample);
                if (alphaInData == 2) {
                    Unpremultiply(System.MemoryExtensions.AsSpan(colour, (int)(pixel * components * sample),
                            components * sample),
                        System.MemoryExtensions.AsSpan(alpha, (int)(pixel * sample), sample), sample);
                }
            }

            // Alpha is attached only for SMaskInData 1 or 2; otherwise the split channel is
            // discarded.
            return new ImageSamples(colour, width, height, bits, components, decodedSpace) {
                Alpha = premultiplied
                    ? new ImageSamples(alpha, width, height, bits, 1, InkColorSpace.Gray)
                    : null,
            };
        }

        /// <summary>Divides premultiplied colour back out by its opacity, rounded and capped at the sample maximum.</summary>
        private static void Unpremultiply(Span<byte> colour, ReadOnlySpan<byte> alpha, int sampleBytes) {
            var max = sampleBytes == 2 ? 65535 : 255;
            var opacity = sampleBytes == 2 ? (alpha[0] << 8) | alpha[1] : alpha[0];
            // Transparent and fully opaque pixels stay unchanged, which also avoids dividing by
            // zero.
            if (opacity == 0 || opacity == max) {
                return;
            }

            for (var i = 0; i < colour.Length; i += sampleBytes) {
                var value = sampleBytes == 2 ? (colour[i] << 8) | colour[i + 1] : colour[i];
                // Math.Round sends halves to even: 8-bit colour 64 at opacity 128 is 127.5 and
                // becomes 128, while colour 200 at opacity 100 gives 510 and is capped at 255.
                var scaled = Math.Min(max, (int)Math.Round(value * (double)max / opacity));
                if (sampleBytes == 2) {
                    colour[i] = (byte)(scaled >> 8);
                    colour[i + 1] = (byte)scaled;
                }
                else {
                    colour[i] = (byte)scaled;
                }
            }
        }

        /// <summary>The raw sample of one component at a pixel; 16-bit samples give their high byte.</summary>
        public int Raw(int row, int column, int component) {
            var data = Data.Span;
            var index = column * Components + component;
            // Below 8 bits the sample is shifted out of its byte: at 4 bits, index 3 starts at bit
            // 12, so byte 1 with shift 0 gives the low nibble; at 1 bit, index 0 shifts by 7 to
            // the top bit.
            return Bits switch {
                8 => data[(row * RowBytes) + index],
                16 => data[(row * RowBytes) + (index * 2)],
                _ => (data[(row * RowBytes) + ((index * Bits) / 8)] >>
                        (8 - Bits - (index * Bits) % 8)) &
                    ((1 << Bits) - 1),
            };
        }

        /// <summary>Whether a pixel falls inside the stream's colour key ranges (ISO 32000-2 8.9.6.4, raw sample values).</summary>
        public bool InKeyRange(int row, int column, double[] ranges) {
            var data = Data.Span;
            for (var c = 0; c < Components; c++) {
                // Unlike Raw, this reads 16-bit samples at full width, so ranges are on the 0 to
                // 65535 scale there; ranges needs a minimum and maximum for every component.
                var raw = Bits == 16
                    ? (data[(row * RowBytes) + (((column * Components) + c) * 2)] << 8) |
                      data[(row * RowBytes) + (((column * Components) + c) * 2) + 1]
                    : Raw(row, column, c);
                if (raw < ranges[2 * c] || raw > ranges[(2 * c) + 1]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The raw samples packed into one integer, or -1 where that no longer fits.</summary>
        public long Key(int row, int column) {
            // Each component takes 8 bits, which Raw keeps to even at 16 bits; seven components
            // use 56 bits and stay positive, so -1 never matches a real key. RGB (10, 20, 30)
            // packs to 0x0A141E.
            if (Components > 7) {
                return -1;
            }

            long value = 0;
            for (var c = 0; c < Components; c++) {
                value = (value << 8) | (uint)Raw(row, column, c);
            }

            return value;
        }

        public void Components01(int row, int column, double[] decode, Span<double> destination) {
            // Matches MaxRaw, so a 16-bit high byte of 255 reaches the top of the range.
            var max = Bits == 16 ? 255 : (1 << Bits) - 1;
            for (var c = 0; c < Components && c < destination.Length; c++) {
                var raw = Raw(row, column, c);
                if (Space.Kind == InkSpaceKind.Indexed) {
                    // An Indexed sample is mapped through Decode alone; without one it stays the index.
                    destination[c] = decode.Length >= 2 ? decode[0] + (raw * (decode[1] - decode[0]) / max) : raw;
                }
                else {
                    // With no Decode array, Lab takes LabDecode and other spaces their Range; if
                    // Range is null too, each component maps to 0 to 1. An 8-bit raw 128 then
                    // gives about 0.502.
                    var range = decode.Length == 0 ? Space.Kind == InkSpaceKind.Lab ? LabDecode : Space.Range ?? decode :
                        decode;
                    var low = 2 * c < range.Length ? range[2 * c] : 0;
                    var high = 2 * c + 1 < range.Length ? range[(2 * c) + 1] : 1;
                    destination[c] = low + (raw * (high - low) / max);
                }
            }
        }

        /// <summary>
        /// L* from 0 to 100, a* and b* from -100 to 100; at 8 bits a raw a* of 255 becomes 100.
        /// </summary>
        private static double[] LabDecode { get; } = [0, 100, -100, 100, -100, 100];

        /// <summary>
        /// The byte cap is four bytes for each pixel under the pixel cap.
        /// </summary>
        private static PdfImageOptions JpegLimits { get; } = new() {
            MaxPixels = 67_108_864,
            MaxDecodedBytes = 268_435_456,
        };
    }
}

namespace Garrarix.Pdf.Tools;

using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

internal sealed partial class SeparationRasterizer {
    private static readonly PdfName ImageMaskKey = PdfName.Of("ImageMask"), MaskKey = PdfName.Of("Mask"),
        SMaskKey = PdfName.Of("SMask"), DecodeKey = PdfName.Of("Decode"), MatteKey = PdfName.Of("Matte");

    /// <summary>
    /// Paints an image XObject or inline image through the current matrix, sampling it at each device pixel's
    /// centre: a stencil mask with the fill ink (or the fill's shading pattern), any other image with the ink of
    /// its samples, through /Decode, its /Mask (stencil or colour key), its soft mask (/SMask with its /Decode
    /// and /Matte, or a JPEG 2000 image's own opacity) and its /Intent.
    /// </summary>
    private void DrawImage(PdfStream image, PdfDictionary? resources, bool inline) {
        if (_raster.Exhausted) {
            return;
        }

        var dictionary = image.Dictionary;
        var width = (int)Number(dictionary.Get(PdfName.Of("Width")), 0);
        var height = (int)Number(dictionary.Get(PdfName.Of("Height")), 0);
        if (width <= 0 || height <= 0) {
            return;
        }

        if ((long)width * height > MaxImagePixels) {
            _warnings.Add("An image of more than 64 megapixels was not measured.");
            return;
        }

        if (!_state.Ctm.TryInvert(out var inverse)) {
            return;
        }

        var stencil = dictionary.Get(ImageMaskKey) is PdfBoolean { Value: true };
        var decode = InkFunctions.Numbers(dictionary.GetArray(DecodeKey), []);
        var space = InkColorSpace.Gray;
        ImageSamples? samples;
        if (stencil) {
            samples = StencilMask(image);
        }
        else {
            space = InkColorSpace.Parse(dictionary.Get(PdfName.Of("ColorSpace")), resources);
            samples = Samples(image, space, inline);
        }

        if (samples == null) {
            return;
        }

        // An explicit mask is a stencil whose samples of 1 (under its own /Decode) leave the page unpainted; a
        // colour key leaves the samples inside its ranges unpainted.
        var mask = stencil ? null : dictionary.Get(MaskKey) as PdfStream;
        var maskSamples = mask == null ? null : StencilMask(mask);
        var maskInverted = mask != null && InkFunctions.Numbers(mask.Dictionary.GetArray(DecodeKey), []) is [1, 0, ..];
        var keyRanges = !stencil && dictionary.Get(MaskKey) is PdfArray key
            ? InkFunctions.Numbers(key, []) : null;
        if (keyRanges != null && keyRanges.Length < 2 * samples.Components) {
            keyRanges = null;
        }

        var softStream = stencil ? null : dictionary.Get(SMaskKey) as PdfStream;
        var soft = softStream != null ? SoftMask(softStream) : samples.Alpha;
        double[] softDecode = softStream == null ? [] : InkFunctions.Numbers(softStream.Dictionary.GetArray(DecodeKey), []);
        // /Matte names the colour the samples were premultiplied against; it needs one value per component.
        var matte = softStream == null ? null : InkFunctions.Numbers(softStream.Dictionary.GetArray(MatteKey), []);
        if (matte != null && (matte.Length != space.Components || space.Kind == InkSpaceKind.Indexed)) {
            matte = null;
        }

        var stencilPainted = !(decode.Length >= 2 && decode[0] == 1);
        var shading = stencil ? FillShading(resources) : null;
        var stencilInk = stencil && shading == null ? FillInk() : null;

        // The device box of the image's unit square, within the raster and the clip.
        var corners = new[] {
            _state.Ctm.Transform(new PdfPoint(0, 0)), _state.Ctm.Transform(new PdfPoint(1, 0)),
            _state.Ctm.Transform(new PdfPoint(0, 1)), _state.Ctm.Transform(new PdfPoint(1, 1)),
        };
        if (corners.Any(c => !double.IsFinite(c.X) || !double.IsFinite(c.Y))) {
            return;
        }

        var left = (int)Math.Max(0, Math.Floor(corners.Min(c => c.X)));
        var right = (int)Math.Min(_raster.Width - 1, Math.Ceiling(corners.Max(c => c.X)));
        var top = (int)Math.Max(0, Math.Floor(corners.Min(c => c.Y)));
        var bottom = (int)Math.Min(_raster.Height - 1, Math.Ceiling(corners.Max(c => c.Y)));
        var clip = _state.Clip;

        // An image's own /Intent replaces the graphics state's while it is painted.
        var intent = _raster.Intent;
        if (!stencil && dictionary.Get(PdfName.Of("Intent")) is PdfName named) {
            _raster.Intent = InkIntents.Parse(named.ToString());
        }

        try {
            var inks = new Dictionary<long, InkValue>();
            var values = new double[Math.Max(samples.Components, 1)];
            for (var y = top; y <= bottom; y++) {
                _raster.ThrowIfCancelled();
                for (var x = left; x <= right; x++) {
                    if (clip != null && !clip.Contains(x, y)) {
                        continue;
                    }

                    // Image space has its first row at the top of the unit square.
                    var p = inverse.Transform(new PdfPoint(x + 0.5, y + 0.5));
                    if (!(p.X >= 0 && p.X < 1 && p.Y > 0 && p.Y <= 1)) {
                        continue;
                    }

                    _raster.Spend(InkRaster.ImagePixelCost);
                    if (_raster.Exhausted) {
                        return;
                    }

                    var column = Math.Min(width - 1, (int)(p.X * width));
                    var row = Math.Min(height - 1, (int)((1 - p.Y) * height));
                    var index = (y * _raster.Width) + x;
                    if (stencil) {
                        if ((samples.Raw(row, column, 0) == 0) != stencilPainted) {
                            continue;
                        }

                        if ((stencilInk ?? shading?.Invoke(x, y)) is { } fill) {
                            _raster.PaintPixel(index, fill, _state.FillAlpha, _state.FillOverprint, _state.OverprintMode);
                        }

                        continue;
                    }

                    if (maskSamples != null
                        && (maskSamples.Raw(Scale(p.Y, maskSamples.Height, true), Scale(p.X, maskSamples.Width, false), 0) == 1) != maskInverted) {
                        continue;
                    }

                    if (keyRanges != null && samples.InKeyRange(row, column, keyRanges)) {
                        continue;
                    }

                    var alpha = _state.FillAlpha;
                    var coverage = 1.0;
                    if (soft != null) {
                        coverage = (double)soft.Raw(Scale(p.Y, soft.Height, true), Scale(p.X, soft.Width, false), 0) / soft.MaxRaw;
                        if (softDecode.Length >= 2) {
                            coverage = softDecode[0] + (coverage * (softDecode[1] - softDecode[0]));
                        }

                        coverage = Math.Clamp(coverage, 0, 1);
                        alpha *= coverage;
                    }

                    if (!(alpha > 0)) {
                        continue;
                    }

                    // A forced ink (an uncoloured pattern's cell) replaces the samples' colour.
                    var sampleKey = matte == null && _forceInk == null ? samples.Key(row, column) : -1;
                    var ink = _forceInk;
                    if (ink == null && (sampleKey < 0 || !inks.TryGetValue(sampleKey, out ink))) {
                        samples.Components01(row, column, decode, values);
                        if (matte != null) {
                            // Premultiplied colour c' = m + a(c − m) is taken back to c.
                            for (var c = 0; c < values.Length && c < matte.Length; c++) {
                                values[c] = matte[c] + ((values[c] - matte[c]) / coverage);
                            }
                        }

                        ink = space.ToInk(values, _raster);
                        if (sampleKey >= 0) {
                            // The cache starts over once it is large, so memory stays bounded.
                            if (inks.Count >= 65536) {
                                inks.Clear();
                            }

                            inks[sampleKey] = ink;
                        }
                    }

                    _raster.PaintPixel(index, ink, alpha, _state.FillOverprint, _state.OverprintMode);
                }
            }
        }
        finally {
            _raster.Intent = intent;
        }
    }

    /// <summary>The sample index a unit coordinate falls on; rows count from the top of the unit square.</summary>
    private static int Scale(double unit, int count, bool flipped) =>
        Math.Clamp((int)((flipped ? 1 - unit : unit) * count), 0, count - 1);

    /// <summary>
    /// An image's decoded samples: cached per image XObject (inline images are read each time), with a warning
    /// when they cannot be read. Null then.
    /// </summary>
    private ImageSamples? Samples(PdfStream image, InkColorSpace space, bool inline) {
        if (!inline && _images.TryGetValue(image, out var cached)) {
            return cached;
        }

        var dictionary = image.Dictionary;
        var width = (int)Number(dictionary.Get(PdfName.Of("Width")), 0);
        var height = (int)Number(dictionary.Get(PdfName.Of("Height")), 0);
        var bits = (int)Number(dictionary.Get(PdfName.BitsPerComponent), 8);
        var result = ImageSamples.Load(image, space, bits, width, height, _raster, out var clipped);
        if (result == null) {
            var filter = ImageSamples.LastFilter(dictionary);
            _warnings.Add(clipped
                ? "An image was skipped because a decode limit was reached (see PdfLimits)."
                : filter is "JPXDecode" or "JBIG2Decode" && image.Decoder?.HasRegistered(PdfName.Of(filter)) != true
                    ? "A JPEG 2000 or JBIG2 image was skipped: no decoder for it is registered in PdfOpenOptions.Filters."
                    : "An image could not be read; it was not measured.");
        }

        if (!inline) {
            _images[image] = result;
        }

        return result;
    }

    private sealed partial class ImageSamples {
        /// <summary>
        /// Reads an image's samples: through the graphics library's JPEG decoder for DCTDecode data, through the
        /// registered decoder for JPEG 2000 (with its opacity), and through the stream's filters otherwise. Null when
        /// they cannot be read; <paramref name="clipped"/> tells when a decode limit stopped them.
        /// </summary>
        public static ImageSamples? Load(PdfStream image, InkColorSpace space, int bits, int width, int height,
            InkRaster raster, out bool clipped) {
            clipped = false;
            try {
                var filters = Filters(image.Dictionary);
                switch (LastFilter(image.Dictionary)) {
                    case "JPXDecode":
                        return Jpx(image, space, bits, width, height, raster);
                    case "DCTDecode" when filters.Count == 1: {
                        var frames = PdfImages.Decode(image.RawData, false, JpegLimits);
                        if (frames.Count == 0 || frames[0].Width != width || frames[0].Height != height) {
                            return null;
                        }

                        var frame = frames[0];
                        var jpeg = frame.Samples;
                        raster.Spend(jpeg.Length);
                        return new ImageSamples(jpeg, width, height, frame.BitsPerComponent, frame.ComponentCount, space);
                    }
                }

                if (bits is not (1 or 2 or 4 or 8 or 16)) {
                    return null;
                }

                var components = Math.Max(1, space.Components);
                var data = image.ReadDecoded();
                raster.Spend(data.Length);
                var needed = (((long)width * components * bits) + 7) / 8 * height;
                // Data cut short reads as zero samples past its end.
                if (data.LongLength < needed) {
                    Array.Resize(ref data, (int)needed);
                }

                return new ImageSamples(data, width, height, bits, components, space);
            }
            catch (PdfLimitExceededException) {
                clipped = true;
                return null;
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                                      or IOException or FormatException or ArgumentException
                                                      or IndexOutOfRangeException or OverflowException) {
                return null;
            }
        }
    }
}

/*
 * Turns one image file directory into a Page record and checks whether the decoder can read it.
 * The constructor reads each tag through Ifd with the TIFF default passed as the fallback, then
 * fills in derived values: a guessed photometric interpretation, the palette, the YCbCr
 * parameters, the resolution and, for compression 6, the old-style JPEG description that may
 * replace the chunk list. DecodePage builds the record, checks the page size, then calls Validate,
 * which throws on any combination the rest of TiffCodec cannot handle. AfterConversion makes a
 * copy through `with` that describes the samples once ReadSamples has converted them.
 */
namespace Garrarix.Pdf.Imaging.Codecs;

partial class TiffCodec
{
    /// <summary>What one image file directory says about its page.</summary>
    private sealed record Page
    {
        /// <summary>
        /// Each tag is read through Ifd.Get or GetArray; a missing tag yields the fallback named in
        /// the call, or 0 or an empty array when none is named.
        /// </summary>
        public Page(Ifd ifd, TiffFile file)
        {
            // A value above int.MaxValue, such as 3,000,000,000, is clamped to int.MaxValue rather
            // than wrapping to a negative int; a missing tag gives 0.
            Width = (int)Math.Min((uint)int.MaxValue, ifd.Get(256));
            Height = (int)Math.Min((uint)int.MaxValue, ifd.Get(257));
            uint[] bits = ifd.GetArray(258);
            // A missing BitsPerSample tag means 1 bit; every listed value must equal the first
            // one, as checked just below.
            BitsPerSample = bits.Length != 0 ? (int)bits[0] : 1;
            Orientation = ImageOrientationExtensions.FromTag(ifd.Get(274, 1));
            if (bits.Any(b => b != BitsPerSample))
                throw new InvalidDataException("TIFF samples with different bit depths per channel are not supported.");
            Compression = (int)ifd.Get(259, 1);
            // -1 marks a missing tag; it is resolved below, once ExtraSamples is known.
            Photometric = ifd.Has(262) ? (int)ifd.Get(262) : -1;
            FillOrder = (int)ifd.Get(266, 1);
            SamplesPerPixel = (int)ifd.Get(277, 1);
            // The fallback uint.MaxValue clamps to int.MaxValue, meaning one strip covers the
            // whole page. A stored 0 is treated the same way.
            RowsPerStrip = (int)Math.Min((uint)int.MaxValue, ifd.Get(278, uint.MaxValue));
            if (RowsPerStrip <= 0)
                RowsPerStrip = int.MaxValue;
            Planar = (int)ifd.Get(284, 1);
            T4Options = (int)ifd.Get(292);
            Predictor = (int)ifd.Get(317, 1);
            uint[] extraSamples = ifd.GetArray(338);
            ExtraSamples = extraSamples.Length;
            // Only the first extra sample decides the alpha kind; BuildFrame keeps alpha for kinds
            // 1 and 2 and unpremultiplies kind 1.
            AlphaKind = extraSamples.Length != 0 ? (int)extraSamples[0] : 0;
            SampleFormat = (int)ifd.Get(339, 1);
            // The range is only read for floating-point samples: the lowest minimum and the
            // highest maximum over all channels. It falls back to (0, 1) when a bound is not
            // finite or the range is empty, for example min 5 and max 5.
            if (SampleFormat == 3)
            {
                double[] minimums = ifd.GetNumbers(340);
                double[] maximums = ifd.GetNumbers(341);
                (double Min, double Max) range = (minimums.Length != 0 ? minimums.Min() : 0, maximums.Length != 0 ? maximums.Max() : 1);
                FloatRange = double.IsFinite(range.Min) && double.IsFinite(range.Max) && range.Max > range.Min ? range : (0, 1);
            }
            LittleEndian = file.LittleEndian;
            Tiled = ifd.Has(322);
            TileWidth = (int)ifd.Get(322);
            TileHeight = (int)ifd.Get(323);
            // Tiles use their own offset and byte count tags. An offset with no matching count
            // gets length -1, which TiffFile.Slice reads as running to the end of the file.
            uint[] offsets = ifd.GetArray(Tiled ? 324 : 273);
            uint[] counts = ifd.GetArray(Tiled ? 325 : 279);
            Chunks = offsets.Select((offset, index) => ((long)offset, index < counts.Length ? (long)counts[index] : -1L)).ToArray();
            // without the tag, a guess from the sample count
            if (Photometric < 0)
                Photometric = SamplesPerPixel - ExtraSamples >= 3 ? 2 : 1;
            // The colour map stores all reds, then all greens, then all blues, 16 bits each, and
            // only the high byte is kept. With 768 values there are 256 entries, and entry i's
            // green is at 256 + i. The palette never holds more than 256 entries.
            uint[] colorMap = ifd.GetArray(320);
            if (Photometric == 3 && colorMap.Length >= 3)
            {
                int entries = Math.Min(256, colorMap.Length / 3);
                var palette = new byte[entries * 3];
                for (int i = 0; i < entries; i++)
                {
                    palette[i * 3] = (byte)(colorMap[i] >> 8);
                    palette[i * 3 + 1] = (byte)(colorMap[colorMap.Length / 3 + i] >> 8);
                    palette[i * 3 + 2] = (byte)(colorMap[2 * colorMap.Length / 3 + i] >> 8);
                }
                Palette = palette;
            }
            uint[] subsampling = ifd.GetArray(530);
            // With no subsampling tag, 2×2 is assumed.
            Subsampling = subsampling.Length >= 2 ? ((int)subsampling[0], (int)subsampling[1]) : (2, 2);
            double[] luma = ifd.GetRationals(529);
            // The coefficients are only taken when all three are present and green is positive,
            // because ReadYCbCr divides by the green coefficient.
            LumaCoefficients = luma.Length == 3 && luma[1] > 0 ? (luma[0], luma[1], luma[2]) : (0.299, 0.587, 0.114);
            double[] reference = ifd.GetRationals(532);
            // Without six values the default black and white codes apply: 0 to 255 for luma and
            // 128 to 255 for each chroma channel.
            ReferenceBlackWhite = reference.Length == 6 ? reference : [0, 255, 128, 255, 128, 255];
            JpegTables = ifd.GetBytes(347);
            IccProfile = ifd.GetBytes(34675);
            if (Compression == 6)
            {
                // OldJpeg.Read receives the number of colour samples, without the extra samples.
                OldJpegData = OldJpeg.Read(ifd, file, SamplesPerPixel - ExtraSamples, Photometric, Subsampling, BitsPerSample);
                // a whole interchange stream is the page's one strip
                if (OldJpegData.Interchange is { } interchange)
                {
                    // The whole interchange stream becomes the page's single untiled strip, so the
                    // StripOffsets and TileOffsets values read above are discarded.
                    Chunks = [interchange];
                    RowsPerStrip = int.MaxValue;
                    Tiled = false;
                }
            }
            // ResolutionUnit defaults to 2 (per inch). Unit 3 is per centimetre, so it is
            // multiplied by 2.54: 118.11 per cm becomes about 300 per inch. Any other unit gives
            // (0, 0).
            uint unit = ifd.Get(296, 2);
            double horizontal = ifd.GetRational(282), vertical = ifd.GetRational(283);
            Resolution = unit switch
            {
                2 => (horizontal, vertical),
                3 => (horizontal * 2.54, vertical * 2.54),
                _ => (0, 0)
            };
        }

        /// <summary>
        /// Width, Height, BitsPerSample, SampleFormat and LittleEndian have init accessors so that
        /// `with` copies, in AfterConversion and in Decompress's CCITT call, can override them.
        /// </summary>
        public int Width { get; init; }
        public int Height { get; init; }
        public int BitsPerSample { get; init; }
        public ImageOrientation Orientation { get; }
        public (int Horizontal, int Vertical) Subsampling { get; }
        public (double Red, double Green, double Blue) LumaCoefficients { get; }
        public double[] ReferenceBlackWhite { get; }

        /// <summary>Whether the samples must be converted before PDF can use them.</summary>
        public bool NeedsConversion => SampleFormat != 1 || BitsPerSample is not (1 or 2 or 4 or 8 or 16);

        /// <summary>Bits per sample after any conversion.</summary>
        public int OutputBits => NeedsConversion ? (BitsPerSample > 8 && Photometric != 3 ? 16 : 8) : BitsPerSample;

        /// <summary>The page as its samples read once converted.</summary>
        public Page AfterConversion()
            => NeedsConversion ? this with { BitsPerSample = OutputBits, SampleFormat = 1, LittleEndian = false } : this;

        public int Compression { get; }
        public int Photometric { get; }
        public int FillOrder { get; }
        public int SamplesPerPixel { get; }
        public int RowsPerStrip { get; }
        public int Planar { get; }
        public int T4Options { get; }
        public int Predictor { get; }
        public int ExtraSamples { get; }
        public int AlphaKind { get; }
        public int SampleFormat { get; init; }
        /// <summary>
        /// Pages whose samples are not floating point keep (0, 1).
        /// </summary>
        public (double Min, double Max) FloatRange { get; } = (0, 1);
        public bool LittleEndian { get; init; }
        public bool Tiled { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }
        /// <summary>
        /// Each chunk is an offset and a byte length; a length of -1 means the chunk runs to the
        /// end of the file.
        /// </summary>
        public (long Offset, long Length)[] Chunks { get; }
        public ReadOnlyMemory<byte> Palette { get; }
        public ReadOnlyMemory<byte> JpegTables { get; }
        /// <summary>
        /// Set only for compression 6.
        /// </summary>
        public OldJpeg? OldJpegData { get; }
        public ReadOnlyMemory<byte> IccProfile { get; }
        public (double Horizontal, double Vertical) Resolution { get; }

        /// <summary>The largest tile edge accepted for a page edge: the edge rounded up to a multiple of 16, at least the minimum.</summary>
        private static int TileLimit(int pageSize) => (int)Math.Max(MinTileLimit, (pageSize + 15L) / 16 * 16);

        /// <summary>Rejects pages this decoder cannot read.</summary>
        public void Validate()
        {
            // Unsigned and signed samples may be 1 to 32 bits wide; floating-point samples must be
            // 16, 32 or 64 bits.
            bool supported = SampleFormat switch
            {
                1 or 2 => BitsPerSample is >= 1 and <= 32,
                3 => BitsPerSample is 16 or 32 or 64,
                _ => false
            };
            if (!supported)
                throw new InvalidDataException(SampleFormat is >= 1 and <= 3
                    ? $"TIFF with {BitsPerSample}-bit samples (sample format {SampleFormat}) is not supported."
                    : $"TIFF sample format {SampleFormat} is not supported; only unsigned, signed and floating-point samples.");
            // A predictor is only accepted when the samples need no conversion, that is, unsigned
            // samples of 1, 2, 4, 8 or 16 bits.
            if (NeedsConversion && Predictor != 1)
                throw new InvalidDataException($"The TIFF predictor {Predictor} is not supported with {BitsPerSample}-bit samples of format {SampleFormat}.");
            if (Photometric == 3 && BitsPerSample > 8)
                throw new InvalidDataException($"TIFF palette images with {BitsPerSample}-bit indices are not supported.");
            // At least one colour sample must remain after the extra samples, and at most
            // MaxExtraSamples extra samples are allowed.
            if (SamplesPerPixel < 1 || ExtraSamples >= SamplesPerPixel || ExtraSamples > MaxExtraSamples)
                throw new InvalidDataException($"The TIFF declares an invalid number of samples per pixel ({SamplesPerPixel}, {ExtraSamples} of them extra; at most {MaxExtraSamples} extra are supported).");
            // A tile edge may exceed its page edge only up to the next multiple of 16, or up to
            // MinTileLimit for small pages. For a 1000-pixel-wide page the limit is 1008, so a
            // 1024-wide tile is rejected; for a 100-pixel page the limit is 512.
            if (Tiled && (TileWidth <= 0 || TileHeight <= 0 || TileWidth > TileLimit(Width) || TileHeight > TileLimit(Height)))
                throw new InvalidDataException($"The TIFF declares an invalid tile size ({TileWidth}×{TileHeight} for a {Width}×{Height} page).");
            if (Chunks.Length == 0)
                throw new InvalidDataException("The TIFF page has no image data.");
            // JPEG data must have unsigned samples 8 to 16 bits wide.
            if (Compression is 6 or 7 && (BitsPerSample is < 8 or > 16 || SampleFormat != 1))
                throw new InvalidDataException($"TIFF JPEG data with {BitsPerSample}-bit samples is not supported; only 8 to 16-bit.");
            if (Compression == 6 && (Planar != 1 || ExtraSamples > 0))
                throw new InvalidDataException("Old-style TIFF JPEG (compression 6) is only supported with interleaved samples and no extra samples.");
            // YCbCr without JPEG goes through ReadYCbCr, which only reads 8-bit interleaved strips
            // with no predictor and no CCITT compression.
            if (Photometric == 6 && Compression is not (6 or 7))
            {
                if (BitsPerSample != 8 || Planar != 1 || Tiled || ExtraSamples > 0 || SampleFormat != 1 || Predictor != 1
                    || Compression is 2 or 3 or 4)
                    throw new InvalidDataException("TIFF YCbCr data without JPEG compression is only supported as 8-bit chunky strips without extra samples or predictor.");
                // Each factor must be 1, 2 or 4, and the vertical factor may not exceed the
                // horizontal one, so 2×4 is rejected.
                if (Subsampling.Horizontal is not (1 or 2 or 4) || Subsampling.Vertical is not (1 or 2 or 4)
                    || Subsampling.Vertical > Subsampling.Horizontal)
                    throw new InvalidDataException($"TIFF YCbCr subsampling {Subsampling.Horizontal}×{Subsampling.Vertical} is not valid.");
                // When the page has more than one strip, each strip must hold whole block rows: 3
                // rows per strip with vertical factor 2 is rejected.
                if (RowsPerStrip < Height && RowsPerStrip % Subsampling.Vertical != 0)
                    throw new InvalidDataException("TIFF YCbCr strips must hold whole rows of subsampling blocks.");
            }
            if (Photometric is 8 or 9 && (BitsPerSample is not (8 or 16) || SampleFormat != 1))
                throw new InvalidDataException($"TIFF CIELab and ICCLab images need 8 or 16-bit samples, not {BitsPerSample}-bit samples of format {SampleFormat}.");
            // Photometric values 4, 7 and anything above 9 are rejected.
            if (Photometric is > 9 or 4 or 7)
                throw new InvalidDataException($"TIFF photometric interpretation {Photometric} is not supported.");
            if (Photometric == 3 && Palette.IsEmpty)
                throw new InvalidDataException("The TIFF palette image has no colour map.");
            // The colour samples must match the photometric interpretation. For example, RGB with
            // alpha has 4 samples per pixel and 1 extra sample, which leaves the 3 colour samples
            // RGB needs.
            int colour = SamplesPerPixel - ExtraSamples;
            int needed = Photometric switch
            {
                0 or 1 or 3 => 1,
                2 or 6 or 8 or 9 => 3,
                _ => 4
            };
            if (colour != needed)
                throw new InvalidDataException($"TIFF photometric interpretation {Photometric} needs {needed} colour sample(s) per pixel, the page has {colour}.");
        }
    }
}

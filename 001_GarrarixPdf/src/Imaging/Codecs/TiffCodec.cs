/*
 * Decodes TIFF directories into ImageFrames. Decode follows the directory chain, and DecodePage
 * builds and validates a Page for each directory it keeps. The page then takes one of three
 * routes: TryPassthrough hands the compressed bytes to a PDF filter and decodes lazily; ReadYCbCr
 * converts uncompressed or losslessly compressed YCbCr strips straight to RGB; or ReadSamples
 * unpacks every strip or tile and BuildFrame assembles the result. Inside ReadSamples each chunk
 * goes through Decompress, then UndoPredictor on the file-order samples, then conversion, then a
 * copy into its plane. One budget per Decode call covers every page.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Imaging.Jpeg;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>
/// Decodes TIFF: classic and BigTIFF, either byte order, one page or all of them
/// (reduced-resolution images skipped while the file holds anything else).
///
/// A single-strip page in a compression PDF has a filter for passes through whole where its
/// samples need no fix-up: CCITT group 3 and 4 (CCITTFaxDecode), JPEG (DCTDecode, with the
/// tables merged in or an old-style stream rebuilt) and LZW, Deflate and Adobe Deflate
/// (LZWDecode and FlateDecode, the horizontal predictor of 8-bit samples handed on as
/// DecodeParms); the samples then decode only when they are wanted. All other pages decode
/// here: uncompressed, PackBits, LZW (old-style LSB-first streams too), Deflate, CCITT and
/// JPEG data in strips or tiles, chunky or planar, with the fill order and the horizontal
/// predictor undone. Signed, floating-point and odd-width samples are converted to 8 or 16
/// bits, 16-bit samples are stored big-endian as PDF reads them, CIELab becomes RGB,
/// uncompressed YCbCr strips are converted to RGB and premultiplied alpha is unpremultiplied.
/// </summary>
internal sealed partial class TiffCodec : IImageCodec
{
    /// <summary>
    /// Largest number of extra samples per pixel that Page.Validate accepts.
    /// </summary>
    private const int MaxExtraSamples = 8;
    /// <summary>
    /// Smallest tile edge limit that Page.TileLimit returns, whatever the page size.
    /// </summary>
    private const int MinTileLimit = 512;

    /// <summary>
    /// The codec keeps no state, so the single Instance is shared.
    /// </summary>
    private TiffCodec() { }

    public static TiffCodec Instance { get; } = new();

    public string Name => "TIFF";

    /// <summary>
    /// "II" marks little-endian, with the version stored as 42 or 43 followed by 0. "MM" marks
    /// big-endian, with 0 followed by 42 or 43. Version 43 is BigTIFF.
    /// </summary>
    public bool CanDecode(ReadOnlySpan<byte> header)
        => header.Length >= 4 && ((header[0] == 'I' && header[1] == 'I' && header[3] == 0 && (header[2] is 42 or 43))
                                  || (header[0] == 'M' && header[1] == 'M' && header[2] == 0 && header[3] is 42 or 43));

    public IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        var file = new TiffFile(data);
        var budget = options.CreateBudget();
        var frames = new List<ImageFrame>();
        // Offsets already seen; revisiting one ends the walk instead of looping forever.
        var offsets = new HashSet<long>();
        long offset = file.FirstIfd;
        while (offset != 0)
        {
            if (!offsets.Add(offset))
                break;                                       // a cyclic directory chain
            // Twice MaxFrames directories are allowed because skipped reduced-resolution
            // directories still count: with MaxFrames 10 the walk stops after 20.
            if (offsets.Count > 2L * options.MaxFrames)      // an unbounded list of them is an attack
                throw new InvalidDataException($"The TIFF has more than {2L * options.MaxFrames} image file directories (ImageDecodeOptions.MaxFrames).");
            var (ifd, next) = file.ReadIfd(offset);
            offset = next;
            // reduced-resolution images are not pages, unless the file holds nothing else
            if ((ifd.Get(254) & 1) != 0 && (frames.Count > 0 || offset != 0))
                continue;
            // The frame is counted against the budget before its pixels are decoded.
            budget.AddFrame();
            frames.Add(DecodePage(file, ifd, options, budget));
            // Without AllFrames only the first page is decoded.
            if (!options.AllFrames)
                break;
        }
        if (frames.Count == 0)
            throw new InvalidDataException("The TIFF contains no image.");
        return frames;
    }

    /// <summary>
    /// The order matters: CheckSize limits the page dimensions before Validate and before any
    /// sample buffer is allocated.
    /// </summary>
    private static ImageFrame DecodePage(TiffFile file, Ifd ifd, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        var page = new Page(ifd, file);
        options.CheckSize(page.Width, page.Height);
        page.Validate();
        // A page PDF can read as it is passes its file bytes through; the samples decode
        // only when they are wanted.
        if (TryPassthrough(file, page, options) is { } passthrough)
            return passthrough;
        // JPEG-compressed YCbCr is decoded by the JPEG decoder; only other YCbCr pages go through
        // ReadYCbCr.
        bool ycbcr = page.Photometric == 6 && page.Compression is not (6 or 7);
        var planes = ycbcr ? null : ReadSamples(file, page, options, budget);
        // BuildFrame gets the converted page description, whose LittleEndian is false, so samples
        // already converted are not byte-swapped a second time.
        return ycbcr ? ReadYCbCr(file, page, options, budget) : BuildFrame(page.AfterConversion(), planes!);
    }

    /// <summary>
    /// Passes a single-strip page's bytes through undecoded when a PDF filter reads them and the samples need no fix-up:
    /// no fill order, extra samples, separate planes or sample conversion. Returns null otherwise.
    /// </summary>
    private static ImageFrame? TryPassthrough(TiffFile file, Page page, ImageDecodeOptions options)
    {
        // Passthrough needs exactly one untiled strip covering the page, MSB-first bits, no extra
        // samples, interleaved data (or a single plane) and no sample conversion. Otherwise null
        // sends the page to the full decode.
        if (page.Chunks.Length != 1 || page.Tiled || page.RowsPerStrip < page.Height
            || page.FillOrder != 1
            || page.ExtraSamples > 0
            ||
            (page.Planar == 2 && page.SamplesPerPixel > 1)                // one plane per chunk
            || page.NeedsConversion)
            return null;

        var chunk = file.Slice(page.Chunks[0]);
        var (horizontalResolution, verticalResolution) = page.Resolution;
        switch (page.Compression)
        {
            // Bilevel gray CCITT data. The lazy decode expects one packed row per line: width 1700
            // needs 213 bytes per row.
            case 2 or 3 or 4 when page.BitsPerSample == 1 && page.Photometric is 0 or 1:
            {
                var parms = CcittParameters(page);
                int expected = (page.Width + 7) / 8 * page.Height;
                return new ImageFrame(page.Width, page.Height, ImagePixelFormat.Gray, 1,
                                          new ImagePassthrough(PdfName.CCITTFaxDecode, chunk, parms),
                                          () => DecodeBounded(CcittFaxFilter.Instance, chunk, parms, expected))
                {
                    HorizontalResolution = horizontalResolution,
                    VerticalResolution = verticalResolution,
                    Orientation = page.Orientation
                };
            }

            // Transform 1 is passed for YCbCr and 0 for RGB; other colour spaces pass null,
            // leaving the decision to the JPEG code.
            case 6 or 7 when page.Photometric is 1 or 2 or 5 or 6:
            {
                var jpeg = JpegStream(page, chunk, page.Width, page.Height);
                int? transform = page.Photometric switch
                {
                    6 => 1,
                    2 => 0,
                    _ => null        // CMYK needs the filter's Adobe transform probe
                };
                var header = JpegHeader.Read(jpeg.Span);
                // Each break leaves the switch and returns null, so a JPEG that cannot pass
                // through as an 8-bit stream of the page's size is decoded in full instead.
                if (!header.CanPassThrough || page.BitsPerSample != 8
                    || header.Width != page.Width || header.Height != page.Height)
                    break;
                var frame = JpegCodec.CreateFrame(jpeg, header, options, transform);
                if (frame.Passthrough is null)
                    break;
                // Samples come from the JPEG frame on demand. A profile in the page's tag takes
                // precedence over one embedded in the JPEG.
                var passed = new ImageFrame(frame.Width, frame.Height, frame.Format, 8,
                                            frame.Passthrough, () => frame.Samples)
                {
                    IccProfile = page.IccProfile.IsEmpty ? frame.IccProfile : page.IccProfile,
                    HorizontalResolution = horizontalResolution,
                    VerticalResolution = verticalResolution,
                    Orientation = page.Orientation,
                };
                return passed;
            }

            // LZW or Deflate passes through only for 1 to 8-bit samples, with predictor 2 only at
            // 8 bits, and only when a PDF colour space fits. Old-style LSB-first LZW is excluded
            // because LZWDecode cannot read it.
            case 5 or 8 or 0x80B2 when page.Photometric is 0 or 1 or 2 or 3 or 5
                                    && page.BitsPerSample is 1 or 2 or 4 or 8
                                    && (page.Predictor == 1 || (page.Predictor == 2 && page.BitsPerSample == 8))
                                    // old-style (LSB-first) LZW, which LZWDecode cannot read,
                                    // starts with a zero byte and a set low bit in the next
                                    && !(page.Compression == 5 && chunk.Length >= 2
                                         && chunk.Span[0] == 0 && (chunk.Span[1] & 1) != 0)
                                    && FormatOf(page) is { } lzwPassthroughFormat:
            {
                var name = page.Compression == 5 ? PdfName.LZWDecode : PdfName.FlateDecode;
                PdfDictionary? parms = null;
                // Predictor 2 in DecodeParms lets the PDF reader undo the horizontal differencing
                // itself.
                if (page.Predictor == 2)
                    parms = new PdfDictionary
                    {
                        [PdfName.Predictor] = PdfInteger.Of(2),
                        [PdfName.Colors] = PdfInteger.Of(page.SamplesPerPixel),
                        [PdfName.BitsPerComponent] = PdfInteger.Of(page.BitsPerSample),
                        [PdfName.Columns] = PdfInteger.Of(page.Width)
                    };
                // WhiteIsZero gray is inverted by the Decode array [1 0] instead of rewriting the
                // samples.
                var decodeArray = page.Photometric == 0 ? new double[] { 1, 0 } : null;
                return new ImageFrame(page.Width, page.Height, lzwPassthroughFormat, page.BitsPerSample,
                    new ImagePassthrough(name, chunk, parms, decodeArray),
                    () => BuildFrame(page, ReadSamples(file, page, options, options.CreateBudget())).Samples)
                {
                    Palette = page.Palette,
                    IccProfile = page.IccProfile,
                    HorizontalResolution = horizontalResolution,
                    VerticalResolution = verticalResolution,
                    Orientation = page.Orientation
                };
            }
        }

        // Any page not matched above, or any case that broke out, is decoded in full.
        return null;
    }

    /// <summary>The PDF image format of the page's samples, or null when no device colour space fits them.</summary>
    private static ImagePixelFormat? FormatOf(Page page) => page.Photometric switch
    {
        0 or 1 => ImagePixelFormat.Gray,
        2 or 6 or 8 or 9 when page.BitsPerSample >= 8 => ImagePixelFormat.Rgb,
        3 when page.BitsPerSample <= 8 => ImagePixelFormat.Indexed,
        5 when page.BitsPerSample >= 8 && page.SamplesPerPixel - page.ExtraSamples == 4 => ImagePixelFormat.Cmyk,
        _ => null
    };

    private static PdfDictionary CcittParameters(Page page)
    {
        // K is 1 for Group 3 with the 2D option bit set, -1 for Group 4, and 0 otherwise, which
        // means one-dimensional coding.
        int k = page.Compression switch { 3 when (page.T4Options & 0x01) != 0 => 1, 4 => -1, _ => 0 };
        var parms = new PdfDictionary
        {
            [PdfName.K] = PdfInteger.Of(k),
            [PdfName.Columns] = PdfInteger.Of(page.Width),
            [PdfName.Rows] = PdfInteger.Of(page.Height)
        };
        // Modified Huffman rows (compression 2) start on byte boundaries, as do Group 3 rows
        // written with the fill-bits option.
        if (page.Compression == 2 || (page.Compression == 3 && (page.T4Options & 0x04) != 0))
            parms.Add(PdfName.EncodedByteAlign, PdfBoolean.True);
        // BlackIs1 is added only for BlackIsZero pages.
        if (page.Photometric == 1)
            parms.Add(PdfName.BlackIs1, PdfBoolean.True);
        return parms;
    }

    /// <summary>The page's chunk as a standalone JPEG stream: new-style (7) JPEG data with the page's
    /// JPEGTables merged in where it has them; an old-style (6) strip or tile is rebuilt by the page's
    /// old-style JPEG description.</summary>
    private static ReadOnlyMemory<byte> JpegStream(Page page, ReadOnlyMemory<byte> chunk, int width, int rows)
    {
        // New-style JPEG without a JPEGTables tag is already a complete stream.
        if (page.Compression != 6)
            return page.JpegTables.IsEmpty ? chunk : MergeJpegTables(page.JpegTables.Span, chunk.Span);
        return page.OldJpegData!.Build(chunk, width, rows);
    }

    /// <summary>
    /// For tables FF D8 … FF D9 and a strip FF D8 …, the result is FF D8, the tables, then the
    /// strip without its SOI. A table stream shorter than four bytes is kept whole.
    /// </summary>
    private static byte[] MergeJpegTables(ReadOnlySpan<byte> tables, ReadOnlySpan<byte> strip)
    {
        // The tables are a stream of their own (SOI, tables, EOI); drop its EOI and the
        // strip's SOI, and the merged result is a complete stream.
        ReadOnlySpan<byte> head = tables is [_, _, .., 0xFF, 0xD9] ? tables[..^2] : tables;
        ReadOnlySpan<byte> body = strip is [0xFF, 0xD8, ..] ? strip[2..] : strip;
        var merged = new byte[head.Length + body.Length];
        head.CopyTo(merged);
        body.CopyTo(merged.AsSpan(head.Length));
        return merged;
    }

    /// <summary>
    /// The filter reads from a copy of the data. Only PdfParseException is rewrapped as
    /// InvalidDataException; any other exception passes through.
    /// </summary>
    private static byte[] DecodeBounded(IPdfStreamFilter filter, ReadOnlyMemory<byte> data, PdfDictionary parms, int expected)
    {
        // The filter's output is cut at the expected length; short output stays zero-filled.
        var bytes = new byte[expected];
        try
        {
            using var source = new MemoryStream(data.ToArray(), writable: false);
            using var raw = filter.Decode(source, parms);
            int read = 0;
            while (read < expected)
            {
                int n = raw.Read(bytes, read, expected - read);
                if (n == 0)
                    break;
                read += n;
            }
        }
        catch (PdfParseException ex)
        {
            throw new InvalidDataException("The TIFF image data cannot be decoded: " + ex.Message, ex);
        }
        return bytes;
    }

    /// <summary>Reads all planes of a page, samples converted to the page's output width where its format calls for it.</summary>
    private static byte[][] ReadSamples(TiffFile file, Page page, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        // Planar 2 gives one plane per sample, with one sample per group; interleaved data gives
        // one plane whose groups hold all samples.
        int planeCount = page.Planar == 2 ? page.SamplesPerPixel : 1;
        int groupSamples = page.Planar == 2 ? 1 : page.SamplesPerPixel;
        int outputBits = page.OutputBits;
        int groupBits = groupSamples * outputBits;
        // The output row size is counted at the converted width. Width 10 with 3 samples at 16
        // bits gives 60 bytes; width 10 with 1 sample at 1 bit gives 2 bytes.
        int rowBytes = (int)(((long)page.Width * groupBits + 7) / 8);
        // the planes, and for several planes or extra samples the copy the frame builder makes
        long planeTotal = (long)rowBytes * page.Height * planeCount;
        // The reservation is doubled when BuildFrame will make a second copy, either to interleave
        // planes or to split off extra samples.
        budget.Reserve(planeTotal * (planeCount > 1 || page.ExtraSamples > 0 ? 2 : 1));

        var planes = new byte[planeCount][];
        for (int plane = 0; plane < planeCount; plane++)
            planes[plane] = new byte[(long)rowBytes * page.Height];

        int chunkWidth, chunkRows, chunksAcross, chunksDown, chunkGroupBytes;
        if (page.Tiled)
        {
            chunkWidth = page.TileWidth;
            chunkRows = page.TileHeight;
            chunksAcross = (page.Width + chunkWidth - 1) / chunkWidth;
            chunksDown = (page.Height + chunkRows - 1) / chunkRows;
        }
        else
        {
            // Strips always span the full page width; only tiles have chunks across.
            chunkWidth = page.Width;
            chunkRows = Math.Min(page.RowsPerStrip, page.Height);
            chunksAcross = 1;
            chunksDown = (page.Height + chunkRows - 1) / chunkRows;
        }
        // Bytes per chunk row once converted, against bytes as stored. A 12-bit gray chunk 10 wide
        // stores 15 bytes per row and yields 20 once converted to 16 bits.
        chunkGroupBytes = (int)(((long)chunkWidth * groupBits + 7) / 8);
        int chunkSourceBytes = (int)(((long)chunkWidth * groupSamples * page.BitsPerSample + 7) / 8);
        // Scratch space for one decoded chunk, whichever of its two sizes is larger.
        budget.Reserve((long)Math.Max(chunkGroupBytes, chunkSourceBytes) * chunkRows);

        int chunksPerPlane = chunksAcross * chunksDown;
        // Chunks are listed plane by plane, so plane p's chunks start at p × chunksPerPlane.
        if (page.Chunks.Length < chunksPerPlane * planeCount)
            throw new InvalidDataException($"The TIFF has {page.Chunks.Length} strips or tiles where {chunksPerPlane * planeCount} are needed.");

        for (int plane = 0; plane < planeCount; plane++)
        for (int index = 0; index < chunksPerPlane; index++)
        {
            // Chunks run left to right, then down: with 3 tiles across, index 4 has top = 1 ×
            // chunkRows and left = 1 × chunkWidth.
            int top = index / chunksAcross * chunkRows, left = index % chunksAcross * chunkWidth;
            // Tiles always hold their full height, even at the bottom edge; the last strip holds
            // only the rows that remain.
            int rows = page.Tiled ? chunkRows : Math.Min(chunkRows, page.Height - top);

            // The expected size is taken from the stored width, before conversion.
            int expected = chunkSourceBytes * rows;
            var chunk = Decompress(file, page, page.Chunks[plane * chunksPerPlane + index], expected, chunkWidth, rows, options);

            // The predictor is undone before conversion, on samples still in the file's byte
            // order.
            if (page.Predictor == 2)
                UndoPredictor(chunk, chunkSourceBytes, rows, groupSamples, page.BitsPerSample, file.LittleEndian);

            if (page.NeedsConversion
                // JPEG strips are unpacked by the JPEG decoder
                && page.Compression is not (6 or 7))
                chunk = TiffSamples.Convert(chunk, chunkSourceBytes, rows, chunkWidth * groupSamples,
                    page.BitsPerSample, page.SampleFormat, outputBits, page.LittleEndian,
                    page.Photometric != 3, page.FloatRange);

            // Rows of a bottom tile that lie past the page edge are decoded but not copied.
            int copyRows = Math.Min(rows, page.Height - top);
            for (int row = 0; row < copyRows; row++)
            {
                // The source span is clamped to the chunk, so a short chunk gives short or empty
                // rows and leaves those destination bytes zero.
                var source = chunk.AsSpan(Math.Min(chunk.Length, row * chunkGroupBytes),
                    Math.Min(chunkGroupBytes, Math.Max(0, chunk.Length - row * chunkGroupBytes)));
                var destination = planes[plane].AsSpan((top + row) * rowBytes, rowBytes);
                if (!page.Tiled)
                    source[..Math.Min(source.Length, rowBytes)].CopyTo(destination);
                else
                {
                    int visibleGroups = Math.Min(chunkWidth, page.Width - left);
                    // Byte-aligned groups are copied as a block placed at the tile's left edge.
                    // Otherwise each sample is moved bit by bit to sample index left ×
                    // groupSamples onward.
                    if (groupBits % 8 == 0)
                    {
                        int groupBytes = groupBits / 8;
                        int length = Math.Min(visibleGroups * groupBytes, source.Length);
                        source[..length].CopyTo(destination[(left * groupBytes)..]);
                    }
                    else
                        for (int group = 0; group < visibleGroups * groupSamples && group * outputBits >> 3 < source.Length; group++)
                            SampleBits.Write(destination, left * groupSamples + group, outputBits,
                                SampleBits.Read(source, group, outputBits));
                }
            }
        }
        return planes;
    }

    /// <summary>Decompresses one strip or tile, padded with zeros to the expected length.</summary>
    private static byte[] Decompress(TiffFile file, Page page, (long Offset, long Length) location, int expected,
                                     int chunkWidth, int rows, ImageDecodeOptions options)
    {
        // The slice is cut at the end of the file; a short chunk is padded after decompression.
        var source = file.Slice(location);
        // The bit reversal works on a copy, so the file's own bytes are untouched.
        if (page.FillOrder == 2)
        {
            // the bits of a byte run the other way round: the codecs below expect MSB first
            var reversed = source.ToArray();
            for (int i = 0; i < reversed.Length; i++)
                reversed[i] = ReverseBits(reversed[i]);
            source = reversed;
        }
        byte[] result;
        switch (page.Compression)
        {
            case 1:
                result = source.ToArray();
                break;
            case 32773:
                result = PackBits(source.Span, expected);
                break;
            case 5:
                // old-style (LSB-first) LZW starts with a zero byte and a set low bit in the next
                result = source.Length >= 2 && source.Span[0] == 0 && (source.Span[1] & 1) != 0
                    ? TiffSamples.DecodeOldLzw(source.Span, expected)
                    : DecodeBounded(LzwFilter.Instance, source, null!, expected);
                break;
            case 8 or 0x80B2:
                result = Inflate(source, expected);
                break;
            case 2 or 3 or 4:
                // The CCITT parameters describe this chunk's width and rows, not the whole page's.
                result = DecodeBounded(CcittFaxFilter.Instance, source,
                    CcittParameters(page with { Width = chunkWidth, Height = rows }), expected);
                // For WhiteIsZero pages the decoded bytes are inverted here.
                if (page.Photometric == 0)
                    for (int i = 0; i < result.Length; i++)
                        result[i] = (byte)~result[i];
                break;
            case 6 or 7:
            {
                var jpeg = JpegStream(page, source, chunkWidth, rows);
                int? transform = page.Photometric switch
                {
                    6 => 1,
                    2 => 0,
                    _ => null        // CMYK needs the decoder's Adobe transform probe
                };
                var header = JpegHeader.Read(jpeg.Span);
                // The JPEG may hold more rows than the strip needs, as a full-height last strip
                // can, but never fewer, and its width must match exactly.
                if (header.Width != chunkWidth || header.Height < rows)
                    throw new InvalidDataException($"The TIFF JPEG data is {header.Width}×{header.Height} pixels where the strip or tile is {chunkWidth}×{rows}.");
                if (header.Precision != page.BitsPerSample)
                    throw new InvalidDataException($"The TIFF JPEG data has {header.Precision}-bit samples where the page declares {page.BitsPerSample}-bit samples.");
                result = JpegDecoder.Decode(jpeg, options, transform, null).Item1;
                // 16-bit samples take the file's byte order, which the frame builder undoes
                if (page.BitsPerSample == 16 && page.LittleEndian)
                    for (int i = 0; i + 1 < result.Length; i += 2)
                        (result[i], result[i + 1]) = (result[i + 1], result[i]);
                break;
            }
            default:
                throw new InvalidDataException($"TIFF compression {page.Compression} is not supported.");
        }
        // Short output is zero-padded to the expected size; longer output is kept as it is.
        if (result.Length < expected)
            Array.Resize(ref result, expected);
        return result;
    }

    /// <summary>Reverses the bits of a byte — for FillOrder 2, whose bytes run LSB first.</summary>
    private static byte ReverseBits(byte b)
    {
        // The nibbles are swapped, then bit pairs, then single bits: 0x01 becomes 0x10, then 0x40,
        // then 0x80.
        b = (byte)(((b & 0xF0) >> 4) | ((b & 0x0F) << 4));
        b = (byte)(((b & 0xCC) >> 2) | ((b & 0x33) << 2));
        return (byte)(((b & 0xAA) >> 1) | ((b & 0x55) << 1));
    }

    /// <summary>
    /// PackBits decoding, tolerant of a short final run.
    /// </summary>
    internal static byte[] PackBits(ReadOnlySpan<byte> data, int expected)
    {
        // The output is sized to the expected length, so decoding stops when either the input or
        // the output runs out.
        var output = new byte[expected];
        int read = 0, written = 0;
        while (read < data.Length && written < expected)
        {
            // Header n from 0 to 127 copies n + 1 literal bytes. Header -127 to -1 repeats the
            // next byte 1 - n times, so FE AA gives AA AA AA. Header -128 is skipped.
            sbyte header = (sbyte)data[read++];
            if (header >= 0)
            {
                int count = Math.Min(Math.Min(header + 1, data.Length - read), expected - written);
                data.Slice(read, count).CopyTo(output.AsSpan(written));
                // The read position moves past the full literal run even when the data ends early,
                // which ends the loop.
                read += header + 1;
                written += count;
            }
            else if (header != -128 && read < data.Length)
            {
                int count = Math.Min(1 - header, expected - written);
                output.AsSpan(written, count).Fill(data[read++]);
                written += count;
            }
        }
        return output;
    }

    private static byte[] Inflate(ReadOnlyMemory<byte> data, int expected)
    {
        var output = new byte[expected];
        try
        {
            using var source = new MemoryStream(data.ToArray(), writable: false);
            // ZLibStream expects the zlib header and checksum around the deflate data. Output that
            // stops short leaves the remaining bytes zero.
            using var inflate = new ZLibStream(source, CompressionMode.Decompress);
            int read = 0;
            while (read < expected)
            {
                int n = inflate.Read(output, read, expected - read);
                if (n == 0)
                    break;
                read += n;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            throw new InvalidDataException("The TIFF Deflate data is corrupt: " + ex.Message, ex);
        }
        return output;
    }

    /// <summary>Undoes horizontal differencing (predictor 2) on the rows of a chunk, in place.</summary>
    private static void UndoPredictor(byte[] chunk, int rowBytes, int rows, int samples, int bits, bool littleEndian)
    {
        // Each sample gets the sample `samples` positions to its left added, which is the same
        // channel of the previous pixel. Sums wrap: with one sample per pixel, 8-bit row 10, 5,
        // 250 becomes 10, 15, 9.
        for (int row = 0; row < rows; row++)
        {
            var scanline = chunk.AsSpan(row * rowBytes, Math.Min(rowBytes, Math.Max(0, chunk.Length - row * rowBytes)));
            switch (bits)
            {
                case 8:
                    for (int i = samples; i < scanline.Length; i++)
                        scanline[i] += scanline[i - samples];
                    break;
                // 16-bit samples are still in the file's byte order here, so they are read and
                // written in that order.
                case 16:
                    for (int i = samples; i < scanline.Length / 2; i++)
                    {
                        ushort value = littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(scanline[(i * 2)..])
                                                    : BinaryPrimitives.ReadUInt16BigEndian(scanline[(i * 2)..]);
                        ushort left = littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(scanline[((i - samples) * 2)..])
                                                    : BinaryPrimitives.ReadUInt16BigEndian(scanline[((i - samples) * 2)..]);
                        ushort sum = (ushort)(value + left);
                        if (littleEndian)
                            BinaryPrimitives.WriteUInt16LittleEndian(scanline[(i * 2)..], sum);
                        else
                            BinaryPrimitives.WriteUInt16BigEndian(scanline[(i * 2)..], sum);
                    }
                    break;
                default:
                    // Other widths go through SampleBits and wrap modulo the mask; for 4 bits, 9 +
                    // 9 gives 2.
                    int samplesPerRow = scanline.Length * 8 / bits, mask = (1 << bits) - 1;
                    for (int i = samples; i < samplesPerRow; i++)
                        SampleBits.Write(scanline, i, bits,
                            (SampleBits.Read(scanline, i, bits) + SampleBits.Read(scanline, i - samples, bits)) & mask);
                    break;
            }
        }
    }

    /// <summary>Converts the unpacked planes into one PDF image.</summary>
    private static ImageFrame BuildFrame(Page page, byte[][] planes)
    {
        int width = page.Width, height = page.Height;
        int bits = page.BitsPerSample;
        int samples = page.SamplesPerPixel, colour = samples - page.ExtraSamples;
        int pixels = width * height;
        byte[] sampleArray;
        int rowBytes = (int)(((long)width * samples * bits + 7) / 8);
        // A single plane is already interleaved and is used as it is, without a copy.
        if (planes.Length == 1)
            sampleArray = planes[0];
        else
        {
            // Sample s of each pixel is read from plane s at the pixel's column and written to
            // index column × samples + s.
            sampleArray = new byte[(long)rowBytes * height];
            int planeRowBytes = (int)(((long)width * bits + 7) / 8);
            for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            for (int sample = 0; sample < samples; sample++)
                SampleBits.Write(sampleArray.AsSpan(row * rowBytes, rowBytes), column * samples + sample, bits,
                                 SampleBits.Read(planes[sample].AsSpan(row * planeRowBytes, planeRowBytes), column, bits));
        }

        // PDF numbers multi-byte sample data big-endian; the file's own byte order may differ
        if (bits == 16 && page.LittleEndian)
            for (int i = 0; i + 1 < sampleArray.Length; i += 2)
                (sampleArray[i], sampleArray[i + 1]) = (sampleArray[i + 1], sampleArray[i]);

        // With no matching device colour space the page cannot be expressed, so decoding fails
        // here.
        var format = FormatOf(page) ?? throw new InvalidDataException(
            $"TIFF photometric interpretation {page.Photometric} with {bits}-bit samples is not supported.");
        byte[]? alpha = null;
        // Bits are 1, 2, 4, 8 or 16 at this point, and extra samples are only accepted at 8 or 16,
        // so alpha samples have the same width as colour samples.
        int alphaBits = bits == 16 ? 16 : 8;
        byte[] colourBytes;
        if (page.ExtraSamples == 0)
            colourBytes = sampleArray;
        else
        {
            if (bits < 8)
                throw new InvalidDataException($"TIFF extra samples with {bits}-bit data are not supported.");
            // For RGBA at 8 bits a pixel group is 4 bytes: the first 3 go to colour and the 4th to
            // alpha. Any further extra samples are dropped.
            colourBytes = new byte[pixels * colour * alphaBits / 8];
            // Alpha is kept only when the first extra sample is of kind 1 or 2; otherwise the
            // extras are dropped.
            bool hasAlpha = page.AlphaKind is 1 or 2;
            alpha = hasAlpha ? new byte[pixels * alphaBits / 8] : null;
            int rowGroup = samples * alphaBits / 8;
            for (int i = 0; i < pixels; i++)
            {
                var group = sampleArray.AsSpan(i * rowGroup, colour * alphaBits / 8);
                group.CopyTo(colourBytes.AsSpan(i * colour * alphaBits / 8));
                if (alpha is not null)
                    sampleArray.AsSpan(i * rowGroup + colour * alphaBits / 8, alphaBits / 8).CopyTo(alpha.AsSpan(i * (alphaBits / 8)));
            }
            if (page.AlphaKind == 1 && alpha is not null)
                Unpremultiply(colourBytes, alpha, colour, bits);
        }

        // Lab samples are converted to RGB in place.
        if (page.Photometric is 8 or 9)
            TiffSamples.LabToRgb(colourBytes, bits, page.Photometric == 9);

        // WhiteIsZero: inverted to the black-is-zero gray PDF reads
        if (page.Photometric == 0)
        {
            // Below 16 bits each sample becomes mask minus value, so a 4-bit 3 becomes 12. At 16
            // bits, inverting every byte gives 65535 minus each value, whatever the byte order.
            if (bits != 16)
            {
                int width1 = width, sourceBytes = (int)(((long)width * bits + 7) / 8), mask = (1 << bits) - 1;
                for (int row = 0; row < height; row++)
                {
                    var scanline = colourBytes.AsSpan(row * sourceBytes, sourceBytes);
                    for (int i = 0; i < width1; i++)
                        SampleBits.Write(scanline, i, bits, mask - SampleBits.Read(scanline, i, bits));
                }
            }
            else
                for (int i = 0; i < colourBytes.Length; i++)
                    colourBytes[i] = (byte)~colourBytes[i];
        }

        // Colour and alpha are 16-bit big-endian or 8-bit here, as PDF reads them.
        return new ImageFrame(width, height, format, bits, colourBytes)
        {
            Palette = page.Palette,
            Alpha = alpha,
            AlphaBitsPerComponent = bits == 16 ? 16 : 8,
            // Lab samples converted to RGB carry no profile
            IccProfile = page.Photometric is not (8 or 9) ? page.IccProfile : default,
            HorizontalResolution = page.Resolution.Horizontal,
            VerticalResolution = page.Resolution.Vertical,
            Orientation = page.Orientation
        };
    }

    /// <summary>Reads uncompressed or losslessly compressed YCbCr strips, whose subsampling blocks hold their luma
    /// samples followed by one Cb and one Cr, and converts them to RGB.</summary>
    private static ImageFrame ReadYCbCr(TiffFile file, Page page, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        // Each subsampling block holds H × V luma bytes followed by one Cb byte and one Cr byte: 6
        // bytes for 2×2.
        var (horizontalSampling, verticalSampling) = page.Subsampling;
        int width = page.Width, height = page.Height;
        int blocksAcross = (width + horizontalSampling - 1) / horizontalSampling;
        // Only the RGB output is reserved here; each strip's buffer is reserved inside the loop.
        budget.Reserve((long)width * height * 3);
        var output = new byte[(long)width * height * 3];
        int rowsPerStrip = Math.Min(page.RowsPerStrip, height);
        int stripsDown = (height + rowsPerStrip - 1) / rowsPerStrip;
        if (page.Chunks.Length < stripsDown)
            throw new InvalidDataException($"The TIFF has {page.Chunks.Length} strips where {stripsDown} are needed.");
        var (lumaRed, lumaGreen, lumaBlue) = page.LumaCoefficients;
        var blackWhite = page.ReferenceBlackWhite;
        // scales a code by its ReferenceBlackWhite range
        double Code(byte value, double black, double white, double span)
            => white == black ? value : (value - black) * span / (white - black);

        for (int stripIndex = 0; stripIndex < stripsDown; stripIndex++)
        {
            int stripTop = stripIndex * rowsPerStrip;
            int stripRows = Math.Min(rowsPerStrip, height - stripTop);
            int blockRows = (stripRows + verticalSampling - 1) / verticalSampling;
            // A 16-row strip 100 pixels wide with 2×2 blocks has 8 block rows of 50 blocks, each 6
            // bytes: 2400 bytes.
            long group = (long)blockRows * blocksAcross * (horizontalSampling * verticalSampling + 2);
            budget.Reserve(group);
            if (group > Array.MaxLength)
                throw new InvalidDataException("A TIFF YCbCr strip is too large to decode.");
            int expected = (int)group;
            var strip = Decompress(file, page, page.Chunks[stripIndex], expected, width, stripRows, options);
            int position = 0;
            for (int blockLine = 0; blockLine < blockRows; blockLine++)
            for (int blockColumn = 0; blockColumn < blocksAcross; blockColumn++)
            {
                // With the default reference values, chroma is the code minus 128, so Cb 200 gives
                // 72.
                double chromaBlue = Code(strip[position + horizontalSampling * verticalSampling], blackWhite[2], blackWhite[3], 127);
                double chromaRed = Code(strip[position + horizontalSampling * verticalSampling + 1], blackWhite[4], blackWhite[5], 127);
                for (int verticalDelta = 0; verticalDelta < verticalSampling; verticalDelta++)
                {
                    // Block rows and columns that fall past the strip or the page are skipped, but
                    // their bytes are still consumed because the position moves on by whole
                    // blocks.
                    int row = stripTop + blockLine * verticalSampling + verticalDelta;
                    if (row >= stripTop + stripRows)
                        continue;
                    for (int horizontalDelta = 0; horizontalDelta < horizontalSampling; horizontalDelta++)
                    {
                        int column = blockColumn * horizontalSampling + horizontalDelta;
                        if (column >= width)
                            continue;
                        double luma = Code(strip[position + verticalDelta * horizontalSampling + horizontalDelta],
                            blackWhite[0], blackWhite[1], 255);
                        // These invert the luma and chroma definitions. With Cb = Cr = 0, red,
                        // green and blue all equal luma, because the coefficients sum to 1.
                        double blue = luma + chromaBlue * (2 - 2 * lumaBlue);
                        double red = luma + chromaRed * (2 - 2 * lumaRed);
                        double green = (luma - lumaBlue * blue - lumaRed * red) / lumaGreen;
                        long pixel = ((long)row * width + column) * 3;
                        output[pixel] = ToByte(red);
                        output[pixel + 1] = ToByte(green);
                        output[pixel + 2] = ToByte(blue);
                    }
                }
                // Moves past this block's luma and its two chroma bytes.
                position += horizontalSampling * verticalSampling + 2;
            }
        }

        return new ImageFrame(width, height, ImagePixelFormat.Rgb, 8, output)
        {
            IccProfile = page.IccProfile,
            HorizontalResolution = page.Resolution.Horizontal,
            VerticalResolution = page.Resolution.Vertical,
            Orientation = page.Orientation
        };
    }

    /// <summary>Divides premultiplied colour samples by their alpha, in place; samples of 16 bits are big-endian.</summary>
    private static void Unpremultiply(byte[] samples, byte[] alpha, int colour, int bits)
    {
        // The pixel count comes from the alpha buffer. Zero alpha is skipped to avoid dividing by
        // zero, and full alpha is skipped because it would change nothing.
        int pixels = alpha.Length / (bits / 8);
        int max = bits == 16 ? 0xFFFF : 0xFF;
        for (int pixel = 0; pixel < pixels; pixel++)
        {
            ushort opacity = bits == 16 ? BinaryPrimitives.ReadUInt16BigEndian(alpha.AsSpan(pixel * 2)) : alpha[pixel];
            if (opacity == 0 || opacity == max)
                continue;
            for (int sample = 0; sample < colour; sample++)
            {
                int index = pixel * colour + sample;
                if (bits == 16)
                {
                    ushort value = BinaryPrimitives.ReadUInt16BigEndian(samples.AsSpan(index * 2));
                    BinaryPrimitives.WriteUInt16BigEndian(samples.AsSpan(index * 2),
                        (ushort)Math.Min(max, ((long)value * max + opacity / 2) / opacity));
                }
                else
                    samples[index] = (byte)Math.Min(max, (samples[index] * max + opacity / 2) / opacity);
            }
        }
    }

    /// <summary>Rounds a value and clamps it to a byte.</summary>
    internal static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}

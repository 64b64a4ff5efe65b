namespace Garrarix.Pdf.Imaging.WebP;

/// <summary>
/// Decodes the VP8L lossless bitstream of a WebP image.
/// </summary>
/// <remarks>
/// <para>
/// The format is a stream of prefix-coded symbols holding literal ARGB values
/// and back references into the already-decoded prefix of the image. Before
/// decoding, an image can pass through a stack of reversible transforms that
/// shrink the number of distinct symbols (subtract-green, prediction, colour
/// correlation and indexing into a small colour table).
/// </para>
/// </remarks>
internal sealed class Vp8LDecoder
{
    private const int NumLiteralCodes = 256;
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;
    private const int CodeLengthCodes = 19;

    /// <summary>
    /// The order in which code-length code lengths are transmitted.
    /// </summary>
    private static ReadOnlySpan<byte> CodeLengthOrder =>
        new byte[]
        {
            17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11,
            12, 13, 14, 15
        };

    private BitReader _reader;

    private Vp8LDecoder(ReadOnlyMemory<byte> data, int position)
    {
        _reader = new BitReader(data, position);
    }

    /// <summary>
    /// Decodes an image that carries the VP8L container tag.
    /// </summary>
    public static (uint[] ARGB, int Width, int Height, bool HasAlpha) Decode(
        ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        ReadOnlySpan<byte> bytes = data.Span;

        // Five bytes hold the signature byte plus the 32 header bits read below.
        if (bytes.Length < 5 || bytes[0] != 0x2F)
        {
            throw new InvalidDataException(
                "The WebP lossless data lacks its 0x2F signature.");
        }

        var decoder = new Vp8LDecoder(data, 1);
        // 14 bits plus one gives dimensions from 1 to 16384.
        int width = decoder._reader.ReadBits(14) + 1;
        int height = decoder._reader.ReadBits(14) + 1;
        bool alphaUsed = decoder._reader.ReadBits(1) == 1;

        int version = decoder._reader.ReadBits(3);
        if (version != 0)
        {
            throw new InvalidDataException(
                $"WebP lossless version {version} is not supported.");
        }

        // The size is checked before DecodeImage allocates width * height pixels.
        options.CheckSize(width, height);
        uint[] pixels = decoder.DecodeImage(width, height);
        return (pixels, width, height, alphaUsed);
    }

    /// <summary>
    /// Decodes an alpha channel stored as a raw VP8L image with no header.
    /// </summary>
    public static uint[] DecodeHeaderless(
        ReadOnlyMemory<byte> data, int width, int height)
    {
        // Starts at byte 0 because this stream has no signature or size header; the caller
        // supplies the dimensions.
        var decoder = new Vp8LDecoder(data, 0);
        return decoder.DecodeImage(width, height);
    }

    // --- image -------------------------------------------------------------

    private uint[] DecodeImage(int width, int height)
    {
        // Transforms are read until the flag says there are no more, then the
        // rest of the image is decoded and the transforms are undone in
        // reverse order.
        var transforms = new List<Transform>();
        // The width that the following streams are coded at. Colour indexing narrows it, while
        // each Transform keeps the width it must restore.
        int origWidth = width;

        int seen = 0;
        while (_reader.ReadBits(1) == 1)
        {
            int type = _reader.ReadBits(2);
            // Each of the four transform types may appear at most once; seen holds one bit per
            // type.
            if ((seen & (1 << type)) != 0)
            {
                throw new InvalidDataException(
                    "A WebP lossless transform is used twice.");
            }

            seen |= 1 << type;
            var transform = new Transform { Type = type, XSize = origWidth };

            switch (type)
            {
                case 0: // predictor
                case 1: // cross-colour
                {
                    // Blocks are 4 to 512 pixels on a side.
                    int bits = _reader.ReadBits(3) + 2;
                    transform.Bits = bits;
                    transform.Data = DecodeStream(
                        SubSize(origWidth, bits), SubSize(height, bits),
                        isLevel0: false);
                    break;
                }
                case 2: // subtract green -- nothing to store
                    break;
                case 3: // colour indexing
                {
                    int count = _reader.ReadBits(8) + 1;
                    // Fewer colours pack more indices into one pixel: over 16 colours gives one
                    // index per pixel, 5-16 gives two, 3-4 gives four and 1-2 gives eight.
                    transform.Bits = count > 16 ? 0 : count > 4 ? 1 : count > 2 ? 2 : 3;
                    uint[] palette = DecodeStream(count, 1, isLevel0: false);

                    // The table is delta coded along its rows.
                    for (int i = 1; i < palette.Length; i++)
                    {
                        // Each entry is a channel-wise difference from the entry before it, so the
                        // entries are summed in index order.
                        palette[i] = AddPixels(palette[i], palette[i - 1]);
                    }

                    transform.Data = palette;
                    // Later transforms and the main image are coded at the packed width. With 4
                    // colours, a width of 10 becomes SubSize(10, 2) = 3.
                    origWidth = SubSize(origWidth, transform.Bits);
                    break;
                }
            }

            transforms.Add(transform);
        }

        uint[] pixels = DecodeStream(origWidth, height, isLevel0: true);

        // Undone in reverse order of reading, so each inverse sees data in the shape its own
        // transform produced.
        for (int i = transforms.Count - 1; i >= 0; i--)
        {
            pixels = Inverse(transforms[i], pixels, height);
        }

        return pixels;
    }

    /// <summary>
    /// Rounds a size up to the number of blocks of 2^bits it spans.
    /// </summary>
    private static int SubSize(int size, int bits) => (size + (1 << bits) - 1) >> bits;

    /// <summary>
    /// Reads and decodes one ARGB stream.
    /// </summary>
    private uint[] DecodeStream(int xsize, int ysize, bool isLevel0)
    {
        int colourCacheBits = 0;
        if (_reader.ReadBits(1) == 1)
        {
            colourCacheBits = _reader.ReadBits(4);
            // A cache of 1 to 11 bits holds 2 to 2048 entries.
            if (colourCacheBits is < 1 or > 11)
            {
                throw new InvalidDataException(
                    $"The WebP colour cache size {colourCacheBits} is invalid.");
            }
        }

        // Only the main image may carry a meta-Huffman map; every transform
        // stream is a single prefix code group.
        uint[]? metaData = null;
        int huffmanBits = 0;
        int numGroups = 1;

        if (isLevel0 && _reader.ReadBits(1) == 1)
        {
            // Blocks are 4 to 512 pixels on a side.
            huffmanBits = _reader.ReadBits(3) + 2;
            metaData = DecodeStream(SubSize(xsize, huffmanBits),
                SubSize(ysize, huffmanBits), isLevel0: false);

            foreach (uint entry in metaData)
            {
                // The group index sits in the red and green channels (bits 8-23). The group count
                // is the largest index plus one.
                numGroups = Math.Max(numGroups, (int)((entry >> 8) & 0xFFFF) + 1);
            }
        }

        int cacheSize = colourCacheBits > 0 ? 1 << colourCacheBits : 0;

        // Every group is present in the bitstream, but only the groups that
        // the meta-Huffman map refers to are kept; the others are read past.
        bool[]? usedGroups = null;
        if (metaData != null)
        {
            usedGroups = new bool[numGroups];
            foreach (uint entry in metaData)
            {
                usedGroups[(int)((entry >> 8) & 0xFFFF)] = true;
            }
        }

        var groups = new PrefixCode[numGroups][];
        for (int i = 0; i < numGroups; i++)
        {
            PrefixCode[] group = new[]
            {
                ReadPrefixCode(NumLiteralCodes + NumLengthCodes + cacheSize),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumLiteralCodes),
                ReadPrefixCode(NumDistanceCodes)
            };

            // Unreferenced groups are still read so the bit position advances, but they are left
            // null. Lookups only ever reach referenced groups.
            if (usedGroups == null || usedGroups[i])
            {
                groups[i] = group;
            }
        }

        int total = xsize * ysize;
        var pixels = new uint[total];

        uint[]? colorCache = cacheSize > 0 ? new uint[cacheSize] : null;
        // Only used when a cache exists, where the shift is 21 to 31.
        int shift = 32 - colourCacheBits;

        // The prefix-code group is chosen per block of 2^huffmanBits pixels,
        // using the red and green channels of the meta-Huffman map.
        int metaWidth = huffmanBits > 0 ? SubSize(xsize, huffmanBits) : 0;

        int i2 = 0;
        int cachePos = 0;

        while (i2 < total)
        {
            int x = i2 % xsize;
            int y = i2 / xsize;

            PrefixCode[] group = groups[
                metaData == null
                    ? 0
                    : (int)((metaData[(y >> huffmanBits) * metaWidth + (x >> huffmanBits)] >> 8) & 0xFFFF)];

            // Symbols below 256 are literals, 256-279 are length prefixes, and the rest are
            // colour-cache slots.
            int symbol = group[0].Read(ref _reader);

            if (symbol < NumLiteralCodes)
            {
                // A literal pixel; the symbol itself is the green channel.
                int green = symbol;
                // The remaining channels follow in the order red, blue, alpha.
                int red = group[1].Read(ref _reader);
                int blue = group[2].Read(ref _reader);
                int alpha = group[3].Read(ref _reader);

                pixels[i2++] =
                    ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | (uint)blue;
            }
            else if (symbol < NumLiteralCodes + NumLengthCodes)
            {
                // A back reference: a distance into the already-decoded
                // prefix, and a number of pixels to copy from it.
                int length = PrefixValue(symbol - NumLiteralCodes);

                int distSymbol = group[4].Read(ref _reader);
                int distCode = PrefixValue(distSymbol);
                int distance = PlaneToDistance(xsize, distCode);

                // Rejects a source before the first pixel and a copy that would run past the last
                // pixel, so the loop below stays inside the array.
                if (distance > i2 || length > total - i2)
                {
                    throw new InvalidDataException(
                        "A WebP lossless backward reference points outside the image.");
                }

                // Copies one pixel at a time so that a distance shorter than the length repeats
                // the run just written. A bulk copy of overlapping ranges would give a different
                // result.
                for (int j = 0; j < length; j++)
                {
                    pixels[i2] = pixels[i2 - distance];
                    i2++;
                }
            }
            else
            {
                if (colorCache == null)
                {
                    throw new InvalidDataException(
                        "A WebP lossless image uses a colour cache it does not declare.");
                }

                // The cache must hold every pixel before i2 before it is read, including pixels
                // written by back references. This catch-up keeps that true.
                while (cachePos < i2)
                {
                    // Multiplicative hash: the product wraps in 32 bits, and its top
                    // colourCacheBits bits pick a slot in 0..cacheSize-1.
                    colorCache[(int)((0x1E35A7BDu * pixels[cachePos]) >> shift)] = pixels[cachePos];
                    cachePos++;
                }

                // The symbol minus the 280 literal and length codes is the cache slot. It stays
                // below cacheSize because the group's first alphabet has exactly 280 + cacheSize
                // symbols.
                pixels[i2++] = colorCache[symbol - NumLiteralCodes - NumLengthCodes];
            }

            // Keep the cache in step with the pixels decoded so far.
            if (colorCache != null)
            {
                while (cachePos < i2)
                {
                    colorCache[(int)((0x1E35A7BDu * pixels[cachePos]) >> shift)] = pixels[cachePos];
                    cachePos++;
                }
            }
        }

        return pixels;
    }

    /// <summary>
    /// Decodes one of the variable-length prefix values that follow a length
    /// or distance symbol.
    /// </summary>
    private int PrefixValue(int symbol)
    {
        if (symbol < 4)
        {
            // Symbols 0-3 stand for the values 1-4 and read no extra bits.
            return symbol + 1;
        }

        int extraBits = (symbol - 2) >> 1;
        // Symbols from 4 up read (symbol - 2) / 2 extra bits on top of a base. Symbol 4 reads one
        // bit and yields 5 or 6; symbol 5 yields 7 or 8.
        return (2 + (symbol & 1) << extraBits) + _reader.ReadBits(extraBits) + 1;
    }

    /// <summary>
    /// Converts the 2D distance code of the bitstream into a 1D distance in
    /// pixels. Codes up to 120 index a fixed neighbourhood map; 121 and above
    /// are plain 1D distances.
    /// </summary>
    private static int PlaneToDistance(int xsize, int planeCode)
    {
        if (planeCode > 120)
        {
            // Codes above 120 are plain distances, so 121 means the previous pixel.
            return planeCode - 120;
        }

        byte entry = WebPTables.DistanceMap[planeCode - 1];
        int dy = entry >> 4;
        // dx counts pixels to the left, biased by 8: nibble 8 gives the same column, 7 one to the
        // left and 9 one to the right.
        int dx = 8 - (entry & 0x0F);

        int distance = dy * xsize + dx;
        // On a narrow image a map offset can give zero or less. Clamping to 1 keeps the source
        // strictly behind the pixel being written.
        return distance < 1 ? 1 : distance;
    }

    /// <summary>
    /// Reads a prefix code over the given alphabet size.
    /// </summary>
    private PrefixCode ReadPrefixCode(int alphabetSize)
    {
        var lengths = new byte[alphabetSize];

        if (_reader.ReadBits(1) == 1)
        {
            // A simple code: one or two symbols, each with a code length of one.
            int numSymbols = _reader.ReadBits(1) + 1;
            bool firstIsEight = _reader.ReadBits(1) == 1;

            // The first symbol takes 1 or 8 bits; a second one always takes 8.
            int symbol0 = _reader.ReadBits(firstIsEight ? 8 : 1);
            // Both symbols get length 1. If they are equal, or there is only one, Build makes a
            // code that reads no bits.
            SetLength(lengths, symbol0, 1);

            if (numSymbols == 2)
            {
                int symbol1 = _reader.ReadBits(8);
                SetLength(lengths, symbol1, 1);
            }

            return PrefixCode.Build(lengths);
        }

        var codeLengthLengths = new byte[CodeLengthCodes];
        // Between 4 and 19 code-length lengths are sent in CodeLengthOrder; the rest stay 0.
        int numCodeLengths = _reader.ReadBits(4) + 4;
        for (int i = 0; i < numCodeLengths; i++)
        {
            codeLengthLengths[CodeLengthOrder[i]] = (byte)_reader.ReadBits(3);
        }

        var lengthsCode = PrefixCode.Build(codeLengthLengths);

        // The lengths are themselves coded, with 16-18 acting as run codes.
        int maxSymbol = alphabetSize;

        if (_reader.ReadBits(1) == 1)
        {
            int lengthNbits = 2 + 2 * _reader.ReadBits(3);
            // maxSymbol counts code-length symbols read, run codes included, not the positions
            // they fill. Lengths after the last symbol read stay 0.
            maxSymbol = 2 + _reader.ReadBits(lengthNbits);
            if (maxSymbol > alphabetSize)
            {
                throw new InvalidDataException(
                    "A WebP lossless prefix code declares too many symbols.");
            }
        }

        int position = 0;
        // Code 16 repeats the last non-zero length, which is 8 until one has been seen.
        int prevCodeLength = 8;

        while (position < alphabetSize)
        {
            if (maxSymbol-- == 0)
            {
                break;
            }

            int symbol = lengthsCode.Read(ref _reader);

            if (symbol < 16)
            {
                lengths[position++] = (byte)symbol;
                if (symbol != 0)
                {
                    prevCodeLength = symbol;
                }
            }
            else
            {
                (int run, int length) = symbol switch
                {
                    16 => (3 + _reader.ReadBits(2), prevCodeLength),
                    17 => (3 + _reader.ReadBits(3), 0),
                    _ => (11 + _reader.ReadBits(7), 0)
                };

                // Runs are 3-6 for code 16, 3-10 zeros for 17 and 11-138 zeros for 18. A run may
                // not pass the end of the alphabet.
                if (position + run > alphabetSize)
                {
                    throw new InvalidDataException(
                        "A WebP lossless code length repeat runs past the alphabet.");
                }

                lengths.AsSpan(position, run).Fill((byte)length);
                position += run;
            }
        }

        return PrefixCode.Build(lengths);
    }

    private static void SetLength(byte[] lengths, int symbol, byte length)
    {
        // A symbol read with 8 bits can exceed a small alphabet such as the 40 distance codes.
        if (symbol >= lengths.Length)
        {
            throw new InvalidDataException(
                "A WebP lossless simple prefix code uses a symbol outside its alphabet.");
        }

        lengths[symbol] = length;
    }

    // --- transforms --------------------------------------------------------

    private static uint[] Inverse(Transform transform, uint[] pixels, int height)
    {
        // The width before this transform. Indexing widens the packed data back to it.
        int width = transform.XSize;

        switch (transform.Type)
        {
            case 0:
                InversePredictor(transform, pixels, width, height);
                return pixels;

            case 1:
                InverseColour(transform, pixels, width, height);
                return pixels;

            case 2:
                // Add the green channel back into red and blue.
                for (int i = 0; i < pixels.Length; i++)
                {
                    uint p = pixels[i];
                    uint green = (p >> 8) & 0xFF;
                    uint red = (((p >> 16) & 0xFF) + green) & 0xFF;
                    uint blue = ((p & 0xFF) + green) & 0xFF;
                    // Alpha and green are kept; red and blue wrap modulo 256.
                    pixels[i] = (p & 0xFF00FF00) | (red << 16) | blue;
                }

                return pixels;

            default:
                return InverseIndexing(transform, pixels, width, height);
        }
    }

    /// <summary>
    /// Replaces each pixel's index with the matching palette entry. Several
    /// indices are packed into one pixel when the palette is small.
    /// </summary>
    private static uint[] InverseIndexing(Transform transform, uint[] packed, int width, int height)
    {
        uint[] palette = transform.Data;
        var pixels = new uint[width * height];

        int packedXSize = SubSize(width, transform.Bits);
        int valuesPerPixel = 1 << transform.Bits;
        int bitsPerValue = 8 >> transform.Bits;
        int mask = (1 << bitsPerValue) - 1;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                uint packedPixel = packed[y * packedXSize + (x >> transform.Bits)];
                // The index lives in the green channel. With Bits 2 (2-bit indices), pixel x = 6
                // reads packed column 1, bits 4-5.
                int index = (int)((packedPixel >> 8) & 0xFF) >> (bitsPerValue * (x & (valuesPerPixel - 1))) & mask;
                // An index past the end of the table gives transparent black.
                pixels[y * width + x] = index < palette.Length ? palette[index] : 0;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Un-does the cross-colour decorrelation for every pixel, using the
    /// multipliers stored per block.
    /// </summary>
    private static void InverseColour(Transform transform, uint[] pixels, int width, int height)
    {
        int tilesXSize = SubSize(width, transform.Bits);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                uint code = transform.Data[(y >> transform.Bits) * tilesXSize + (x >> transform.Bits)];
                var gToR = (sbyte)(code & 0xFF);
                var gToB = (sbyte)((code >> 8) & 0xFF);
                var rToB = (sbyte)((code >> 16) & 0xFF);

                uint pixel = pixels[y * width + x];
                var green = (sbyte)((pixel >> 8) & 0xFF);

                int newRed = (int)((pixel >> 16) & 0xFF);
                int newBlue = (int)(pixel & 0xFF);

                // Multipliers and green are signed bytes, and the product is shifted right by 5.
                // For example, gToR 16 with green 64 adds 32 to red.
                newRed = (newRed + ((gToR * green) >> 5)) & 0xFF;
                newBlue = (newBlue + ((gToB * green) >> 5)) & 0xFF;
                // Blue is corrected with the already-restored red, so red must be restored first.
                newBlue = (newBlue + ((rToB * (sbyte)newRed) >> 5)) & 0xFF;

                pixels[y * width + x] =
                    (pixel & 0xFF00FF00) | ((uint)newRed << 16) | (uint)newBlue;
            }
        }
    }

    /// <summary>
    /// Un-does the spatial prediction for every pixel, using the predictor
    /// mode stored per block.
    /// </summary>
    private static void InversePredictor(Transform transform, uint[] pixels, int width, int height)
    {
        int tilesXSize = SubSize(width, transform.Bits);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Restoring in place in row-major order means every prediction reads neighbours
                // that are already restored.
                int i = y * width + x;
                uint prediction;

                if (y == 0)
                {
                    // The top row predicts 1D left (or opaque black at 0,0).
                    prediction = x == 0 ? 0xFF000000 : pixels[i - 1];
                }
                else if (x == 0)
                {
                    // The left edge predicts straight up.
                    prediction = pixels[i - width];
                }
                else
                {
                    // The mode is the low four bits of green; 14 and 15 fall back to opaque black.
                    int mode = (int)((transform.Data[(y >> transform.Bits) * tilesXSize + (x >> transform.Bits)] >> 8) & 0x0F);

                    uint left = pixels[i - 1];
                    uint top = pixels[i - width];
                    uint topLeft = pixels[i - width - 1];
                    // At the last column this is the first pixel of the current row, which is
                    // already restored.
                    uint topRight = pixels[i - width + 1];

                    prediction = mode switch
                    {
                        0 => 0xFF000000,
                        1 => left,
                        2 => top,
                        3 => topRight,
                        4 => topLeft,
                        5 => Average(Average(left, topRight), top),
                        6 => Average(left, topLeft),
                        7 => Average(left, top),
                        8 => Average(topLeft, top),
                        9 => Average(top, topRight),
                        10 => Average(Average(left, topLeft), Average(top, topRight)),
                        11 => Select(left, top, topLeft),
                        12 => ClampAddSubtractFull(left, top, topLeft),
                        13 => ClampAddSubtractHalf(Average(left, top), topLeft),
                        _ => 0xFF000000
                    };
                }

                pixels[i] = AddPixels(pixels[i], prediction);
            }
        }
    }

    /// <summary>
    /// Adds two packed ARGB pixels channel by channel, wrapping each channel
    /// independently so it cannot carry into its neighbour.
    /// </summary>
    private static uint AddPixels(uint a, uint b)
    {
        // Red and blue each sum into a 9-bit field, and the mask drops the carry so it cannot
        // reach the next channel. Alpha and green are handled the same way.
        uint rb = (a & 0x00FF00FF) + (b & 0x00FF00FF);
        uint ag = ((a >> 8) & 0x00FF00FF) + ((b >> 8) & 0x00FF00FF);
        return (ag & 0x00FF00FF) << 8 | (rb & 0x00FF00FF);
    }

    /// <summary>
    /// The pairwise average of two packed ARGB pixels.
    /// </summary>
    private static uint Average(uint a, uint b) =>
        ((((a ^ b) & 0xFEFEFEFE) >> 1) + (a & b));

    /// <summary>
    /// Gets one 8-bit channel of a packed ARGB pixel by its bit shift.
    /// </summary>
    private static int Channel(uint p, int shift) => (int)((p >> shift) & 0xFF);

    /// <summary>
    /// The Select predictor: whichever of the two neighbours is closer to the
    /// gradient prediction.
    /// </summary>
    private static uint Select(uint left, uint top, uint topLeft)
    {
        int predictLeft = 0;
        int predictTop = 0;

        for (int shift = 0; shift < 32; shift += 8)
        {
            int leftChannel = Channel(left, shift);
            int topChannel = Channel(top, shift);
            int gradient = leftChannel + topChannel - Channel(topLeft, shift);

            predictLeft += Math.Abs(gradient - leftChannel);
            predictTop += Math.Abs(gradient - topChannel);
        }

        // Ties go to top.
        return predictLeft < predictTop ? left : top;
    }

    private static uint ClampAddSubtractFull(uint a, uint b, uint c)
    {
        uint result = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int value = Channel(a, shift) + Channel(b, shift) - Channel(c, shift);
            result |= (uint)(Math.Clamp(value, 0, 255) << shift);
        }

        return result;
    }

    private static uint ClampAddSubtractHalf(uint a, uint b)
    {
        uint result = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int avg = Channel(a, shift);
            // Division truncates toward zero: an average of 10 with topLeft 13 gives 10 + (-3)/2 =
            // 9.
            int value = avg + (avg - Channel(b, shift)) / 2;
            result |= (uint)(Math.Clamp(value, 0, 255) << shift);
        }

        return result;
    }

    /// <summary>
    /// One transform recorded while reading the bitstream, held in the order
    /// it was read and undone in reverse.
    /// </summary>
    private sealed class Transform
    {
        /// <summary>
        /// Which transform this is: 0 predictor, 1 cross-colour,
        /// 2 subtract green, 3 colour indexing.
        /// </summary>
        public int Type { get; init; }

        /// <summary>
        /// The width of the image at the time the transform was applied.
        /// </summary>
        public int XSize { get; init; }

        /// <summary>
        /// The block size as a power of two, for the two transforms that have
        /// one; for colour indexing, the number of indices packed per pixel as
        /// a power of two.
        /// </summary>
        public int Bits { get; set; }

        /// <summary>
        /// The per-block data, or for colour indexing the colour table.
        /// </summary>
        public uint[] Data { get; set; } = Array.Empty<uint>();
    }

    /// <summary>
    /// A decoded prefix code, turning a bit pattern into a symbol.
    /// </summary>
    private sealed class PrefixCode
    {
        private const int LookupBits = 8;

        /// <summary>
        /// Set for a code that only ever yields one symbol, in which case no
        /// bits are consumed at all.
        /// </summary>
        private readonly int _single = -1;

        /// <summary>
        /// A 256-entry table indexed by the next eight bits, giving the code
        /// length in the high bits and the symbol in the low 12. An entry of
        /// zero means "too long for the table", so the slow path must be taken.
        /// </summary>
        private readonly ushort[] _lookup = new ushort[1 << LookupBits];

        /// <summary>
        /// The first code, the first symbol index and the count at each code
        /// length, for decoding codes longer than <see cref="LookupBits"/>.
        /// </summary>
        private readonly int[] _firstCode = new int[16];

        private readonly int[] _firstIndex = new int[16];
        private readonly int[] _count = new int[16];
        private readonly int[] _symbols = Array.Empty<int>();

        private PrefixCode(int single)
        {
            _single = single;
        }

        private PrefixCode(byte[] lengths)
        {
            // Gather the symbols grouped by length, in symbol order.
            var symbols = new List<int>();
            // Canonical order: by length, then by symbol index. The slow read path walks codes in
            // this same order.
            for (int len = 1; len < 16; len++)
            {
                for (int s = 0; s < lengths.Length; s++)
                {
                    if (lengths[s] == len)
                    {
                        symbols.Add(s);
                        _count[len]++;
                    }
                }
            }

            _symbols = symbols.ToArray();

            // Build the canonical codes.
            int code = 0;
            int index = 0;
            for (int len = 1; len < 16; len++)
            {
                code <<= 1;
                _firstCode[len] = code;
                _firstIndex[len] = index;

                for (int k = 0; k < _count[len]; k++)
                {
                    // Stored reversed so the reader can peek the natural
                    // low-bit-first bit order.
                    if (len <= LookupBits)
                    {
                        int reversed = Reverse(code, len);
                        // Every 8-bit value whose low len bits equal the reversed code maps to
                        // this symbol, so a length-2 code fills 64 of the 256 entries.
                        for (int fill = reversed; fill < _lookup.Length; fill += 1 << len)
                        {
                            // Symbols stay below 4096 (the largest alphabet is 280 + 2048) and len
                            // is at least 1, so a filled entry is never zero.
                            _lookup[fill] = (ushort)((len << 12) | _symbols[index]);
                        }
                    }

                    code++;
                    index++;
                }

                // Once a length's codes are assigned, code may not exceed 2^len, or two symbols
                // would share a bit pattern.
                if (code > (1 << len))
                {
                    throw new InvalidDataException(
                        "A WebP lossless prefix code is over-subscribed.");
                }
            }
        }

        /// <summary>
        /// Creates a code from the lengths in <paramref name="lengths"/>,
        /// special-casing those that only ever use one symbol.
        /// </summary>
        public static PrefixCode Build(byte[] lengths)
        {
            int single = -1;
            int nonZero = 0;
            for (int i = 0; i < lengths.Length; i++)
            {
                if (lengths[i] != 0)
                {
                    nonZero++;
                    single = i;
                }
            }

            if (nonZero == 0)
            {
                // With no lengths set, every read yields symbol 0 without consuming bits.
                return new PrefixCode(0);
            }

            if (nonZero == 1)
            {
                return new PrefixCode(single);
            }

            return new PrefixCode(lengths);
        }

        /// <summary>
        /// Reads one symbol from the bitstream.
        /// </summary>
        public int Read(ref BitReader reader)
        {
            if (_single >= 0)
            {
                return _single;
            }

            // The fast path: a whole code within the next eight bits.
            int peek = reader.PeekBits(LookupBits);
            ushort entry = _lookup[peek];
            if (entry != 0)
            {
                // Consumes only the code's own length, not all eight peeked bits.
                reader.Skip(entry >> 12);
                return entry & 0x0FFF;
            }

            // The slow path: walk the code bit by bit until it matches.
            int code = 0;
            for (int len = 1; len < 16; len++)
            {
                // The stream is read low bit first, but canonical codes compare from the most
                // significant bit, so each new bit is appended at the bottom.
                code |= reader.ReadBits(1);
                int offset = code - _firstCode[len];
                if (offset < _count[len])
                {
                    return _symbols[_firstIndex[len] + offset];
                }

                code <<= 1;
            }

            throw new InvalidDataException(
                "The WebP lossless data contains an invalid prefix code.");
        }

        private static int Reverse(int code, int length)
        {
            int result = 0;
            for (int i = 0; i < length; i++)
            {
                result = (result << 1) | ((code >> i) & 1);
            }

            return result;
        }
    }

    /// <summary>
    /// A least-significant-bit-first reader over the data, the bit order
    /// VP8L uses.
    /// </summary>
    private struct BitReader
    {
        private readonly ReadOnlyMemory<byte> _data;
        private int _position;
        private ulong _buffer;
        private int _count;

        public BitReader(ReadOnlyMemory<byte> data, int position)
        {
            _data = data;
            _position = position;
        }

        /// <summary>
        /// Reads up to 32 bits, low bits first.
        /// </summary>
        public int ReadBits(int bits)
        {
            if (bits == 0)
            {
                return 0;
            }

            Fill();
            int value = (int)(_buffer & ((1UL << bits) - 1));
            _buffer >>= bits;
            _count -= bits;
            return value;
        }

        /// <summary>
        /// Reads bits without consuming them. Always returns at least the
        /// requested count, padding with zeros at the end of the data.
        /// </summary>
        public int PeekBits(int bits)
        {
            Fill();
            return (int)(_buffer & ((1UL << bits) - 1));
        }

        /// <summary>
        /// Consumes bits already peeked.
        /// </summary>
        public void Skip(int bits)
        {
            _buffer >>= bits;
            _count -= bits;
        }

        private void Fill()
        {
            // With 32 bits already buffered, any read or peek of up to 32 bits is covered.
            if (_count >= 32)
            {
                return;
            }

            ReadOnlySpan<byte> bytes = _data.Span;
            // Topping up while 56 or fewer bits are held leaves 57 to 64 bits, and each shifted
            // byte still fits in the 64-bit buffer.
            while (_count <= 56)
            {
                // Past the end the reader supplies zero bytes instead of failing, so truncated
                // data decodes as zero bits.
                ulong next = _position < bytes.Length ? bytes[_position] : (byte)0;
                _position++;
                _buffer |= next << _count;
                _count += 8;
            }
        }
    }
}

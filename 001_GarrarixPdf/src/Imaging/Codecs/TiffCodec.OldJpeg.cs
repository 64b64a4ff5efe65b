namespace Garrarix.Pdf.Imaging.Codecs;

partial class TiffCodec
{
    /// <summary>Old-style JPEG (compression 6): the JPEG stream is either given whole by
    /// JPEGInterchangeFormat, or rebuilt for each strip or tile from tables (an abbreviated
    /// JPEGInterchangeFormat stream, or the JPEGQTables, JPEGDCTables and JPEGACTables tags)
    /// and a frame header made from the page; baseline (JPEGProc 1) or lossless (14), one
    /// table set for all strips.</summary>
    private sealed class OldJpeg
    {
        /// <summary>The table segments, and the frame and scan component specifications.</summary>
        private readonly byte[] _tables, _frameComponents, _scanComponents;
        private readonly byte _frameMarker, _precision, _predictor, _pointTransform;

        private OldJpeg(byte[] tables, byte[] frameComponents, byte[] scanComponents, (long Offset, long Length)? interchange, int precision = 8, int predictor = 0, int pointTransform = 0)
        {
            _tables = tables;
            _frameComponents = frameComponents;
            _scanComponents = scanComponents;
            Interchange = interchange;
            _precision = (byte)precision;
            _predictor = (byte)predictor;
            _pointTransform = (byte)pointTransform;
            // SOF3 for lossless, SOF0 for 8-bit baseline, SOF1 for other precisions such as
            // 12-bit.
            _frameMarker = predictor > 0 ? (byte)0xC3 /*lossless*/ : precision == 8 ? (byte)0xC0 /*base*/: (byte)0xC1 /*extended*/;
        }

        /// <summary>Location of the whole interchange stream in the file, when the tags
        /// describe one.</summary>
        public (long Offset, long Length)? Interchange { get; }

        /// <summary>Parses the tags: old-style JPEG compression 6 strips
        /// carry either a complete JPEGInterchangeFormat stream or the quantization
        /// and Huffman tables (abbreviated stream or table tags) and the frame widths in auxiliary tags.</summary>
        public static OldJpeg Read(Ifd ifd, TiffFile file, int components, int photometric, (int H, int V) subsampling,
            int bitsPerSample)
        {
            // JPEGProc defaults to 1, baseline.
            uint proc = ifd.Get(512, 1);                 // JPEGProc
            if (proc is not (1 or 14))
                throw new InvalidDataException($"Old-style TIFF JPEG with JPEGProc {proc} is not supported; only baseline (1) and lossless (14).");
            bool lossless = proc is 14;
            if (components is not (1 or 3 or 4))
                throw new InvalidDataException($"Old-style TIFF JPEG with {components} components is not supported.");

            byte[] tables = [];
            bool abbreviated = false;
            // Offset 0 means no interchange stream.
            if (ifd.Get(513) > 0)                          // JPEGInterchangeFormat
            {
                long offset = ifd.Get(513);
                long length = ifd.Get(514) > 0 ? ifd.Get(514) : -1;   // JPEGInterchangeFormatLength
                var stream = file.Slice((offset, length));
                // A stream with its own frame header is complete and becomes the page's one strip.
                if (HasFrame(stream.Span))
                    return new OldJpeg([], [], [], (offset, stream.Length));
                // Otherwise it only holds tables; its EOI is dropped so a frame header can follow.
                // Without a length tag the slice runs to the end of the file, so it is cut at the EOI.
                tables = length < 0 ? stream.Span[..TablesEnd(stream.Span)].ToArray()
                    : stream.Span is [.. var body, 0xFF, 0xD9] ? body.ToArray() : stream.ToArray();   // minus EOI
                abbreviated = true;
            }
            else
                tables = TablesFromTags(ifd, file, components, lossless);

            (int Predictor, int PointTransform) parameters = lossless ? LosslessParameters(ifd) : default;

            var frameComponents = new byte[components * 3];
            var scanComponents = new byte[components * 2];
            for (int i = 0; i < components; i++)
            {
                // With an abbreviated stream the first component uses table 0 and the others table
                // 1; with table tags, component i uses table i.
                int index = abbreviated ? Math.Min(i, 1) : i;
                frameComponents[i * 3] = (byte)(i + 1);
                // Only the luma of 3-component YCbCr carries the subsampling; 2×2 gives 0x22,
                // everything else 0x11.
                frameComponents[i * 3 + 1] = (byte)(i == 0 && photometric == 6 && components == 3
                    ? subsampling.H << 4 | subsampling.V
                    : 0x11);
                // Lossless frames use no quantization table.
                frameComponents[i * 3 + 2] = (byte)(lossless ? 0 : index);
                scanComponents[i * 2] = (byte)(i + 1);
                // DC table in the high nibble and AC table in the low one; lossless scans use only
                // DC tables.
                scanComponents[i * 2 + 1] = (byte)(lossless ? index << 4 : index << 4 | index);
            }
            return new OldJpeg(tables, frameComponents, scanComponents, null, bitsPerSample,
                parameters.Predictor, parameters.PointTransform);
        }

        /// <summary>The predictor and point transform a lossless old-style JPEG stream
        /// carries in SOS: one pair for all components.</summary>
        private static (int Predictor, int PointTransform) LosslessParameters(Ifd ifd)
        {
            var predictors = ifd.GetArray(517);          // JPEGLosslessPredictors
            var transforms = ifd.GetArray(518);          // JPEGPointTransforms
            int predictor = predictors.Length > 0 ? (int)predictors[0] : 1;
            int pointTransform = transforms.Length > 0 ? (int)transforms[0] : 0;
            // SOS holds one predictor and one point transform for all components.
            if (predictors.Any(p => p != predictor) || transforms.Any(t => t != pointTransform))
                throw new InvalidDataException("Old-style lossless TIFF JPEG with a different predictor or point transform per component is not supported.");
            if (predictor is < 1 or > 7 || pointTransform > 15)
                throw new InvalidDataException($"Old-style lossless TIFF JPEG with predictor {predictor} and point transform {pointTransform} is not valid.");
            return (predictor, pointTransform);
        }

        /// <summary>Builds the standalone stream of one strip or tile.</summary>
        public ReadOnlyMemory<byte> Build(ReadOnlyMemory<byte> chunk, int width, int rows)
        {
            // A chunk with its own frame header only needs the shared tables put in front of it.
            if (HasFrame(chunk.Span))                  // every strip its own encoder session
                return _tables.Length > 0 ? TiffCodec.MergeJpegTables(_tables, chunk.Span) : chunk;
            if (_tables.Length == 0)
                throw new InvalidDataException(_predictor > 0
                    ? "Old-style lossless TIFF JPEG (compression 6) without a JPEGInterchangeFormat stream needs the JPEGDCTables tag."
                    : "Old-style TIFF JPEG (compression 6) without a JPEGInterchangeFormat stream needs the JPEGQTables, JPEGDCTables and JPEGACTables tags.");
            int components = _frameComponents.Length / 3;
            // SOF length counts itself: 8 + 3 per component, 17 for three components.
            int frameLength = 8 + _frameComponents.Length;
            // SOS length: 6 + 2 per component, 12 for three components.
            int scanLength = 6 + _scanComponents.Length;
            // Tables, SOF marker and segment, SOS marker and segment, entropy data, EOI.
            var stream = new byte[_tables.Length + 2 + frameLength + 2 + scanLength + chunk.Length + 2];
            var destination = stream.AsSpan();
            _tables.CopyTo(destination);                 // SOI + DQT + DHT and whatever ran along
            int position = _tables.Length;
            destination[position++] = 0xFF;
            destination[position++] = _frameMarker;
            destination[position++] = (byte)(frameLength >> 8);
            destination[position++] = (byte)frameLength;
            destination[position++] = _precision;
            // Height before width, both big-endian.
            destination[position++] = (byte)(rows >> 8);
            destination[position++] = (byte)rows;
            destination[position++] = (byte)(width >> 8);
            destination[position++] = (byte)width;
            destination[position++] = (byte)components;
            _frameComponents.CopyTo(destination[position..]);
            position += _frameComponents.Length;
            destination[position++] = 0xFF;
            destination[position++] = 0xDA;              // SOS: all components
            destination[position++] = (byte)(scanLength >> 8);
            destination[position++] = (byte)scanLength;
            destination[position++] = (byte)components;
            _scanComponents.CopyTo(destination[position..]);
            position += _scanComponents.Length;
            // Lossless scans put the predictor in Ss and 0 in Se; sequential scans cover 0 to 63.
            destination[position++] = _predictor;
            destination[position++] = _predictor > 0 ? (byte)0 : (byte)0x3F;
            // Ah is 0 and Al the point transform, which is 0 unless lossless.
            destination[position++] = _pointTransform;
            chunk.Span.CopyTo(destination[position..]);
            position += chunk.Length;
            destination[position++] = 0xFF;
            destination[position] = 0xD9;
            return stream;
        }

        /// <summary>Builds the SOI and table segments of the stream from the JPEGQTables, JPEGDCTables,
        /// JPEGACTables and JPEGRestartInterval tags; empty when the tags are missing.</summary>
        private static byte[] TablesFromTags(Ifd ifd, TiffFile file, int components, bool lossless)
        {
            var qOffsets = ifd.GetArray(519);
            var dcOffsets = ifd.GetArray(520);
            var acOffsets = ifd.GetArray(521);
            // Lossless streams need only DC tables; sequential ones need all three kinds.
            if (dcOffsets.Length == 0 || (!lossless && (qOffsets.Length == 0 || acOffsets.Length == 0)))
                return [];
            using var table = new MemoryStream();
            table.Write([0xFF, 0xD8]);
            for (int i = 0; !lossless && i < components; i++)
            {
                // Each component has its own table offset; the last one serves the rest when fewer
                // are given.
                var q = file.Slice((qOffsets[Math.Min(i, qOffsets.Length - 1)], 64));
                if (q.Length != 64)
                    throw new InvalidDataException("An old-style TIFF JPEG quantization table is truncated.");
                // DQT length 67 = 2 + 1 + 64, 8-bit entries, table id i.
                table.Write([(byte)0xFF, (byte)0xDB, (byte)0, (byte)67, (byte)i]);
                table.Write(q.Span);
            }
            for (int i = 0; i < components; i++)
            {
                WriteHuffman(table, file, dcOffsets[Math.Min(i, dcOffsets.Length - 1)], (byte)i);
                if (!lossless)
                    WriteHuffman(table, file, acOffsets[Math.Min(i, acOffsets.Length - 1)], (byte)(0x10 | i));
            }
            uint restart = ifd.Get(515);
            if (restart is > 0 and <= 0xFFFF)
                table.Write([(byte)0xFF, (byte)0xDD, (byte)0, (byte)4, (byte)(restart >> 8), (byte)restart]);
            return table.ToArray();
        }

        private static void WriteHuffman(Stream stream, TiffFile file, long offset, byte classAndId)
        {
            var counts = file.Slice((offset, 16));
            int count = 0;
            foreach (byte value in counts.Span) count += value;
            var values = count == 0 ? ReadOnlyMemory<byte>.Empty : file.Slice((offset + 16, count));
            // Sixteen counts, then the values they add up to; more than 256 values cannot be a
            // JPEG table.
            if (counts.Length != 16 || values.Length != count || count > 256)
                throw new InvalidDataException("An old-style TIFF JPEG Huffman table is truncated.");
            // The DHT length counts itself, the class-and-id byte and the 16 counts: 19 + values.
            int length = 19 + count;
            stream.Write([(byte)0xFF, (byte)0xC4, (byte)(length >> 8), (byte)length, classAndId]);
            stream.Write(counts.Span);
            stream.Write(values.Span);
        }

        /// <summary>The length of the table segments after SOI, up to the first EOI or SOS.</summary>
        private static int TablesEnd(ReadOnlySpan<byte> data)
        {
            int position = 2;
            while (position + 3 < data.Length && data[position] == 0xFF)
            {
                byte marker = data[position + 1];
                if (marker == 0xFF) { position++; continue; }
                if (marker is 0xD9 or 0xDA)
                    break;
                position += 2 + (data[position + 2] << 8 | data[position + 3]);
            }
            return Math.Min(position, data.Length);
        }

        /// <summary>Whether the data begins with SOI and holds a frame header (an SOF marker) before any EOI or SOS.</summary>
        private static bool HasFrame(ReadOnlySpan<byte> data)
        {
            // SOI plus at least one more marker.
            if (data is not [0xFF, 0xD8, _, _, ..])
                return false;
            int position = 2;
            while (position + 3 < data.Length && data[position] == 0xFF)
            {
                byte marker = data[position + 1];
                // 0xFF fill bytes between markers are skipped.
                if (marker == 0xFF) { position++; continue; }
                // SOF markers are C0 to CF except DHT (C4), JPG (C8) and DAC (CC).
                if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                    return true;
                if (marker is 0xD9 or 0xDA)
                    return false;
                // The segment length counts its own two bytes, so it skips the marker plus that
                // length.
                position += 2 + (data[position + 2] << 8 | data[position + 3]);
            }
            return false;
        }
    }
}

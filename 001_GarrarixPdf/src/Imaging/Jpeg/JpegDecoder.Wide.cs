namespace Garrarix.Pdf.Imaging.Jpeg;

internal sealed partial class JpegDecoder
{
    /// <summary>
    /// The samples of a JPEG of more than 8 bits, or of a lossless one: 16-bit big-endian values
    /// scaled to the full range, or bytes for a lossless JPEG of 8 bits or fewer.
    /// </summary>
    private byte[] OutputWide(int? colorTransformOverride)
    {
        var max = (1 << _precision) - 1;
        var planes = new int[_components.Length][];
        Span<int> tmp = stackalloc int[64];
        for (var i = 0; i < _components.Length; i++)
        {
            var c = _components[i];
            if (_lossless)
            {
                // Lossless samples are already pixels, one plane the component's own size.
                var samples = new int[c.Samples.Length];
                for (var p = 0; p < samples.Length; p++) samples[p] = c.Samples[p];
                planes[i] = UpsampleWide(c, samples, c.Width);
                continue;
            }
            var table = _quantTables[c.QuantTable] ?? throw new InvalidDataException("A JPEG component uses a missing quantization table.");
            var planeWidth = c.StorageBlocksPerLine * 8;
            var blockRows = c.Coefficients.Length / 64 / c.StorageBlocksPerLine;
            var plane = new int[planeWidth * blockRows * 8];
            for (var row = 0; row < blockRows; row++)
            {
                for (var col = 0; col < c.StorageBlocksPerLine; col++)
                {
                    InverseDct12(c.Coefficients.AsSpan(((row * c.StorageBlocksPerLine) + col) * 64, 64), table, tmp,
                        plane.AsSpan((row * 8 * planeWidth) + (col * 8)), planeWidth);
                }
            }
            planes[i] = UpsampleWide(c, plane, planeWidth);
        }

        var components = _components.Length;
        var size = Width * Height;
        var interleaved = new int[size * components];
        for (var i = 0; i < components; i++)
        {
            for (var p = 0; p < size; p++)
            {
                interleaved[(p * components) + i] = planes[i][p];
            }
        }
        // The same colour model rules as for 8-bit samples; lossless JPEGs carry no transform.
        var transform = components switch
        {
            3 when !_lossless => colorTransformOverride ?? (HasAdobe ? AdobeTransform : IsRgbIds() ? 0 : 1),
            4 => HasAdobe && AdobeTransform == 2 ? 2 : 0,
            _ => 0,
        };
        if (transform != 0)
        {
            ConvertYccWide(interleaved, components, max);
        }
        if (components == 4 && HasAdobe)
        {
            for (var i = 0; i < interleaved.Length; i++) interleaved[i] = max - interleaved[i];
        }

        if (_precision <= 8)
        {
            var bytes = new byte[interleaved.Length];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = (byte)(interleaved[i] * 255 / max);
            return bytes;
        }
        var wide = new byte[interleaved.Length * 2];
        for (var i = 0; i < interleaved.Length; i++)
        {
            var value = (int)((long)interleaved[i] * 65535 / max);
            wide[i * 2] = (byte)(value >> 8);
            wide[(i * 2) + 1] = (byte)value;
        }
        return wide;
    }
}

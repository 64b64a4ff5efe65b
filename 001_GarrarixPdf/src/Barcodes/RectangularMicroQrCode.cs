namespace Garrarix.Pdf.Barcodes;

// Stand-in: the rectangular Micro QR Code (ISO/IEC 23941) needs the standard's tables of its 32 sizes
// (capacities, check codewords, alignment positions), which this build does not have. Encoding refuses
// with NotSupportedException; the segment splitter sees no mode as available.

/// <summary>A rectangular Micro QR Code symbol (rMQR).</summary>
public sealed class RectangularMicroQrCode
{
    private RectangularMicroQrCode(ModuleMatrix modules) => Modules = modules;

    /// <summary>The modules, without the quiet zone.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>Encodes text in the smallest size, or the size given.</summary>
    public static RectangularMicroQrCode Encode(string text, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium, int? height = null, int? width = null)
        => throw Unavailable();

    /// <summary>Encodes segments as given.</summary>
    public static RectangularMicroQrCode Encode(IEnumerable<QrSegment> segments, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium, int? height = null, int? width = null)
        => throw Unavailable();

    /// <summary>The mode indicator and count field of a mode in a size; −1 where none is known.</summary>
    internal static int HeaderBits(QrMode mode, int size) => -1;

    /// <summary>The bits the segments take in a size; null where none is known.</summary>
    internal static int? Bits(IReadOnlyList<QrSegment> segments, int size) => null;

    private static NotSupportedException Unavailable()
        => new("Rectangular Micro QR Code (ISO/IEC 23941) is not available in this build: the standard's size tables are missing.");
}

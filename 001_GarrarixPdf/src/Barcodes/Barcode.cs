using System.Globalization;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>A finished bar or matrix symbol, ready to draw anywhere in a document.</summary>
public sealed class Barcode
{
    /// <summary>
    /// This holds exactly one of the encoded symbol types, or a bare ModuleMatrix. Every property
    /// below switches on its runtime type.
    /// </summary>
    private readonly object _symbol;
    /// <summary>
    /// This is the input text recorded by Keeping. It is read only when the symbol has no Text of
    /// its own.
    /// </summary>
    private readonly string? _data;

    /// <summary>
    /// Dimensions and data are optional. Only linear symbols and the table-applying copies pass
    /// dimensions, and data is set only for symbols whose input text is kept through Keeping.
    /// </summary>
    private Barcode(BarcodeKind kind, string symbology, object symbol, BarcodeDimensions? dimensions = null, string? data = null)
    {
        Kind = kind;
        Symbology = symbology;
        _symbol = symbol;
        Dimensions = dimensions;
        _data = data;
    }

    /// <summary>The standard the symbol follows, such as "QR Code" or "EAN-13".</summary>
    public string Symbology { get; }

    /// <summary>The text shown with a linear, stacked or four-state symbol. Null for matrix symbols, which carry no text of their own.</summary>
    public string? Text => _symbol switch
    {
        LinearBarcode linear => linear.Text,
        StackedBarcode stacked => stacked.Text,
        FourStateBarcode fourState => fourState.Text,
        _ => null,
    };

    /// <summary>The input text this barcode was made from, when one is recorded. Null for a symbol made straight from its module pattern.</summary>
    internal string? Data => Text ?? _data;

    /// <summary>Returns a copy of this barcode that keeps the given input text.</summary>
    private Barcode Keeping(string data) => new(Kind, Symbology, _symbol, Dimensions, data);

    /// <summary>True when the symbol spreads its data over two dimensions rather than a row of bars.</summary>
    public bool IsTwoDimensional => Kind is BarcodeKind.QrCode or BarcodeKind.MicroQrCode or BarcodeKind.RectangularMicroQrCode or BarcodeKind.MaxiCode or BarcodeKind.DataMatrix or BarcodeKind.Aztec or BarcodeKind.Pdf417 or BarcodeKind.MicroPdf417 or BarcodeKind.Stacked or BarcodeKind.DotCode;

    /// <summary>For a QR Code in a Structured Append set, this symbol's zero-based position in the sequence; otherwise −1.</summary>
    public int SequenceIndex => _symbol is QrCode qr ? qr.SequenceIndex : -1;

    /// <summary>For a QR Code in a Structured Append set, the number of symbols in that sequence; otherwise 0.</summary>
    public int SequenceCount => _symbol is QrCode qr ? qr.SequenceCount : 0;

    /// <summary>The width of the symbol in modules, without the quiet zone.</summary>
    public int Width
    {
        get
        {
            // A linear symbol reports its own width. Every other symbol goes through Matrix, which
            // for a four-state code builds a new matrix on each read.
            return _symbol is LinearBarcode linear ? linear.Width : Matrix.Width;
        }
    }

    /// <summary>The height of the symbol in modules. A linear symbol reports 0.</summary>
    public int Height
    {
        get
        {
            // A linear symbol has no height in modules; its bar height comes from its print
            // dimensions instead.
            if (_symbol is LinearBarcode) return 0;
            // The matrix height is scaled by RowHeight, which is 1 for every symbol but PDF417 and
            // MicroPDF417. A matrix 10 high with a row height of 3 reports 30.
            return Matrix.Height * RowHeight;
        }
    }

    /// <summary>The print dimensions set for the symbol, if any.</summary>
    public BarcodeDimensions? Dimensions { get; }

    /// <summary>
    /// Kind is fixed by the Of overload or factory that made the barcode, and every copy keeps it.
    /// </summary>
    internal BarcodeKind Kind { get; }
    /// <summary>
    /// This is the encoded symbol itself, handed to renderers as it stands.
    /// </summary>
    internal object Symbol => _symbol;

    /// <summary>The dot size of a DotCode symbol; 1 for every other symbol.</summary>
    internal double DotSize => _symbol is DotCode dot ? dot.DotSize : 1;

    /// <summary>
    /// Each cast gives null when the symbol is some other type, and never throws.
    /// </summary>
    internal LinearBarcode? Linear => _symbol as LinearBarcode;
    internal FourStateBarcode? FourState => _symbol as FourStateBarcode;
    internal QrCode? Qr => _symbol as QrCode;

    /// <summary>The module matrix of the symbol. Renderers draw this.</summary>
    internal ModuleMatrix Matrix => _symbol switch
    {
        QrCode qr => qr.Modules,
        MicroQrCode micro => micro.Modules,
        RectangularMicroQrCode rmqr => rmqr.Modules,
        DotCode dot => dot.Modules,
        MaxiCode maxi => maxi.Modules,
        DataMatrix data => data.Modules,
        Aztec aztec => aztec.Modules,
        Pdf417 pdf => pdf.Modules,
        MicroPdf417 micro => micro.Modules,
        FourStateBarcode fourState => fourState.ToModules(),
        StackedBarcode stacked => stacked.Modules,
        ModuleMatrix matrix => matrix,
        LinearBarcode linear => LinearMatrix(linear),
        _ => throw new InvalidOperationException("Unknown symbol."),
    };

    /// <summary>
    /// The quiet zone is counted in modules on each side. The type patterns do not overlap, so
    /// their order does not matter. DataMatrix takes the table's quiet zone but never less than 1:
    /// no table or a zero entry gives 1, and an entry of 4 gives 4. A stacked symbol reports 0. Any
    /// symbol not listed, such as a four-state code or a bare ModuleMatrix, falls to 2.
    /// </summary>
    internal int QuietZone => _symbol switch
    {
        Barcodes.QrCode => 4,
        Barcodes.MicroQrCode => 2,
        Barcodes.RectangularMicroQrCode => 2,
        Barcodes.DotCode => 3,
        Barcodes.MaxiCode => 1,
        Barcodes.DataMatrix => Math.Max(1, Dimensions?.QuietZone ?? 0),
        Barcodes.Aztec => 1,
        Barcodes.Pdf417 => 2,
        Barcodes.MicroPdf417 => 1,
        LinearBarcode linear => linear.QuietZone,
        StackedBarcode => 0,
        _ => 2,
    };

    /// <summary>
    /// Only PDF417 and MicroPDF417 draw each row taller than one module; all other symbols use 1.
    /// </summary>
    internal int RowHeight => _symbol switch
    {
        Pdf417 pdf => pdf.RowHeight,
        MicroPdf417 micro => micro.RowHeight,
        _ => 1,
    };

    /// <summary>Returns a copy of the barcode that prints at the given dimensions.</summary>
    public Barcode WithDimensions(BarcodeDimensions? dimensions)
    {
        // With no table, a linear symbol is rebuilt without its dimensions. Any other symbol keeps
        // its symbol and recorded text but drops Dimensions, so SizeAt then throws.
        if (dimensions is null)
        {
            // Only a linear symbol carries dimensions of its own; a matrix symbol prints its modules straight.
            return _symbol is LinearBarcode linear
                ? new Barcode(Kind, Symbology, linear.WithDimensions(null), data: null)
                : new Barcode(Kind, Symbology, _symbol, data: _data);
        }
        // A table with zero MinimumHeight is read as one for two-dimensional symbols, and any
        // other as a linear table. The arms below rely on this flag alone to tell the two kinds of
        // table apart.
        bool matrixTable = dimensions.MinimumHeight == 0;
        // Only QR Code, DataMatrix and linear symbols accept a table. Each guarded arm must stay
        // ahead of its unguarded twin, because the twin throws. A linear copy records no data,
        // since a linear symbol reports its own Text. Linear! holds because BarcodeKind.Linear is
        // only ever paired with a LinearBarcode, and every copy keeps both Kind and symbol.
        return Kind switch
        {
            BarcodeKind.QrCode or BarcodeKind.DataMatrix when matrixTable => new Barcode(Kind, Symbology, _symbol, dimensions, _data),
            BarcodeKind.QrCode or BarcodeKind.DataMatrix => throw new ArgumentException($"The dimensions {dimensions.Name} are for linear barcodes; a {Symbology} symbol takes a table of two-dimensional symbols, such as BarcodeDimensions.Gs1Healthcare.", nameof(dimensions)),
            BarcodeKind.Linear when !matrixTable => new Barcode(Kind, Symbology, Linear!.WithDimensions(dimensions), dimensions, null),
            BarcodeKind.Linear => throw new ArgumentException($"The dimensions {dimensions.Name} are for two-dimensional symbols; a {Symbology} barcode takes a linear table, such as BarcodeDimensions.Gs1RetailPos.", nameof(dimensions)),
            _ => throw new ArgumentException($"A {Symbology} symbol takes no dimensions table.", nameof(dimensions)),
        };
    }

    /// <summary>The size of the whole symbol on the page when the barcode is drawn with the given settings.</summary>
    /// <remarks>Pass the same settings used to draw the barcode, so the size reserved is the size that is drawn.</remarks>
    public double SizeAt(BarcodePrintSettings? print = null)
    {
        // There is no default module size to fall back on, so a barcode without a table cannot
        // report a printed size.
        if (Dimensions is null)
            throw new InvalidOperationException($"The {Symbology} barcode has no dimensions; set them with {nameof(WithDimensions)}.");
        // The target module width is snapped to what the print settings can reproduce. Without
        // settings the target is used as it stands, so reserving and drawing must pass the same
        // settings or the two sizes differ.
        double module = print?.Snap(Dimensions.TargetModuleWidth, Dimensions) ?? Dimensions.TargetModuleWidth;
        // This measures along the symbol's width, with the quiet zone on both sides, in the units
        // of TargetModuleWidth. For example, a module of 0.33, a width of 95 modules and a quiet
        // zone of 11 give 0.33 x (95 + 22) = 38.61.
        return module * (Width + 2 * QuietZone);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Formatting uses the invariant culture, so the module counts do not pick up local digits
        // or separators. The two-dimensional form leaves out Text, which stacked symbols still
        // carry.
        return IsTwoDimensional
            ? string.Create(CultureInfo.InvariantCulture, $"{Symbology}, {Width} x {Height} modules")
            : string.Create(CultureInfo.InvariantCulture, $"{Symbology} {Text}, {Width} modules");
    }

    /// <summary>Builds a QR Code from text.</summary>
    /// <param name="errorCorrection">How much of the code may be destroyed and still read.</param>
    /// <param name="minVersion">The smallest symbol to try, 1-40.</param>
    /// <param name="maxVersion">The largest symbol to try, 1-40. Set both bounds to pin a version.</param>
    /// <param name="mask">Forces a mask 0-7, or null to let the encoder penalise each one and keep the best.</param>
    public static Barcode QrCode(
        string text,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1,
        int maxVersion = 40,
        int? mask = null)
    {
        // No input text is recorded here, so Data gives null for this QR Code.
        return Of(Barcodes.QrCode.Encode(text, errorCorrection, minVersion, maxVersion, mask));
    }

    /// <summary>Builds a QR Code for the ready-made QR text formats.</summary>
    public static Barcode QrCode(IQrPayload payload)
    {
        return Of(Barcodes.QrCode.Encode(payload));
    }

    /// <summary>Builds a QR Code from raw bytes, carried verbatim rather than as UTF-8 text.</summary>
    public static Barcode QrCodeBytes(
        ReadOnlySpan<byte> data,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1,
        int maxVersion = 40,
        int? mask = null)
    {
        return Of(Barcodes.QrCode.EncodeBytes(data, errorCorrection, minVersion, maxVersion, mask));
    }

    /// <summary>Builds a QR Code from pre-encoded data segments.</summary>
    /// <remarks>Segments are encoded as given: the encoder does not split or re-mode them.</remarks>
    public static Barcode QrCode(
        IEnumerable<QrSegment> segments,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1,
        int maxVersion = 40,
        int? mask = null)
    {
        // The segments pass straight to the encoder, so their modes and order are what the symbol
        // carries.
        return Of(Barcodes.QrCode.Encode(segments, errorCorrection, minVersion, maxVersion, mask));
    }

    /// <summary>
    /// Encodes text too long for one QR symbol as a Structured Append set, so a scanner reassembles it.
    /// </summary>
    /// <remarks>
    /// <paramref name="count"/> fixes how many symbols the text is split across, from 2 to 16; leave it unset to
    /// let the encoder choose. All the symbols carry one parity byte, so they belong together, and a reader must
    /// see every one of them.
    /// </remarks>
    public static IReadOnlyList<Barcode> QrCodeSequence(
        string text,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int maxVersion = 40,
        int? count = null)
    {
        var result = new List<Barcode>();
        // Select(Of) picks the Of overload from the encoder's element type and keeps the encoder's
        // order. Callers see the list only through a read-only wrapper, so they cannot reorder or
        // drop symbols from the set.
        result.AddRange(Barcodes.QrCode.EncodeSequence(text, errorCorrection, maxVersion, count).Select(Of));
        return result.AsReadOnly();
    }

    /// <summary>Builds a Micro QR Code: one position ring, no row indicator, and versions M1 (11 x 11) to M4 (17 x 17).</summary>
    public static Barcode MicroQrCode(
        string text,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Low,
        int minVersion = 1,
        int maxVersion = 4,
        int? mask = null)
    {
        // Keeping records the input text so Data can return it. A matrix symbol has no Text of its
        // own, and this builds a second Barcode around the same symbol.
        return Of(Barcodes.MicroQrCode.Encode(text, errorCorrection, minVersion, maxVersion, mask)).Keeping(text);
    }

    /// <summary>Builds a Micro QR Code from pre-encoded data segments, which the encoder carries as given.</summary>
    public static Barcode MicroQrCode(
        IEnumerable<QrSegment> segments,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Low,
        int minVersion = 1,
        int maxVersion = 4,
        int? mask = null)
    {
        return Of(Barcodes.MicroQrCode.Encode(segments, errorCorrection, minVersion, maxVersion, mask));
    }

    /// <summary>Builds a QR Code whose data is a GS1 element string, carrying that string's element characters as written.</summary>
    public static Barcode Gs1QrCode(
        Gs1ElementString data,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int minVersion = 1,
        int maxVersion = 40)
    {
        return Of(Barcodes.QrCode.EncodeGs1(data, errorCorrection, minVersion, maxVersion));
    }

    /// <summary>Builds a DataMatrix symbol, choosing the smallest square that holds the text.</summary>
    public static Barcode DataMatrix(string text, DataMatrixOptions? options = null)
    {
        return Of(Barcodes.DataMatrix.Encode(text, options)).Keeping(text);
    }

    /// <summary>Builds a DataMatrix symbol from raw bytes, carried as given rather than as UTF-8 text.</summary>
    public static Barcode DataMatrixBytes(ReadOnlySpan<byte> data, DataMatrixOptions? options = null)
    {
        // Latin1 maps each byte to the character with the same value, from 0 to 255. The recorded
        // data therefore has one character per byte and keeps bytes that are not valid UTF-8; byte
        // 0xE9, for example, is recorded as 'é'.
        return Of(Barcodes.DataMatrix.EncodeBytes(data, options)).Keeping(System.Text.Encoding.Latin1.GetString(data));
    }

    /// <summary>Builds a DataMatrix symbol whose data is the given ISO/IEC 15434 message.</summary>
    public static Barcode DataMatrix(Iso15434Message message, DataMatrixOptions? options = null)
    {
        // The recorded text is whatever the message's ToString returns.
        return Of(Barcodes.DataMatrix.EncodeIso15434(message, options)).Keeping(message.ToString());
    }

    /// <summary>Builds a DataMatrix symbol whose data is a GS1 element string, carrying that string's element characters as written.</summary>
    public static Barcode Gs1DataMatrix(Gs1ElementString data, DataMatrixOptions? options = null)
    {
        // The recorded text is the human-readable form of the element string, not the element
        // characters carried in the symbol.
        return Of(Barcodes.DataMatrix.EncodeGs1(data, options)).Keeping(data.HumanReadable);
    }

    /// <summary>Builds an Aztec Code, choosing the smallest compact or full symbol that holds the text.</summary>
    public static Barcode Aztec(string text, AztecOptions? options = null)
    {
        return Of(Barcodes.Aztec.Encode(text, options)).Keeping(text);
    }

    /// <summary>Builds an Aztec Code from raw bytes, carried as given rather than as UTF-8 text.</summary>
    public static Barcode AztecBytes(ReadOnlySpan<byte> data, AztecOptions? options = null)
    {
        return Of(Barcodes.Aztec.EncodeBytes(data, options)).Keeping(System.Text.Encoding.Latin1.GetString(data));
    }

    /// <summary>Builds an Aztec Code whose data is a GS1 element string, carrying that string's element characters as written.</summary>
    public static Barcode Gs1Aztec(Gs1ElementString data, AztecOptions? options = null)
    {
        return Of(Barcodes.Aztec.EncodeGs1(data, options)).Keeping(data.HumanReadable);
    }

    /// <summary>Builds a PDF417 symbol, choosing the column count and security level that hold the text.</summary>
    public static Barcode Pdf417(string text, Pdf417Options? options = null)
    {
        return Of(Barcodes.Pdf417.Encode(text, options)).Keeping(text);
    }

    /// <summary>
    /// Builds a PDF417 symbol from raw bytes, carried in byte mode so the bytes come out as given.
    /// </summary>
    public static Barcode Pdf417Bytes(ReadOnlySpan<byte> data, Pdf417Options? options = null)
    {
        // As with the other byte factories, the bytes are recorded one character per byte.
        return Of(Barcodes.Pdf417.EncodeBytes(data, options)).Keeping(System.Text.Encoding.Latin1.GetString(data));
    }

    /// <summary>
    /// Builds a PDF417 symbol whose data is the given ISO/IEC 15434 message.
    /// </summary>
    public static Barcode Pdf417(Iso15434Message message, Pdf417Options? options = null)
    {
        return Of(Barcodes.Pdf417.EncodeIso15434(message, options)).Keeping(message.ToString());
    }

    /// <summary>Builds a plain Code 128 barcode, encoding the text in Code Set B, A, or C by the shortest run it finds.</summary>
    public static Barcode Code128(string text)
    {
        return Of(Barcodes.Code128.Of(text));
    }

    /// <summary>Builds a Code 128 barcode with the GS1 FNC1 in its first position, the form a GS1 element string takes.</summary>
    public static Barcode Gs1128(Gs1ElementString data)
    {
        return Of(Barcodes.Gs1128.Of(data));
    }

    /// <summary>Builds a Code 128 GS1 barcode from a human-readable element string.</summary>
    public static Barcode Gs1128(string humanReadable)
    {
        return Of(Barcodes.Gs1128.Of(humanReadable));
    }

    /// <summary>
    /// Splits a long GS1 element string across several Code 128 symbols for the same carrier.
    /// </summary>
    /// <remarks>
    /// <paramref name="maxDataCharacters"/> is the limit on the data characters in one symbol.
    /// </remarks>
    public static IReadOnlyList<Barcode> Gs1128Split(Gs1ElementString data, int maxDataCharacters = 48)
    {
        var result = new List<Barcode>();
        // Each split symbol goes through Of in the splitter's order, and the list is returned
        // read-only.
        result.AddRange(Barcodes.Gs1128.Split(data, maxDataCharacters).Select(Of));
        return result.AsReadOnly();
    }

    /// <summary>Splits a long GS1 element string across several Code 128 symbols, passing <paramref name="leaveOut"/> to the splitter.</summary>
    public static IReadOnlyList<Barcode> Gs1128Split(Gs1ElementString data, IReadOnlyCollection<string> leaveOut, int maxDataCharacters = 48)
    {
        var result = new List<Barcode>();
        result.AddRange(Barcodes.Gs1128.Split(data, leaveOut, maxDataCharacters).Select(Of));
        return result.AsReadOnly();
    }

    /// <summary>Builds an EAN-13 barcode from 13 digits whose last one is the check digit.</summary>
    public static Barcode Ean13(string digits)
    {
        return Of(Barcodes.Ean13.Of(digits));
    }

    /// <summary>Builds an EAN-13 barcode with a two- or five-digit add-on.</summary>
    public static Barcode Ean13(string digits, string addOn)
    {
        return Of(Barcodes.Ean13.Of(digits, addOn));
    }

    /// <summary>Builds an EAN-8 barcode from 8 digits whose last one is the check digit.</summary>
    public static Barcode Ean8(string digits)
    {
        return Of(Barcodes.Ean8.Of(digits));
    }

    /// <summary>Builds a UPC-A barcode from 12 digits whose last one is the check digit.</summary>
    public static Barcode UpcA(string digits, string? addOn = null)
    {
        return Of(Barcodes.UpcA.Of(digits, addOn));
    }

    /// <summary>Builds a UPC-E barcode from 8 digits that begin with zero (number system 0) or one (number system 1), ending in the check digit.</summary>
    public static Barcode UpcE(string digits, string? addOn = null)
    {
        return Of(Barcodes.UpcE.Of(digits, addOn));
    }

    /// <summary>Builds a Code 39 barcode, optionally as full ASCII and optionally with a modulo 43 check character.</summary>
    public static Barcode Code39(string text, bool fullAscii = false, bool checkCharacter = false, int wideToNarrow = 3, bool showAsterisks = false)
    {
        return Of(Barcodes.Code39.Of(text, fullAscii, checkCharacter, wideToNarrow, showAsterisks));
    }

    /// <summary>Builds a Code 93 barcode with its two modulo 47 check characters.</summary>
    public static Barcode Code93(string text)
    {
        return Of(Barcodes.Code93.Of(text));
    }

    /// <summary>Builds a Codabar barcode between the given start and stop characters, A, B, C, or D.</summary>
    public static Barcode Codabar(string text, char start = 'A', char stop = 'B', bool checkCharacter = false, int wideToNarrow = 3)
    {
        return Of(Barcodes.Codabar.Of(text, start, stop, checkCharacter, wideToNarrow));
    }

    /// <summary>Builds an MSI/Plessey barcode with its configured check digit.</summary>
    public static Barcode MsiPlessey(string digits, MsiCheck check = MsiCheck.Mod10)
    {
        return Of(Barcodes.MsiPlessey.Of(digits, check));
    }

    /// <summary>Builds a PZN barcode, the German pharmaceutical central number.</summary>
    public static Barcode Pzn(string digits)
    {
        return Of(Barcodes.Pzn.Of(digits));
    }

    /// <summary>Builds an Interleaved 2 of 5 barcode, with an optional modulo 10 check digit and optional bearer bars.</summary>
    public static Barcode Interleaved2Of5(string digits, bool checkDigit = false, int wideToNarrow = 3, BearerBars bearers = BearerBars.None)
    {
        return Of(Barcodes.Interleaved2Of5.Of(digits, checkDigit, wideToNarrow, bearers));
    }

    /// <summary>Builds an ITF-14 shipping-container barcode from a 14-digit GTIN, with bearer bars.</summary>
    public static Barcode Itf14(string gtin, BearerBars bearers = BearerBars.Frame)
    {
        return Of(Barcodes.Itf14.Of(gtin, bearers));
    }

    /// <summary>Builds an omnidirectional GS1 DataBar from a GTIN-14.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBar(string gtin)
    {
        // The feature check runs before the licence check. When premium barcodes are not
        // supported, the call fails with the Unavailable exception whatever the licence says. Only
        // after both checks pass does the encoder run, so no premium symbol is ever built
        // unchecked. Every premium factory below repeats this order.
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBar.Omnidirectional(gtin));
    }

    /// <summary>Builds a truncated GS1 DataBar from a GTIN-14, the reduced-height form for small items.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarTruncated(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        // Same order as above: feature check, then licence, then encoding.
        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBar.Truncated(gtin));
    }

    /// <summary>Builds a stacked GS1 DataBar from a GTIN-14, two half-symbols stacked into a short squarish symbol.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarStacked(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBar.Stacked(gtin));
    }

    /// <summary>Builds an omnidirectional stacked GS1 DataBar from a GTIN-14.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarStackedOmnidirectional(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBar.StackedOmnidirectional(gtin));
    }

    /// <summary>Builds a limited GS1 DataBar from a GTIN-14, the narrow form for small items.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarLimited(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBar.Limited(gtin));
    }

    /// <summary>Builds an expanded GS1 DataBar from a GS1 element string, carrying variable-length GS1 Application Identifier data.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarExpanded(Gs1ElementString data)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBarExpanded.Of(data));
    }

    /// <summary>Builds an expanded stacked GS1 DataBar from a GS1 element string, its segments laid out in rows of <paramref name="segmentsPerRow"/>.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DataBarExpandedStacked(Gs1ElementString data, int segmentsPerRow = 4)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1DataBarExpanded.Stacked(data, segmentsPerRow));
    }

    /// <summary>Builds a MicroPDF417 symbol, the compact form of PDF417.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode MicroPdf417(string text, MicroPdf417Options? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.MicroPdf417.Encode(text, options)).Keeping(text);
    }

    /// <summary>
    /// Builds a MicroPDF417 symbol from raw bytes, carried in byte mode so the bytes come out as given.
    /// </summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode MicroPdf417Bytes(ReadOnlySpan<byte> data, MicroPdf417Options? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        // Licence checks run before encoding; the recorded text keeps one character per byte.
        return Of(Barcodes.MicroPdf417.EncodeBytes(data, options)).Keeping(System.Text.Encoding.Latin1.GetString(data));
    }

    /// <summary>Builds a GS1 Composite from a linear symbol and a two-dimensional composite component.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1Composite(Gs1CompositeLinear linear, string linearData, string compositeData, Gs1CompositeComponent component = Gs1CompositeComponent.Auto, int segmentsPerRow = 4)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Gs1Composite.Encode(linear, linearData, compositeData, component, segmentsPerRow));
    }

    /// <summary>Builds a Pharmacode, the one-track form that needs only a value from 3 to 131,070 and prints as a plain row of full-height bars.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Pharmacode(int value)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.Pharmacode.OneTrack(value));
    }

    /// <summary>Builds a two-track Pharmacode from the given value.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode PharmacodeTwoTrack(int value)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        // This symbol is built directly rather than through an Of overload. It takes Kind
        // TwoTrack, counts as not two-dimensional, carries no dimensions and records no input
        // text.
        return new Barcode(BarcodeKind.TwoTrack, "Pharmacode two-track", Barcodes.Pharmacode.TwoTrack(value));
    }

    /// <summary>Builds a Royal Mail 4-state customer code, for mail posted in the United Kingdom.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode RoyalMail(string text)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(PostalBarcodes.RoyalMail(text));
    }

    /// <summary>Builds a KIX 4-state code, the Dutch postal customer code.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Kix(string text)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(PostalBarcodes.Kix(text));
    }

    /// <summary>Builds an Intelligent Mail 4-state barcode from a 20-digit tracking code and an optional routing code.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode IntelligentMail(string tracking, string? routing = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.IntelligentMail.Encode(tracking, routing));
    }

    /// <summary>Builds a rectangular Micro QR Code from text, the two-dimensional form that fits in a wide strip too small for a square symbol.</summary>
    /// <param name="errorCorrection">How much of the code may be destroyed and still read.</param>
    /// <param name="height">The symbol's height in modules, or null to let the encoder choose.</param>
    /// <param name="width">The symbol's width in modules, or null to let the encoder choose.</param>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode RectangularMicroQrCode(
        string text,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int? height = null,
        int? width = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        // The height and width stay null unless given, and the encoder then picks the size.
        return Of(Barcodes.RectangularMicroQrCode.Encode(text, errorCorrection, height, width)).Keeping(text);
    }

    /// <summary>Builds a rectangular Micro QR Code from pre-encoded data segments, which the encoder carries as given.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode RectangularMicroQrCode(
        IEnumerable<QrSegment> segments,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        int? height = null,
        int? width = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.RectangularMicroQrCode.Encode(segments, errorCorrection, height, width));
    }

    /// <summary>Builds a DotCode symbol from text.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode DotCode(string text, DotCodeOptions? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.DotCode.Encode(text, options)).Keeping(text);
    }

    /// <summary>Builds a DotCode symbol from raw bytes, carried verbatim rather than as UTF-8 text.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode DotCodeBytes(ReadOnlySpan<byte> data, DotCodeOptions? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.DotCode.EncodeBytes(data, options)).Keeping(System.Text.Encoding.Latin1.GetString(data));
    }

    /// <summary>Builds a DotCode symbol whose data is a GS1 element string, carrying that string's element characters as written.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode Gs1DotCode(Gs1ElementString data, DotCodeOptions? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.DotCode.EncodeGs1(data, options)).Keeping(data.HumanReadable);
    }

    /// <summary>Builds an Australia Post 4-state barcode from an 8-digit DPID and optional customer information.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode AustraliaPost(string dpid, string? customerInformation = null, AustraliaPostService service = AustraliaPostService.Customer)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.AustraliaPost.Encode(dpid, customerInformation, service));
    }

    /// <summary>Builds a MaxiCode symbol from text in the given mode.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode MaxiCode(string text, MaxiCodeMode mode = MaxiCodeMode.Standard)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        return Of(Barcodes.MaxiCode.Encode(text, mode)).Keeping(text);
    }

    /// <summary>Builds a MaxiCode carrier barcode with its structured primary message.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public static Barcode MaxiCodeCarrier(string postalCode, int countryCode, int serviceClass, string data)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();

        License.Require(LicensedFeature.BarcodesPremium);
        // No input text is recorded, so Data gives null for a carrier symbol.
        return Of(Barcodes.MaxiCode.EncodeCarrier(postalCode, countryCode, serviceClass, data));
    }

    /// <summary>Wraps an encoded QR Code.</summary>
    internal static Barcode Of(QrCode code)
    {
        // A null symbol is refused here with ArgumentNullException. Letting it through would
        // surface later, when Matrix throws InvalidOperationException for an unknown symbol.
        ArgumentNullException.ThrowIfNull(code);
        return new Barcode(BarcodeKind.QrCode, "QR Code", code);
    }

    /// <summary>Wraps an encoded Micro QR Code.</summary>
    internal static Barcode Of(MicroQrCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return new Barcode(BarcodeKind.MicroQrCode, "Micro QR Code", code);
    }

    /// <summary>Wraps an encoded rectangular Micro QR Code.</summary>
    internal static Barcode Of(RectangularMicroQrCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return new Barcode(BarcodeKind.RectangularMicroQrCode, "rMQR", code);
    }

    /// <summary>Wraps an encoded MaxiCode symbol.</summary>
    internal static Barcode Of(MaxiCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return new Barcode(BarcodeKind.MaxiCode, "MaxiCode", code);
    }

    /// <summary>Wraps an encoded DotCode symbol.</summary>
    internal static Barcode Of(DotCode code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return new Barcode(BarcodeKind.DotCode, "DotCode", code);
    }

    /// <summary>Wraps an encoded DataMatrix symbol.</summary>
    internal static Barcode Of(DataMatrix symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return new Barcode(BarcodeKind.DataMatrix, "DataMatrix", symbol);
    }

    /// <summary>Wraps an encoded Aztec symbol.</summary>
    internal static Barcode Of(Aztec symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return new Barcode(BarcodeKind.Aztec, "Aztec Code", symbol);
    }

    /// <summary>Wraps an encoded PDF417 symbol.</summary>
    internal static Barcode Of(Pdf417 symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return new Barcode(BarcodeKind.Pdf417, "PDF417", symbol);
    }

    /// <summary>Wraps an encoded MicroPDF417 symbol.</summary>
    internal static Barcode Of(MicroPdf417 symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return new Barcode(BarcodeKind.MicroPdf417, "MicroPDF417", symbol);
    }

    /// <summary>Wraps an encoded linear barcode.</summary>
    internal static Barcode Of(LinearBarcode barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        // The linear symbol's own dimensions are copied in, so Barcode.Dimensions matches the
        // table the bars were built with. No data is recorded, because Text already comes from the
        // symbol.
        return new Barcode(BarcodeKind.Linear, barcode.Symbology, barcode, barcode.Dimensions);
    }

    /// <summary>Wraps an encoded stacked barcode.</summary>
    internal static Barcode Of(StackedBarcode barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        // A stacked symbol records no dimensions; WithDimensions refuses any table for it, so
        // SizeAt always throws on one.
        return new Barcode(BarcodeKind.Stacked, barcode.Symbology, barcode);
    }

    /// <summary>Wraps an encoded four-state barcode.</summary>
    internal static Barcode Of(FourStateBarcode barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);
        return new Barcode(BarcodeKind.FourState, barcode.Symbology, barcode);
    }

    /// <summary>Turns a linear barcode's bars into a one-row module matrix.</summary>
    private static ModuleMatrix LinearMatrix(LinearBarcode linear)
    {
        // This builds one row of linear.Width modules, copying each bar module into row 0. Matrix
        // calls this on every access for a linear symbol, so each read makes a new matrix.
        var matrix = new ModuleMatrix(linear.Width, 1);
        var modules = linear.Modules;
        for (int x = 0; x < modules.Length; x++)
            matrix[x, 0] = modules[x];
        return matrix;
    }
}

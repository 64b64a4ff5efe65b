/*
 * Renders template barcode elements into PDF content. Linear kinds are chosen from a kind string,
 * while DataMatrix, QR, PDF417, Aztec, GS1, ISO/IEC 15434 and HIBC data are encoded first, then
 * handed to BarcodeContent with a size, a caption, an alignment, a colour and print settings.
 * Print settings come from a printer-resolution attribute, else from a printer named on the
 * wrapping page or on the template root, looked up through TemplatePrinters. Named dimensions fix
 * or fit the module width to the printer, and a printer-fit warning is attached only where the
 * template states something explicitly. Every attribute read goes through the Scope passed along.
 */
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Graphics;
using System.Globalization;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer {
    /// <summary>
    /// Picks the encoder by kind, and any unlisted kind falls through to Code128. The check flag
    /// reaches only code39, itf and codabar. A null bearers value gives itf the enum's default but
    /// gives itf14 a frame, and msi takes Mod10 check digits unless check-digits says otherwise.
    /// </summary>
    private Barcodes.LinearBarcode LinearSymbol(string kind, string value, CElement e, Scope s, bool check, BearerBars? bearers) =>
        kind switch {
            "ean13" => Ean13.Of(value),
            "ean8" => Ean8.Of(value),
            "code39" => Code39.Of(value, Bool(e, "full-ascii", s) ?? false, checkCharacter: check),
            "pzn" => Pzn.Of(value),
            "itf" => Interleaved2Of5.Of(value, checkDigit: check, bearers: bearers.GetValueOrDefault()),
            "itf14" => Itf14.Of(value, bearers ?? BearerBars.Frame),
            "code93" => Code93.Of(value),
            "codabar" => Codabar.Of(value, checkCharacter: check),
            "msi" => MsiPlessey.Of(value, (Value(e, "check-digits", s) as MsiCheck?) ?? MsiCheck.Mod10),
            _ => Code128.Of(value),
        };

    /// <summary>
    /// Dimensions whose MinimumHeight is zero belong to matrix kinds and are rejected here. A parse
    /// result of null is still passed to WithDimensions.
    /// </summary>
    private void LinearBarcode(IContent c, CElement e, Scope s, Barcodes.LinearBarcode barcode) {
        if (Value(e, "dimensions", s) is string dims) {
            var dim = AxtValues.BarcodeDimensions(dims);
            if (dim is not null && dim.MinimumHeight == 0)
                throw new FormatException($"the dimensions {dims} are for DataMatrix kinds; a linear barcode takes retail-pos, retail-pos-ean8, retail-distribution, distribution-itf14, logistics or none.");
            barcode = barcode.WithDimensions(dim);
        }
        // A named printer is looked up only when no printer-resolution attribute is given, so an
        // explicit resolution also skips the unknown-printer failure. In that case the bar width
        // reduction comes only from its own attribute.
        int? printerResolution = Int(e, "printer-resolution", s);
        var named = printerResolution is null ? Printer(e, s) : null;
        var print = new BarcodePrintSettings {
            Resolution = printerResolution ?? named?.Resolution,
            BarWidthReduction = e["bar-width-reduction"] is not null ? Length(e, "bar-width-reduction", s) ?? 0 : named?.BarWidthReduction ?? 0,
            SizeCheck = Value(e, "size-check", s) as BarcodeSizeCheck? ?? default,
        };
        // An explicit module width is used as is. Otherwise it is fitted from the dimensions and
        // resolution, and it stays null when either is missing.
        double? module = Length(e, "module-width", s);
        double? fit = module ?? FittedModule(barcode.Dimensions, print.Resolution);
        // The warning is judged against the explicit module only, not the fitted one, so a fitted
        // module is checked at the dimensions' target width.
        print = print with { PrinterWarning = PrinterFitWarning(e, s, barcode.Dimensions, print.Resolution, module, matrix: false) };
        Barcodes.BarcodeContent.Barcode(c, barcode, Length(e, "height", s), fit,
            Bool(e, "show-text", s) ?? true, Value(e, "align", s) as Align?, Color(e, "color", s), print);
    }

    // The printer-fit warning: only where a printer, a kind, dimensions or a module size was given explicitly.
    private string? PrinterFitWarning(CElement e, Scope s, Barcodes.BarcodeDimensions? dimensions, int? resolution, double? module, bool matrix) {
        // No warning without dimensions or a resolution, for a resolution outside 72 to 4800 dpi,
        // or for a matrix sized by size alone, whose module is derived rather than chosen.
        if (dimensions is null || resolution is null || resolution is < 72 or > 4800 || (matrix && module is null && e["size"] is not null))
            return null;
        // Without a printer-resolution attribute, the printer counts as unstated when neither the
        // page nor the root names one. If nothing else (kind, dimensions, module width, or size
        // for a matrix) is stated either, no warning is given.
        if ((e["printer-resolution"] is null
                ? (e.PrinterPage is null || e.PrinterPage["printer"].Missing()) && _template.Root["printer"].Missing()
                : e["printer-resolution"].Missing())
            && e["kind"].Missing() && e["dimensions"].Missing() && e["module-width"].Missing() && (!matrix || e["size"].Missing()))
            return null;
        string kind = Value(e, "kind", s) as string ?? "code128";
        // HIBC data reaches LinearBarcode with the element's kind still set to hibc, and it never
        // gets a fit warning.
        if (kind == "hibc")
            return null;
        string rule = TemplatePrinters.RuleName(kind, dimensions!);
        // Fit receives the dimensions' minimum and maximum and either the explicit module or the
        // target. Only its warning is used here.
        var (named, used, contact, warning) = TemplatePrinters.Fit(rule, resolution.Value, dimensions!.MinimumModuleWidth, module ?? dimensions.TargetModuleWidth, dimensions.MaximumModuleWidth);
        return warning;
    }

    // A printer named on the page wrapping the element, else on the template root. An empty name on the page falls back to the root's.
    private BarcodePrintSettings? Printer(CElement e, Scope s) {
        // The page's name is tried first. An unknown name there throws rather than falling back to
        // the root.
        var page = e.PrinterPage;
        var name = page is not null ? PrinterName(page, s) : null;
        if (name is not null)
            return FindPrinter(page!, name);
        var root = PrinterName(_template.Root, s);
        return root is null ? null : FindPrinter(_template.Root, root);
    }

    private string? PrinterName(CElement host, Scope s) {
        object? value;
        if (host["printer"] is null || (value = Value(host, "printer", s)) is null)
            return null;
        // The value is converted with the invariant culture and trimmed, so a blank name becomes
        // null and lets Printer fall back.
        string name = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// An unknown name fails with AXT0160, reported at the host's printer attribute.
    /// </summary>
    private BarcodePrintSettings FindPrinter(CElement host, string name) =>
        TemplatePrinters.TryFind(_state.Options.Elements, name, out var printer)
            ? printer!
            : throw Fail(host["printer"].Pos, "AXT0160", TemplatePrinters.Unknown(name), null);

    // Only for a resolution from 72 to 4800 dpi.
    private static double? FittedModule(BarcodeDimensions? dimensions, int? resolution) {
        if (dimensions is null || resolution is null || resolution is < 72 or > 4800)
            return null;
        // The rule name is empty because only the fitted module is wanted, not a warning.
        var (_, fit, _, _) = TemplatePrinters.Fit(string.Empty, resolution.Value, dimensions.MinimumModuleWidth, dimensions.TargetModuleWidth, dimensions.MaximumModuleWidth);
        return fit;
    }

    private string BarcodeValue(CElement e, Scope s) =>
        Required(e, "value", s, "a barcode needs the value it encodes");

    private void MatrixBarcode(IContent c, CElement e, Scope s, string kind) {
        Align? align = Value(e, "align", s) as Align?;
        PdfColor? color = Color(e, "color", s);
        // Captions are off by default for matrix symbols, while LinearBarcode defaults them on.
        bool show = Bool(e, "show-text", s) ?? false;
        string caption;
        switch (kind) {
            case "gs1-datamatrix": {
                Gs1ElementString data = Gs1Data(e, s);
                // The human-readable string is passed as the symbol's data even when no caption is
                // shown.
                DataMatrixSymbol(c, e, s, DataMatrix.EncodeGs1(data, DataMatrixOptions(e, s)),
                    show ? data.HumanReadable : null, align, color, data.HumanReadable);
                break;
            }
            case "gs1-qr": {
                Gs1ElementString data = Gs1Data(e, s);
                QrSymbol(c, e, s, Barcodes.QrCode.EncodeGs1(data, QrLevel(e, s)),
                    show ? data.HumanReadable : null, align, color);
                break;
            }
            // GS1 Digital Link: a QR code carrying the URI, so a phone opens what the label identifies.
            case "gs1-digital-link": {
                Gs1ElementString data = Gs1Data(e, s);
                string? domain = Str(e, "domain", s);
                // An absent or empty domain falls back to the fixed default resolver.
                string link = domain is { Length: > 0 } ? Gs1DigitalLink.ToUri(data, domain) : Gs1DigitalLink.ToUri(data, "https://id.gs1.org");
                // The caption is the link itself.
                QrSymbol(c, e, s, Barcodes.QrCode.Encode(link, QrLevel(e, s)),
                    show ? link : null, align, color);
                break;
            }
            case "datamatrix": {
                caption = BarcodeValue(e, s);
                DataMatrixSymbol(c, e, s, DataMatrix.Encode(caption, DataMatrixOptions(e, s)),
                    show ? caption : null, align, color, caption);
                break;
            }
            case "pdf417": {
                caption = BarcodeValue(e, s);
                BarcodeContent.Pdf417(c, Pdf417.Encode(caption, Pdf417Options(e, s)), Length(e, "module-width", s),
                    show ? caption : null, align, color, Pdf417Print(e, s), caption);
                break;
            }
            case "aztec": {
                caption = BarcodeValue(e, s);
                Aztec aztec = Aztec.Encode(caption, AztecOptions(e, s));
                var print = MatrixPrint(e, s);
                // The module count is the symbol plus two. For example, a 15-module symbol with a
                // 0.5 module width gives 17 × 0.5 = 8.5, unless size is given.
                BarcodeContent.Aztec(c, aztec, MatrixSize(Length(e, "size", s), Length(e, "module-width", s), aztec.Size + 2, print),
                    show ? caption : null, align, color, print, caption);
                break;
            }
            default: {
                // Any kind not matched above is taken as an ISO/IEC 15434 message.
                Iso15434Message message = Iso15434Data(e, s);
                // The caption: a GS1 format as its element string, other formats as identifier and value pairs.
                string? messageText = show
                    ? string.Join(" ", message.Formats.SelectMany(f => f.Header == "05"
                        ? new[] { f.ToGs1().HumanReadable }
                        : f.DataElements().Select(d => $"{d.Identifier} {d.Value}")))
                    : null;
                // The symbol defaults to DataMatrix, and an unknown symbol name throws.
                string symbol = Value(e, "symbol", s) as string ?? "datamatrix";
                switch (symbol) {
                    case "pdf417":
                        BarcodeContent.Pdf417(c, Pdf417.EncodeIso15434(message, Pdf417Options(e, s)), Length(e, "module-width", s),
                            messageText, align, color, Pdf417Print(e, s), message.ToString());
                        break;
                    case "qr": QrSymbol(c, e, s, Barcodes.QrCode.Encode(message.ToString(), QrLevel(e, s)),
                        messageText, align, color); break;
                    case "datamatrix": DataMatrixSymbol(c, e, s, DataMatrix.EncodeIso15434(message, DataMatrixOptions(e, s)),
                        messageText, align, color, message.ToString()); break;
                    default: throw new FormatException("an ISO/IEC 15434 message goes in datamatrix, pdf417 or qr.");
                }
                break;
            }
        }
    }

    private void DataMatrixSymbol(IContent c, CElement e, Scope s, DataMatrix symbol, string? caption, Align? align, PdfColor? color, string? data = null) {
        // Named dimensions set the module: from the module width, else from the size over the symbol and its quiet zone, else fitted to the printer.
        double? size = Length(e, "size", s);
        double? module = Length(e, "module-width", s);
        if (Value(e, "dimensions", s) is string dims) {
            var dim = AxtValues.BarcodeDimensions(dims);
            if (dim is not null) {
                // A nonzero MinimumHeight marks linear dimensions.
                if (dim.MinimumHeight != 0)
                    throw new FormatException($"the dimensions {dims} are for linear barcodes; a DataMatrix takes healthcare, direct-part-marking or none.");
                // The quiet zone is in modules, at least one on each side.
                int quiet = Math.Max(1, dim.QuietZone);
                // The resolution order matches MatrixPrint, but here the size check comes from the
                // element instead of being fixed to Warn.
                var printerResolution = Int(e, "printer-resolution", s) ?? Printer(e, s)?.Resolution;
                BarcodePrintSettings valuePrint = new() {
                    Resolution = printerResolution,
                    SizeCheck = Value(e, "size-check", s) as BarcodeSizeCheck? ?? default,
                };
                valuePrint = valuePrint with { PrinterWarning = PrinterFitWarning(e, s, dim, valuePrint.Resolution, module, matrix: true) };
                // With size and no module width, the module is size over the symbol width plus
                // both quiet zones. For example, a 24-module symbol with quiet 1 and size 13 gives
                // 13 / 26 = 0.5.
                double? moduleFor = module ?? (size is null ? null : size / (symbol.Modules.Width + 2 * quiet));
                // Precedence is explicit module, then the size-derived module, then the module
                // fitted to the printer, which may be null.
                BarcodeContent.DataMatrix(c, symbol, dim, module ?? (size is null ? FittedModule(dim, valuePrint.Resolution) : moduleFor),
                    caption, align, color, valuePrint, data);
                return;
            }
        }
        var print = MatrixPrint(e, s);
        // Without named dimensions, a one-module margin on each side is counted, and the module
        // snaps to the printer's dots in MatrixSize.
        BarcodeContent.DataMatrix(c, symbol, MatrixSize(size, module, symbol.Modules.Width + 2, print),
            caption, align, color, print, data);
    }

    // The printer resolution from the attribute, then the page, then the template root. Null means no printer was asked about.
    private BarcodePrintSettings? MatrixPrint(CElement e, Scope s) {
        // The result always checks size with a warning and has no bar width reduction.
        if ((Int(e, "printer-resolution", s) ?? Printer(e, s)?.Resolution) is not int resolution)
            return null;
        return BarcodePrintSettings.ForPrinter(resolution, 0, BarcodeSizeCheck.Warn);
    }

    // A matrix size is in millimetres unless a module width asks otherwise; a printed symbol's module snaps to whole device dots, since a fractional module would vary across the run.
    private static double? MatrixSize(double? size, double? module, int modules, BarcodePrintSettings? print) =>
        size is not null ? size : module is null ? null : (print?.DotSize is double dot ? Math.Max(1, Math.Round(module.Value / dot)) * dot : module.Value) * modules;

    // The printer resolution for a PDF417, or null where none is given.
    private BarcodePrintSettings? Pdf417Print(CElement e, Scope s) =>
        (Int(e, "printer-resolution", s) ?? Printer(e, s)?.Resolution) is not int resolution ? null : new() { Resolution = resolution };

    private void QrSymbol(IContent c, CElement e, Scope s, Barcodes.QrCode code, string? caption, Align? align, PdfColor? color) {
        // The quiet zone is four modules on each side.
        var print = MatrixPrint(e, s);
        // MatrixSize snaps the module to whole dots of at least one. For example, with DotSize 0.1
        // and module 0.43, round(4.3) = 4 gives 0.4 per module, and a 21-module code spans 0.4 ×
        // 29 = 11.6. An explicit size is used unchanged.
        BarcodeContent.QrCode(c, code, MatrixSize(Length(e, "size", s), Length(e, "module-width", s), code.Size + 8, print),
            caption, align, color, print);
    }

    private QrErrorCorrection QrLevel(CElement e, Scope s) =>
        Value(e, "error-correction", s) is QrErrorCorrection level ? level : QrErrorCorrection.Medium;

    private Barcodes.DataMatrixOptions DataMatrixOptions(CElement e, Scope s) =>
        new() {
            Shape = Value(e, "shape", s) as DataMatrixShape? ?? default,
            AllowDmre = Bool(e, "dmre", s) ?? false,
        };

    private AztecOptions AztecOptions(CElement e, Scope s) =>
        new() {
            ErrorCorrectionPercent = Int(e, "error-correction-percent", s) ?? 23,
            Compact = Bool(e, "compact", s),
            Layers = Int(e, "layers", s),
        };

    private Pdf417Options Pdf417Options(CElement e, Scope s) =>
        new() {
            ErrorCorrectionLevel = Int(e, "error-correction-level", s),
            Columns = Int(e, "columns", s),
            Compact = Bool(e, "compact", s) ?? false,
        };

    // An ISO/IEC 15434 message from the <di> and <ai> children, its formats in the order their first child appears.
    private Iso15434Message Iso15434Data(CElement e, Scope s) {
        var dis = BarcodeItems(e, s, ElementKind.BarcodeDi);
        var ais = BarcodeItems(e, s, ElementKind.BarcodeAi);
        // A message with neither kind of child is rejected before any format is built.
        if (dis.Count == 0 && ais.Count == 0)
            throw new FormatException($"an ISO/IEC 15434 barcode needs <di> or <ai> elements inside it, one per data element.");
        var formats = new List<(int Order, Iso15434Format Format)>();
        if (dis.Count > 0) {
            // A bad identifier is a template failure, reported at its own value attribute.
            foreach (var (code, value, node, _) in dis)
                try {
                    // Each identifier is encoded alone first, so a failure points at that child's
                    // value attribute rather than at the barcode.
                    Iso15434Format.DataIdentifiers([(code, value)]);
                } catch (ArgumentException ex) {
                    throw Fail(node["value"].Pos, "AXT0310",
                        $"<di code=\"{code}\" value=\"{node["value"].Raw}\">: {ex.Message}", ex);
                }
            // All DI pairs go into one format, placed by the position of the first di.
            formats.Add((dis[0].Order, Iso15434Format.DataIdentifiers(dis.Select(i => (i.Code, i.Value)).ToArray())));
        }
        // The ai list only sets the GS1 format's position, while Gs1Data builds its content from
        // the same element.
        if (ais.Count > 0)
            formats.Add((
                ais[0].Order,
                Iso15434Format.Gs1(Gs1Data(e, s))));
        // Formats follow document order. For example, an ai at position 1 and a di at position 2
        // put the GS1 format first.
        return Iso15434Message.Of(formats.OrderBy(f => f.Order).Select(f => f.Format).ToArray());
    }

    // The <di> or <ai> children of the given kind, each with its position among both kinds.
    private List<(string Code, string Value, CElement Node, int Order)> BarcodeItems(CElement e, Scope s, ElementKind kind) {
        var result = new List<(string Code, string Value, CElement Node, int Order)>();
        int order = 0;
        foreach (var (node, childS) in Expand(e.Children, s)) {
            // Non-element nodes are skipped, and any other element inside a barcode is an error.
            if (node is not CElement item || item.Kind is not (ElementKind.BarcodeDi or ElementKind.BarcodeAi)) {
                if (node is CElement bad)
                    throw new InvalidOperationException($"a <barcode> holds <ai> and <di> elements only, not <{bad.Definition.Name}>.");
                continue;
            }
            // The counter advances for both kinds before filtering, so positions from the two
            // lists are comparable.
            order++;
            if (item.Kind != kind)
                continue;
            string code = Required(item, "code", childS, "the identifier").Trim();
            // A null value fails with AXT0310 at the value attribute, or at the item when that
            // attribute is absent.
            string value = Str(item, "value", childS) ?? throw Fail(item["value"]?.Pos ?? item.Pos, "AXT0310", $"<{item.Definition.Name} code=\"{code}\">: the value from '{item["value"]?.Raw}' is empty.", null);
            result.Add((code, value, item, order));
        }
        return result;
    }

    // HIBC data: built from the labeler, product and unit (with secondary data where given), or taken as a whole value and checked.
    private void HibcBarcode(IContent c, CElement e, Scope s) {
        string value;
        // A non-empty labeler means the data is built from its parts and the value attribute is
        // not read.
        if (Str(e, "labeler", s) is string labeler and not "") {
            string product = Required(e, "product", s, "HIBC LIC data needs the product number with the labeler");
            int? unit = Int(e, "unit", s);
            var secondary = HibcSecondaryData(e, s);
            // A missing unit is passed as 0. Secondary data switches to the concatenated form.
            value = secondary is null ? Hibc.Primary(labeler, product, unit ?? 0) : Hibc.Concatenated(labeler, product, unit ?? 0, secondary);
        } else {
            value = BarcodeValue(e, s).Trim();
            // An invalid value is parsed so that its error is reported.
            if (!Hibc.IsValid(value)) _ = Hibc.Parse(value);
        }
        Align? align = Value(e, "align", s) as Align?;
        PdfColor? color = Color(e, "color", s);
        // A caption is shown only when show-text is explicitly true.
        string? caption = Bool(e, "show-text", s) == true ? value : null;
        switch (Value(e, "symbol", s) as string ?? "code128") {
            case "datamatrix": DataMatrixSymbol(c, e, s, DataMatrix.Encode(value, DataMatrixOptions(e, s)), caption, align, color, value); break;
            case "qr": QrSymbol(c, e, s, Barcodes.QrCode.Encode(value, QrLevel(e, s)), caption, align, color); break;
            // Code39 is built without full-ASCII or a check character, whatever the element says.
            case "code39": LinearBarcode(c, e, s, Code39.Of(value)); break;
            case "code128": LinearBarcode(c, e, s, Code128.Of(value)); break;
            default: throw new FormatException("HIBC LIC data goes in code128, code39, datamatrix or qr.");
        }
    }
}

using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    /// <summary>
    /// Declares the <c>&lt;running&gt;</c> values of a table: a column read as numbers goes to the table as it is,
    /// and a value worked out per body row reads the amounts each row hands on.
    /// </summary>
    /// <returns>The values worked out per row, by name, which every body row evaluates in its own scope; null when the
    /// table has none.</returns>
    private List<(string Name, Expr Value)>? Running(ITable t, List<(CNode Node, Scope Scope)> rows)
    {
        List<(string Name, Expr Value)>? valued = null;
        foreach (var (node, scope) in rows)
        {
            if (node is not CElement { Kind: ElementKind.Running } running) continue;
            Guard(running, () =>
            {
                // The compiler has checked that exactly one of column and value is given.
                string name = Required(running, "name", scope, "a running value needs a name").Trim();
                if (running["value"]?.Expr is { } value)
                {
                    // A row's amount is looked up by name in what that row passes (see RunningAmounts).
                    if (t is not TableBuilder builder)
                        throw new InvalidOperationException($"<running name=\"{name}\" value=\"…\"> needs a table the template builds itself.");
                    builder.AddRunning(new RunningSpec(TableBuilder.CheckName(name), 0, null,
                        item => item is Dictionary<string, decimal?> amounts ? amounts.GetValueOrDefault(name) : null));
                    (valued ??= []).Add((name, value));
                }
                else
                    t.Running(name, Int(running, "column", scope) ?? 1, Str(running, "culture", scope));
            });
        }
        return valued;
    }

    /// <summary>
    /// The GS1 element string of a barcode: one <c>&lt;ai&gt;</c> child per application identifier, else its value,
    /// written as an element string or as a GS1 Digital Link URI. Every value is checked against the GS1 table.
    /// </summary>
    private Gs1ElementString Gs1Data(CElement e, Scope s)
    {
        var ais = BarcodeItems(e, s, ElementKind.BarcodeAi);
        if (ais.Count == 0)
        {
            string text = BarcodeValue(e, s).Trim();
            return text.Contains("://", StringComparison.Ordinal) ? Gs1DigitalLink.Parse(text) : Gs1ElementString.Parse(text);
        }
        // Each value is checked on its own first, so an error points at that <ai>'s value; the rules between the
        // identifiers are checked over all of them below.
        foreach (var (code, value, node, _) in ais)
        {
            try
            {
                Gs1ElementString.OfUnassociated([new Gs1Element(code, value)]);
            }
            catch (Gs1Exception ex)
            {
                throw Fail(node["value"]?.Pos ?? node.Pos, "AXT0310",
                    $"<ai code=\"{code}\" value=\"{node["value"]?.Raw}\">: {ex.Message}", ex);
            }
        }
        return Gs1ElementString.Of(ais.Select(i => new Gs1Element(i.Code, i.Value)));
    }

    /// <summary>
    /// An address block with neither a letter standard nor a width: the sender line, the recipient and the remarks
    /// one below the other, in the order the grid form places them.
    /// </summary>
    private static void RecipientBox(IContent c, string sender, string recipient, string remark, double senderSize, bool underline)
    {
        if (sender.Length > 0) c.Text(new TextSpan(sender).Underline(underline), senderSize);
        if (recipient.Length > 0) c.Text(recipient);
        if (remark.Length > 0) c.Text(remark, 8);
    }

    /// <summary>The "continued on" or "continued from" line of a story; an empty one is none.</summary>
    private static string ContinuationLine(string? line) => string.IsNullOrEmpty(line) ? null! : line;

    /// <summary>
    /// Whether a custom element is drawn for a source map, which needs it to end in a single node of its own that
    /// the map can point at.
    /// </summary>
    private bool IsNamedCustom(CElement e) => _state.SourceMap is not null && e.Definition.IsCustom;

    /// <summary>
    /// The width a column-sized drawing is fitted to in a column <paramref name="column"/> wide: its own width, else
    /// the column, no wider than its maximum or the column; null when neither a width nor a maximum asks for one.
    /// </summary>
    private static double? PictureLimit(double? width, double? maxWidth, double column)
    {
        if (width is null && maxWidth is null) return null;
        double want = width ?? column;
        if (maxWidth is { } max && want > max) want = max;
        return double.IsFinite(column) && column > 0 ? Math.Min(want, column) : want;
    }

    /// <summary>
    /// The size a drawing takes at the width <paramref name="want"/>: that width, and the height given for it, else the
    /// height that keeps the drawing's proportions; the height is null when the drawing has no width to scale by.
    /// The caller compares the height with <paramref name="maxHeight"/>.
    /// </summary>
    private static (double Width, double? Height) PictureSizesMore(double? maxHeight, double? aspectHeight, double want,
        double naturalWidth, double naturalHeight)
        => (want, aspectHeight ?? (naturalWidth > 0 ? want * naturalHeight / naturalWidth : null));

    private readonly partial record struct PictureLimits
    {
        /// <summary>Whether a limit is a share of the column, so the size is only known where the picture is laid.</summary>
        public bool NeedsColumn => WidthPercent is not null || MinWidthPercent is not null || MaxWidthPercent is not null;

        /// <summary>The height given beside a width that is a share of the column; null when the height follows the width.</summary>
        public double? AspectHeight => WidthPercent is not null ? Height : null;
    }
}

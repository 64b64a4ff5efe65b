namespace Garrarix.Pdf.Conformance;

using Garrarix.Pdf.Objects;

/// <summary>
/// The colours and <c>OPM</c> that are current while a stream runs, and
/// whether they reach the canvas: an overprinting white paints nothing.
/// </summary>
internal readonly record struct InkState(
    bool FillOverprint,
    bool StrokeOverprint,
    int Mode,
    InkColor Fill,
    InkColor Stroke)
{
    private static readonly PdfName OP = PdfName.Of("OP");
    private static readonly PdfName Op = PdfName.Of("op");
    private static readonly PdfName OPM = PdfName.Of("OPM");

    /// <summary>Black, no overprint: the initial state.</summary>
    public static readonly InkState Initial = new(false, false, 0, InkColor.Black, InkColor.Black);

    /// <summary>What a resource this analysis does not resolve leaves behind.</summary>
    public static readonly InkState Unknown = new(false, false, 0, InkColor.Unknown, InkColor.Unknown);

    /// <summary>Whether the fill paints nothing: an overprinting white fill.</summary>
    public bool FillVanishes => FillOverprint && Fill.White;

    /// <summary>Whether the stroke paints nothing.</summary>
    public bool StrokeVanishes => StrokeOverprint && Stroke.White;

    /// <summary>Whether the fill overprints in mode 1 with a CMYK colour.</summary>
    public bool FillModeOne => FillOverprint && Mode == 1 && Fill.Cmyk;

    /// <summary>Whether the stroke overprints in mode 1 with a CMYK colour.</summary>
    public bool StrokeModeOne => StrokeOverprint && Mode == 1 && Stroke.Cmyk;

    /// <summary>Applies an extended graphics state.</summary>
    public InkState With(PdfDictionary state)
    {
        // A null dictionary changes nothing.
        if (state == null)
        {
            return this;
        }
        InkState result = this;

        // 'OP' without 'op' sets both; with both, fills and strokes diverge
        if (ValidationRun.SafeResolve(state[OP]) is PdfBoolean stroke)
        {
            // If 'op' is present, even as a non-boolean, the fill keeps its previous flag instead
            // of copying 'OP'.
            result = result with
            {
                StrokeOverprint = stroke.Value,
                FillOverprint = state.ContainsKey(Op)
                    ? result.FillOverprint
                    : stroke.Value,
            };
        }
        // This runs after 'OP', so 'op' decides the fill whenever both are booleans.
        if (ValidationRun.SafeResolve(state[Op]) is PdfBoolean fill)
        {
            result = result with { FillOverprint = fill.Value };
        }

        // OPM 1 counts as mode one, any other value as mode zero
        double? mode = Cos.Number(state[OPM]);
        // An absent or non-numeric 'OPM' keeps the current mode. 1.0 gives 1, while 2 or -1 give
        // 0.
        if (mode is double m)
        {
            result = result with { Mode = m == 1 ? 1 : 0 };
        }
        return result;
    }

    /// <summary>Sets the current fill or stroke colour.</summary>
    public InkState WithColor(bool stroke, InkColor color)
        => stroke ? this with { Stroke = color } : this with { Fill = color };

    /// <summary>Sets a colour from device components.</summary>
    public InkState WithDevice(bool stroke, int components, ReadOnlySpan<double> values)
        => WithColor(stroke, new InkColor(components, components == 4, InkColor.IsWhite(components, values)));

    /// <summary>Sets a colour from operands whose meaning is the current space's.</summary>
    public InkState WithComponents(bool stroke, ReadOnlySpan<double> values)
    {
        // The colour being replaced supplies its component count and CMYK flag. Only whiteness is
        // recomputed from the operands.
        InkColor color = stroke ? Stroke : Fill;
        return WithColor(stroke, color with { White = InkColor.IsWhite(color.Components, values) });
    }
}

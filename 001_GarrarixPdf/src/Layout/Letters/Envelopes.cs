using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// The envelopes the standards name and whose window positions they publish, with the
/// envelope's length, its height, and its window measured from the bottom left corner — the
/// way the standards measure them. Which letter standard carries a given sheet decides which
/// window it is shown through; <see cref="Envelope.WindowOn"/> does the composition.
/// </summary>
public static class Envelopes
{
    /// <summary>ISO 269 DL with the window position DIN 680 gives for DL and for C6/5 window envelopes.</summary>
    public static Envelope DL { get; } = Envelope.FromMillimetres(
        "DL",
        220, 110,
        20, 15, 90, 45,
        "ISO 269 (DL 110 × 220 mm); DIN 680 (window 90 × 45 mm, 20 mm from the left, 15 mm from the bottom)");

    /// <summary>ISO 269 DL with the French window position, measured from the right.</summary>
    public static Envelope DLWindowRight { get; } = Envelope.FromMillimetres(
        "DL window right",
        220, 110,
        100, 15, 100, 45,
        "ISO 269 (DL 110 × 220 mm); French window envelope, window right (100 × 45 mm, 20 mm from the right, 15 mm from the bottom)");

    /// <summary>ISO 269 C4 with the DIN 680 window, for a flat A4 letter.</summary>
    public static Envelope C4Window { get; } = Envelope.FromMillimetres(
        "C4 window",
        229, 324,
        20, 207, 90, 45,
        "ISO 269 (C4 229 × 324 mm); window 90 × 45 mm, 20 mm from the left, as the DIN 680 window of DL and C6/5; "
        + "207 mm from the bottom: library default, the area 45–90 mm from the top of a flat A4 sheet") with
        { Fold = EnvelopeFold.Unfolded };

    /// <summary>ISO 269 C5 with the DIN 680 window, for an A4 sheet folded at 148.5 mm.</summary>
    public static Envelope C5Window { get; } = Envelope.FromMillimetres(
        "C5 window",
        229, 162,
        20, 58.5, 90, 45,
        "ISO 269 (C5 162 × 229 mm); window 90 × 45 mm, 20 mm from the left, as the DIN 680 window of DL and C6/5; "
        + "58.5 mm from the bottom: library default, the area 45–90 mm from the top of an A4 sheet folded at 148.5 mm") with
        { Fold = EnvelopeFold.Half };

    /// <summary>ISO 269 C6 with the DIN 680 window, for a folded A5 letter.</summary>
    public static Envelope C6Window { get; } = Envelope.FromMillimetres(
        "C6 window",
        162, 114,
        20, 15, 90, 45,
        "ISO 269 (C6 114 × 162 mm); window 90 × 45 mm, 20 mm from the left, 15 mm from the bottom, "
        + "as the DIN 680 window of DL and C6/5; A5 folded at 105 mm") with
        { Fold = EnvelopeFold.Half };

    /// <summary>ISO 269 C6/5 with the DIN 680 window on the left.</summary>
    public static Envelope C65Left { get; } = Envelope.FromMillimetres(
        "C6/5 window left",
        229, 114,
        20, 15, 90, 45,
        "ISO 269 (C6/C5 114 × 229 mm); DIN 680 (window 90 × 45 mm, 20 mm from the left, 15 mm from the bottom)");

    /// <summary>ISO 269 C6/5 with the Swiss Post window position, measured from the right.</summary>
    public static Envelope C65Right { get; } = Envelope.FromMillimetres(
        "C5/6 window right",
        229, 114,
        114, 15, 100, 45,
        "ISO 269 (C6/C5 114 × 229 mm); Swiss Post window envelope, window right "
        + "(100 × 45 mm, 15 mm from the right, 15 mm from the bottom)");

    /// <summary>The US #10 commercial envelope with its standard window position.</summary>
    public static Envelope Us10 { get; } = new(
        "US #10",
        Units.In(9.5), Units.In(4.125),
        PdfRectangle.FromSize(Units.In(0.875), Units.In(0.5), Units.In(4.5), Units.In(1.125)),
        "US #10 commercial envelope (4 1/8 × 9 1/2 in) with the standard window position: "
        + "1 1/8 × 4 1/2 in, 7/8 in from the left, 1/2 in from the bottom");

    /// <summary>
    /// The ready-made 長形3号 window envelope, used on its side: the address window is on the
    /// left and the top end becomes the right end, so the flap is on the right. The window
    /// position follows the common layout of ready-made envelopes, within the area
    /// JIS S 5502 6.5 d allows.
    /// </summary>
    public static Envelope Naga3Window { get; } = Envelope.FromMillimetres(
        "Naga 3 window",
        235, 120,
        24, 63, 90, 45,
        "JIS S 5502:2014 (長形3号 120 × 235 mm; 6.5 c: address window 45 × 90 mm; 6.5 a and Figure 5: used on its "
        + "side, address window on the left, the top end becomes the right end); window 24 mm from the left and "
        + "12 mm from the top: common layout of ready-made 長形3号 window envelopes, at the edge of the area "
        + "JIS S 5502 6.5 d allows") with
        { Opening = EnvelopeOpening.Right };

    /// <summary>Every envelope above, for documents that ask for one by name.</summary>
    public static IReadOnlyList<Envelope> All { get; } =
    [
        DL,
        DLWindowRight,
        C65Left,
        C65Right,
        C4Window,
        C5Window,
        C6Window,
        Us10,
        Naga3Window,
    ];
}

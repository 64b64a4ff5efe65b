using System.Linq;
using Garrarix.Pdf.Graphics;
namespace Garrarix.Pdf.Layout.Letters;
/// <summary>The registration marks an OMR reader reads a letter by.</summary>
/// <remarks>
/// The marks are short horizontal strips at one edge of the sheet, one per
/// position: a control mark, a mark on the last sheet of the job, the sheet's
/// sequence bits, an optional parity mark and an optional closing mark.  Under
/// a duplex layout only the odd pages, the fronts of the sheets, carry them.
/// </remarks>
public sealed record OmrMarks {
    /// <summary>The most sequence bits the layout allows.</summary>
    public const int MaxSequenceBits = 4;

    /// <summary>Gets the layout with a pitch of one sixth of an inch.</summary>
    public static OmrMarks SixthInch => Default;

    /// <summary>Gets or sets the edge the marks are drawn at.</summary>
    public OmrEdge Edge {
        get;
        init {
            // IsDefined rejects integers cast to the enum that name no member. An edge that is
            // never set keeps its default and skips this check.
            if (!Enum.IsDefined(value)) {
                throw new ArgumentOutOfRangeException(nameof(Edge), value, "Unknown edge.");
            }
            field = value;
        }
    }

    /// <summary>Gets or sets the distance of the outer end of the strips from the edge.</summary>
    public double Inset {
        get;
        init => field = NotNegative(value, nameof(Inset));
    } = Units.Mm(5);

    /// <summary>Gets or sets how far the uppermost strips start below the top of the sheet.</summary>
    public double Top {
        get;
        init => field = NotNegative(value, nameof(Top));
    } = Units.Mm(20);

    /// <summary>Gets or sets the spacing between neighbouring strips.</summary>
    public double Pitch {
        get;
        // 12 pt is one sixth of an inch at 72 pt per inch, the spacing SixthInch names. EighthInch
        // sets 9, one eighth of an inch.
        init => field = Positive(value, nameof(Pitch));
    } = 12;

    /// <summary>Gets or sets the length of each mark.</summary>
    public double Length {
        get;
        init => field = Positive(value, nameof(Length));
    } = Units.Mm(10);

    /// <summary>Gets or sets the width of the marks.</summary>
    public double LineWidth {
        get;
        init => field = Positive(value, nameof(LineWidth));
    } = Units.Mm(0.4);

    /// <summary>Gets or sets the number of sequence bits the marks carry.</summary>
    public int SequenceBits {
        get;
        init {
            // Four bits let the sequence count 16 sheets before it repeats.
            if (value is < 0 or > MaxSequenceBits) {
                throw new ArgumentOutOfRangeException(nameof(SequenceBits), value, $"The number of sequence marks is 0 to {MaxSequenceBits}.");
            }
            field = value;
        }
    }

    /// <summary>Gets or sets the parity mark.</summary>
    public OmrParity Parity {
        get;
        init {
            if (!Enum.IsDefined(value)) {
                throw new ArgumentOutOfRangeException(nameof(Parity), value, "Unknown parity.");
            }
            field = value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether a closing mark below the sequence
    /// and parity marks marks the end of the data.
    /// </summary>
    public bool ClosingMark { get; init; }

    /// <summary>
    /// Gets or sets a value indicating whether two pages share a sheet.
    /// </summary>
    public bool Duplex { get; init; }

    /// <summary>Gets or sets the visibility of the marks.</summary>
    public Visibility Visibility {
        get;
        init {
            if (!Enum.IsDefined(value)) {
                throw new ArgumentOutOfRangeException(nameof(Visibility), value, "Unknown visibility.");
            }
            field = value;
        }
    }

    /// <summary>Gets the number of positions the marks occupy, reaching below the top strip.</summary>
    public int Positions =>
        2                                      // the control mark and the last-sheet mark
            + SequenceBits
            + (Parity == OmrParity.None ? 0 : 1)
            + (ClosingMark ? 1 : 0);

    /// <summary>Returns the height of one of the marks' positions from the top.</summary>
    /// <param name="position">The mark -- 0 is the control mark.</param>
    /// <returns>The height of the specified mark from the top.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="position" /> is out of range.</exception>
    public double PositionTop(int position) {
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(position, Positions);
        // Offsets run top-down from the sheet's top: with a 12 pt pitch, position 3 starts 36 pt
        // below Top.
        return Top + (position * Pitch);
    }

    /// <summary>
    /// Returns which of the marks a sheet carries, starting with the control mark,
    /// which is always set, and the last-sheet mark, then the sequence bits, the
    /// parity and the closing mark.
    /// </summary>
    /// <param name="sheet">The job's sheet, 1 based.</param>
    /// <param name="lastSheet">A value indicating whether it is the last of them.</param>
    /// <returns>The marks to draw, in position order.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sheet" /> is less than 1.</exception>
    public IReadOnlyList<bool> MarksFor(int sheet, bool lastSheet) {
        ArgumentOutOfRangeException.ThrowIfLessThan(sheet, 1);

        var marks = new bool[Positions];
        var i = 0;
        marks[i++] = true; // the control mark, at the top
        marks[i++] = lastSheet;

        // The sequence wraps at 2^SequenceBits: with 3 bits, sheet 9 carries 1 and sheet 8 carries
        // none. With no bits every sheet reduces to 0 and the loop is skipped.
        var sequence = sheet % (1 << SequenceBits);
        for (var bit = 0; bit < SequenceBits; bit++) {
            // Bit 0 takes the position right after the last-sheet mark. With 3 bits, sheet 6 (110)
            // sets positions 3 and 4 only.
            marks[i++] = (sequence & (1 << bit)) != 0;
        }

        if (Parity != OmrParity.None) {
            // The count runs before the closing mark is set, so only the control, last-sheet and
            // sequence marks are counted. Example: the control mark plus sheet 6 with 3 bits gives
            // 3 ones, so even parity sets the mark and makes 4. Any parity other than None and
            // Even takes the odd branch.
            var set = marks.Count(static m => m);
            // Ones count. Even parity sets the mark when the count of ones is odd.
            marks[i++] = Parity == OmrParity.Even ? (set & 1) == 1 : (set & 1) == 0;
        }

        if (ClosingMark) {
            // The closing mark always takes the last position, so i needs no further step.
            marks[i] = true;
        }

        return marks;
    }

    /// <summary>Gets the sheet a page -- 1 based -- belongs to, and whether it is its last page.</summary>
    /// <param name="page">The document's page, 1 based.</param>
    /// <param name="count">The number of pages in the document.</param>
    /// <param name="duplex">A value indicating whether two pages share a sheet.</param>
    /// <returns>The sheet, which is 1 based, and whether it is the last of them; or <see langword="null" /> if the page carries no marks of its own.</returns>
    internal static (int Sheet, bool LastSheet)? SheetOf(int page, int count, bool duplex) {
        // Under duplex the test goes by page number alone, so page 2 yields null whatever the
        // count.
        if (duplex && (page & 1) == 0) {
            return null; // an even page is the reverse of the sheet the page before it opens
        }

        // Under duplex, page 5 lies on sheet 3. With 5 or 6 pages there are 3 sheets, so it is the
        // last.
        var sheet = duplex ? (page + 1) / 2 : page;
        var sheets = duplex ? (count + 1) / 2 : count;
        return (sheet, sheet == sheets);
    }

    /// <summary>
    /// The duplex argument decides here, not the Duplex property. Top is the page's upper y in
    /// bottom-up coordinates, so the marks run downwards from it.
    /// </summary>
    internal void Draw(PdfCanvas canvas, double left, double top, double width, int page, int count, bool duplex) {
        var sheet = SheetOf(page, count, duplex);
        if (sheet is not { } s) {
            return;
        }

        var marks = MarksFor(s.Sheet, s.LastSheet);
        double x0, x1;
        // Any edge other than Right falls to the left-hand branch. At left 0 with a width of 600,
        // an inset of 10 and a length of 30, a right-edge strip runs from x 560 to 590.
        if (Edge == OmrEdge.Right) {
            x0 = left + width - Inset - Length;
            x1 = left + width - Inset;
        } else {
            x0 = left + Inset;
            x1 = left + Inset + Length;
        }

        // Artifact marked content keeps the marks out of the document's logical structure. The
        // saved state keeps the colour, width and cap from leaking into later drawing, and the
        // butt cap ends each strip exactly at x0 and x1.
        _ = canvas.BeginMarkedContent("Artifact").SaveState()
            .SetStrokeColor(DeviceGray.Black)
            .SetLineWidth(LineWidth)
            .SetLineCap(PdfLineCap.Butt);
        // All strips form one path that is stroked once. The control mark is always set, so the
        // path is never empty.
        for (var i = 0; i < marks.Count; i++) {
            if (!marks[i]) {
                continue;
            }
            var y = top - PositionTop(i);
            _ = canvas.MoveTo(x0, y).LineTo(x1, y);
        }
        _ = canvas.Stroke().RestoreState().EndMarkedContent();
    }

    private static double NotNegative(double value, string name) {
        if (!double.IsFinite(value) || value < 0) {
            throw new ArgumentOutOfRangeException(name, value, "The value is a finite length of 0 or more.");
        }
        return value;
    }

    private static double Positive(double value, string name) {
        if (!double.IsFinite(value) || value <= 0) {
            throw new ArgumentOutOfRangeException(name, value, "The value is a finite length greater than 0.");
        }
        return value;
    }

    /// <summary>Gets the default layout.</summary>
    public static OmrMarks Default { get; } = new();

    /// <summary>Gets the layout with a pitch of one eighth of an inch.</summary>
    public static OmrMarks EighthInch { get; } = new() { Pitch = 9 };
}

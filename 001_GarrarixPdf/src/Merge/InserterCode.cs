using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace Garrarix.Pdf.Merge;

/// <summary>The inserter code: one data matrix symbol carrying the job id, the set number and the sheet number, telling the
/// inserting machine which set a sheet belongs to and which sheet of it has been fed in. Both numbers are printed zero
/// filled to a fixed width, so their positions are the same on every sheet of a job.</summary>
/// <remarks>Every measured value is a length in printer points, and unspecified they come from
/// <see cref="Templates.InserterSymbol"/>. A different format is built by setting exactly what differs.</remarks>
public sealed record InserterCode : ISheetCode
{
    /// <summary>The most digits of a set number an inserter format carries.</summary>
    public const int MaxSetDigits = 9;

    /// <summary>The most digits of a sheet number an inserter format carries.</summary>
    public const int MaxSheetDigits = 4;

    /// <summary>Which of the four sheet edges the symbol reads from.</summary>
    public OmrEdge Edge
    {
        get;
        init
        {
            // Enum.IsDefined turns away integers cast to the enum that name no member. An edge
            // that is never set is never checked and keeps the enum's zero value.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Edge), value, "Unknown edge.");
            }

            // The backing field is assigned only after the check, so a rejected value is never
            // stored.
            field = value;
        }
    }

    /// <summary>How far the symbol sits in from the sheet's edge; a finite length of 0 or more.</summary>
    public double Inset { get; init => field = NotNegative(value, nameof(Inset)); } = Templates.InserterSymbol.DefaultInset;

    /// <summary>How far the symbol sits down from the sheet's top; a finite length of 0 or more.</summary>
    public double Top { get; init => field = NotNegative(value, nameof(Top)); } = Templates.InserterSymbol.DefaultTop;

    /// <summary>The module's side, in printer points. A finite length greater than 0 is accepted.</summary>
    public double ModuleSize
    {
        get;
        init
        {
            // The negated comparison also catches NaN, so NaN, infinities, 0 and negatives all
            // fail here.
            if (!double.IsFinite(value) || !(value > 0d))
            {
                throw new ArgumentOutOfRangeException(nameof(ModuleSize), value,
                    "The module size is a finite length greater than 0.");
            }

            field = value;
        }
    } = Templates.InserterSymbol.DefaultModuleSize;

    /// <summary>The symbol's shape.</summary>
    public DataMatrixShape Shape
    {
        get;
        init
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Shape), value, "Unknown shape.");
            }

            field = value;
        }
    }

    /// <summary>The job identifier, 1 to <c>8</c> digits.</summary>
    public string JobId
    {
        get;
        init
        {
            if (!Templates.InserterSymbol.IsJobId(value))
            {
                throw new ArgumentException("The job id is 1 to 8 digits.", nameof(JobId));
            }

            field = value;
        }
    }

    /// <summary>How many digits the set number is printed with, zero filled; <c>1</c> to <see cref="MaxSetDigits"/>.
    /// <c>6</c> default.</summary>
    public int SetDigits
    {
        get;
        init
        {
            // The width fixes the text's length. With 6 set digits and 2 sheet digits, set 42 and
            // sheet 3 are printed as 000042 and 03.
            if (value < 1 || value > MaxSetDigits)
            {
                throw new ArgumentOutOfRangeException(nameof(SetDigits), value,
                    $"The set number has 1 to {MaxSetDigits} digits.");
            }

            field = value;
        }
    } = 6;

    /// <summary>How many digits the sheet number is printed with, zero filled; <c>1</c> to <see cref="MaxSheetDigits"/> -
    /// two by default.</summary>
    public int SheetDigits
    {
        get;
        init
        {
            if (value < 1 || value > MaxSheetDigits)
            {
                throw new ArgumentOutOfRangeException(nameof(SheetDigits), value,
                    $"The sheet number has 1 to {MaxSheetDigits} digits.");
            }

            field = value;
        }
    } = 2;

    /// <summary>Whether the symbol is printed for duplex sheets.</summary>
    public bool Duplex { get; init; }

    /// <summary>Which pages carry the symbol.</summary>
    public Visibility Visibility
    {
        get;
        init
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Visibility), value, "Unknown visibility.");
            }

            field = value;
        }
    }

    /// <summary>The code text of a sheet, for a readable mirror. The machine reads the symbol and does not parse this.</summary>
    public string TextFor(int set, int sheet, int sheets)
        => Symbol.TextFor(set, sheet, sheets);

    /// <summary>
    /// The interface reads these same validated values under its own names.
    /// </summary>
    Visibility ISheetCode.Shows => Visibility;

    bool ISheetCode.PrintsDuplex => Duplex;

    OmrEdge ISheetCode.SheetEdge => Edge;

    /// <summary>
    /// A new template is built on each use from the current values, so a copy made with `with`
    /// draws and measures with its own settings. Nothing is cached between calls.
    /// </summary>
    private Templates.InserterSymbol Symbol => new(
        Edge, Inset, Top, ModuleSize, Shape, JobId, SetDigits, SheetDigits, Duplex, Visibility);

    (double Left, double Top, double Width, double Height) ISheetCode.Area()
        => ((ISheetCode)Symbol).Area();

    /// <summary>
    /// This and the internal Draw go through the same template, so a sheet drawn either way gets
    /// the same symbol.
    /// </summary>
    void ISheetCode.Draw(PdfCanvas canvas, PdfRectangle sheetBox, int set, int page, int count, bool duplex)
        => Symbol.Draw(canvas, sheetBox, set, page, count, duplex);

    /// <summary>Draws the symbol on a sheet.</summary>
    internal void Draw(PdfCanvas canvas, PdfRectangle sheetBox, int set, int page, int count, bool duplex)
        => Symbol.Draw(canvas, sheetBox, set, page, count, duplex);

    /// <summary>
    /// Inset and Top share this check. A value of 0 is accepted, so the symbol may sit right at the
    /// edge or the top.
    /// </summary>
    private static double NotNegative(double value, string name)
    {
        if (!double.IsFinite(value) || !(value >= 0d))
        {
            throw new ArgumentOutOfRangeException(name, value, "The value is a finite length of 0 or more.");
        }

        return value;
    }

    /// <summary>The standard inserter symbol, built from the template's defaults.</summary>
    public static InserterCode Default { get; } = new();

    /// <summary>A rectangular inserter symbol, with the template's rectangular inset and module size.</summary>
    public static InserterCode Rectangular { get; } = new()
    {
        Shape = DataMatrixShape.Rectangle,
        Inset = Templates.InserterSymbol.RectangularInset,
        ModuleSize = Templates.InserterSymbol.RectangularModuleSize
    };
}

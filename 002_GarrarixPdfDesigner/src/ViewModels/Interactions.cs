using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>One vertical guide along a table, in PDF points.</summary>
/// <param name="X">The guide's X position.</param>
/// <param name="Top">Where the guide starts.</param>
/// <param name="Bottom">Where the guide ends.</param>
/// <param name="Active">Whether this guide is being dragged now.</param>
public sealed record ColumnGuide(double X, double Top, double Bottom, bool Active);

/// <summary>Table columns that can be resized on the canvas.</summary>
/// <param name="Table">The table being edited.</param>
/// <param name="Box">Its place on its page, in PDF points.</param>
/// <param name="Widths">The column widths, in PDF points.</param>
/// <remarks>A drag moves the border between two columns. <see cref="MinWidth"/> keeps either
/// column from becoming too narrow to be useful.</remarks>
public sealed record TableColumns(SourcePosition Table, PageBox Box, IReadOnlyList<double> Widths)
{
    /// <summary>Narrowest a column may be dragged to, in PDF points (5 mm).</summary>
    public const double MinWidth = 14.173228346456694;

    /// <summary>The borders between the columns, from left to right, in PDF points.</summary>
    /// <returns>One fewer than the table has columns.</returns>
    public IReadOnlyList<double> Borders
    {
        get
        {
            List<double> borders = new();
            double x = Box.X;
            // With zero or one column the loop never runs and there are no borders.
            for (int c = 0; c < Widths.Count - 1; c++)
            {
                // Each border is a running sum from the table's left edge. With X = 50 and widths
                // 100, 80 and 60, the borders are 150 and 230.
                x += Widths[c];
                borders.Add(x);
            }

            return borders;
        }
    }

    /// <summary>The widths that moving border <paramref name="border" /> gives.</summary>
    /// <param name="border">The border's index, as <see cref="BorderAt" /> reports it.</param>
    /// <param name="delta">How far to move it, in PDF points; positive moves it right.</param>
    /// <returns>The widths, unchanged when the border is not there.</returns>
    /// <remarks>The two columns share their combined width, so the table is as wide as it
    /// was, and neither may fall below <see cref="MinWidth" /> (or half their width for a
    /// very narrow table).</remarks>
    public IReadOnlyList<double> Moved(int border, double delta)
    {
        // Working on a copy leaves Widths untouched, and every path returns a new array.
        double[] widths = Widths.ToArray();
        // A border needs a column on each side, so a negative index or one at or past the last
        // column changes nothing.
        if (border < 0 || border + 1 >= widths.Length)
        {
            return widths;
        }

        double sum = widths[border] + widths[border + 1];
        // The floor is capped at half the pair's width so that floor never exceeds sum - floor and
        // the clamp range never inverts. For a pair of 10 and 8, the sum is 18 and the floor is 9,
        // so both become 9 whatever the delta.
        double floor = Math.Min(MinWidth, sum / 2.0);
        // For example, widths of 100 and 50 with a delta of -120 clamp the left column to 14.17
        // and leave 135.83 for the right one.
        widths[border] = Math.Clamp(widths[border] + delta, floor, sum - floor);
        // The right width comes from the sum rather than its own delta, so the pair's total, and
        // with it the table's width, stays as it was.
        widths[border + 1] = sum - widths[border];
        return widths;
    }

    /// <summary>The border, if any, under a PDF-point position.</summary>
    /// <param name="x">X in PDF points.</param>
    /// <param name="y">Y in PDF points.</param>
    /// <param name="tolerance">How close to a border, in PDF points.</param>
    /// <returns>The border's index (the one left of the next column), or <c>null</c> when
    /// there is none there.</returns>
    public int? BorderAt(double x, double y, double tolerance)
    {
        // The top and bottom edges count as inside the table.
        if (y < Box.Y || y > Box.Y + Box.Height)
        {
            return null;
        }

        IReadOnlyList<double> borders = Borders;
        for (int i = 0; i < borders.Count; i++)
        {
            // When two borders are within twice the tolerance of each other, the leftmost match
            // wins.
            if (Math.Abs(x - borders[i]) <= tolerance)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>The vertical guides for the table, in PDF points.</summary>
    /// <param name="widths">The column widths to draw; pass a dragging column's own.</param>
    /// <param name="active">The border index being dragged, or <c>-1</c>.</param>
    /// <returns>One per border, leftmost first.</returns>
    public IReadOnlyList<ColumnGuide> Guides(IReadOnlyList<double> widths, int active)
    {
        ArgumentNullException.ThrowIfNull(widths);
        List<ColumnGuide> guides = new();
        double x = Box.X;
        // This repeats the sum in Borders but over the widths passed in, so a drag preview can be
        // drawn before it is committed.
        for (int c = 0; c < widths.Count - 1; c++)
        {
            x += widths[c];
            // An active value of -1 matches no index, so no guide is marked.
            guides.Add(new ColumnGuide(x, Box.Y, Box.Y + Box.Height, c == active));
        }

        return guides;
    }
}

/// <summary>One toast: its text, its kind and an optional action.</summary>
public sealed class ToastItem
{
    public ToastItem(ToastKind kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public ToastKind Kind { get; }

    public string Text { get; }

    /// <summary>Whether this toast reports a rejection.</summary>
    public bool IsError => Kind == ToastKind.Error;

    /// <summary>Whether this toast reports success.</summary>
    public bool IsSuccess => Kind == ToastKind.Success;

    /// <summary>Whether this toast reports information.</summary>
    public bool IsInfo => Kind == ToastKind.Info;

    /// <summary>The button's label, or <c>null</c> for a toast without one.</summary>
    public string? ActionText { get; init; }

    /// <summary>The button's command, or <c>null</c> for a toast without one.</summary>
    public System.Windows.Input.ICommand? Action { get; init; }

    /// <summary>Whether this toast offers an action.</summary>
    /// <returns>True when both the label and the command are set.</returns>
    public bool HasAction => Action is not null && !string.IsNullOrEmpty(ActionText);
}

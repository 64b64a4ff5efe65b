namespace Garrarix.Pdf.Designer.Views;

using System;
using Avalonia;
using Avalonia.Controls;

/// <summary>
/// Sizes itself to the widest measure it has ever reported while the
/// editor is open. Used as the parent of the properties' value editors so
/// the editing column holds still as rows change the type they show; the
/// common case, where nothing is wider than the window opens at, measures
/// exactly as a plain panel would.
/// </summary>
/// <remarks>
/// Arranging still uses the real width, so each row right-aligns within
/// the stable column rather than against the remembered extremity.
/// </remarks>
public sealed class SteadyWidthPanel : Panel
{
    /// <summary>
    /// Changing this sets the stable width back to nothing.
    /// </summary>
    public static readonly StyledProperty<object?> ResetKeyProperty =
        AvaloniaProperty.Register<SteadyWidthPanel, object?>(nameof(ResetKey));

    /// <summary>
    /// Only ever grows while the editor is open. A row that narrows leaves the column at the widest
    /// width seen so far, until ResetKey changes.
    /// </summary>
    private double widest;

    public object? ResetKey
    {
        get => GetValue(ResetKeyProperty);
        set => SetValue(ResetKeyProperty, value);
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        ArgumentNullException.ThrowIfNull(change);
        base.OnPropertyChanged(change);
        if (change.Property == ResetKeyProperty)
        {
            // Dropping to zero lets the next measure report the children's real width again, not
            // the old maximum.
            widest = 0;
            InvalidateMeasure();
        }
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        Size measure = base.MeasureOverride(availableSize);
        // A zero width is passed through and never recorded, so an empty or collapsed panel does
        // not hold the column open.
        if (measure.Width <= 0)
        {
            // No child bigger than nothing.
            return measure;
        }
        // For example, rows measuring 120 and then 90 both report 120. A later row measuring 150
        // raises the width to 150.
        widest = Math.Max(widest, measure.Width);
        return measure.WithWidth(widest);
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control child in Children)
        {
            // Each child at its own width, ending at the right edge, in the
            // rectangle this panel was really given.
            double width = Math.Min(child.DesiredSize.Width, finalSize.Width);
            child.Arrange(new Rect(finalSize.Width - width, 0, width, finalSize.Height));
        }
        return finalSize;
    }
}

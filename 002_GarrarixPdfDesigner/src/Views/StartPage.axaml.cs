using Avalonia.Controls;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class StartPage : UserControl
{
    // Below this width the two columns stack: the templates first, then the
    // samples, recent files and the links. The card width is fixed, so two
    // columns on a small window would put text over the next one.
    public const double NarrowWidth = 760;

    /// <summary>
    /// Null until the first measure, so the first call to ApplyLayout always applies a layout, even
    /// a wide one.
    /// </summary>
    bool? narrow;

    public StartPage() => InitializeComponent();

    public bool IsNarrow => narrow == true;

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // An unbounded width says nothing about the window, so the last layout stays.
        if (!double.IsInfinity(availableSize.Width))
        {
            ApplyLayout(availableSize.Width < NarrowWidth);
        }
        return base.MeasureOverride(availableSize);
    }

    void ApplyLayout(bool isNarrow)
    {
        // Measure runs often, and resetting the columns and margins would invalidate layout again,
        // so only a change of mode does work.
        if (narrow == isNarrow)
        {
            return;
        }
        narrow = isNarrow;

        if (isNarrow)
        {
            StartGrid.ColumnDefinitions = new ColumnDefinitions("*");
            StartGrid.Margin = new Avalonia.Thickness(16, 20, 16, 24);
            Grid.SetRow(SideColumn, 2);
            Grid.SetColumn(SideColumn, 0);
            SideColumn.Margin = new Avalonia.Thickness(0, 28, 0, 0);
            TemplateUrlBox.MinWidth = 0;
            OpenUrlRow.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        }
        else
        {
            // These values match the defaults in the XAML.
            StartGrid.ColumnDefinitions = new ColumnDefinitions("*,32,340");
            StartGrid.Margin = new Avalonia.Thickness(40, 32, 40, 40);
            Grid.SetRow(SideColumn, 1);
            Grid.SetColumn(SideColumn, 2);
            SideColumn.Margin = new Avalonia.Thickness(0);
            TemplateUrlBox.MinWidth = 360;
            OpenUrlRow.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        }
    }
}

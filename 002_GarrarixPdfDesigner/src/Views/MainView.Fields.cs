using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The controls the main view builds in code and keeps, and the panel extents its
/// layout reads.</summary>
public sealed partial class MainView
{
    /// <summary>The gallery's tiles of the built-in paragraph styles, each with its style number.</summary>
    private readonly List<(ToggleButton Tile, int Style)> styleTiles = [];

    /// <summary>The gallery's tiles of the document's own styles, by style key.</summary>
    private readonly Dictionary<string, ToggleButton> customStyleTiles = new(StringComparer.Ordinal);

    /// <summary>The gallery's button that lists the styles past the first four; made when first needed.</summary>
    private DropDownButton? moreStylesButton;

    /// <summary>The cells of the table-size grid, each with its row and column.</summary>
    private readonly List<(Button Cell, int Row, int Column)> tableGridCells = [];

    /// <summary>The ribbon's insert buttons, enabled while the template can be edited.</summary>
    private readonly List<Button> insertButtons = [];

    /// <summary>The outline panel's width.</summary>
    public double OutlineExtent
    {
        get => GetValue(OutlineExtentProperty);
        set => SetValue(OutlineExtentProperty, value);
    }

    /// <summary>The source panel's extent.</summary>
    public double SourceExtent
    {
        get => GetValue(SourceExtentProperty);
        set => SetValue(SourceExtentProperty, value);
    }

    /// <summary>The properties panel's width.</summary>
    public double PropertiesExtent
    {
        get => GetValue(PropertiesExtentProperty);
        set => SetValue(PropertiesExtentProperty, value);
    }
}

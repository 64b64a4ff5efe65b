using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Colour editor: ready-made swatches, a colour area for any other colour, and the
/// colour as a #rrggbb box. A change in one place follows in the others at once, and the
/// colour is applied when Apply is pressed or Enter is pressed in the box or the area.
/// Automatic is offered only where the caller asks for it.
/// </summary>
public sealed partial class ColorPickerPanel : StackPanel
{
    /// <summary>
    /// Keys compare without case, so a start value in either case finds its swatch.
    /// </summary>
    private readonly Dictionary<string, Border> chips =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock boxLabel;
    /// <summary>
    /// Set while one of the area and the box is writing to the other, so the echo of that write is
    /// ignored and neither feeds the other in a loop.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Empty where the attribute had no colour. It is the value IsPending compares the box against.
    /// </summary>
    private string startHex = string.Empty;

    public UniformGrid Shades { get; }
    public ColorArea Area { get; }
    public TextBox HexBox { get; }
    public Border Preview { get; }
    public TextBlock Hint { get; }
    /// <summary>The Automatic choice; null when the panel offers none.</summary>
    public Button? AutomaticButton { get; }
    public Button ApplyButton { get; }

    public ColorPickerPanel(string title, bool showAutomatic)
    {
        Spacing = 8;
        Width = 240;
        Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = title });

        if (showAutomatic)
        {
            var chip = new Border { Classes = { "colorChip" }, Width = 18, Height = 18 };
            // Bound to the theme's TextBrush, so the chip shows the ink that Automatic falls back
            // to and follows a theme change.
            chip.Bind(Border.BackgroundProperty,
                      chip.GetResourceObservable("TextBrush"));
            AutomaticButton = new Button
            {
                Classes = { "tool" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        chip,
                        new TextBlock { Text = "Automatic",
                                        VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            AutomationProperties.SetName(AutomaticButton, "Automatic");
            ToolTip.SetTip(AutomaticButton,
                "Automatic: the value of the style or the template applies again.");
            // Automatic is reported as the empty string, not as a hex value.
            AutomaticButton.Click += (_, _) => Pick(string.Empty);
            Children.Add(AutomaticButton);
        }

        Shades = new UniformGrid { Columns = 8 };
        foreach (var color in MainViewModel.MoreTextColors)
            Shades.Children.Add(Swatch(color));
        Children.Add(Shades);

        Area = new ColorArea { Height = 130 };
        ToolTip.SetTip(Area,
            "Click or drag to pick a colour, then press Apply. Arrow keys: saturation and brightness. Ctrl+Left or Ctrl+Right: hue.");
        // The area has no button or text box to carry Enter, so it is handled where focus
        // is; only a bare Enter, so a modified key is left for whatever else it means.
        Area.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                Apply();
                e.Handled = true;
            }
        };
        // A change in the area follows in the box; the flag keeps the two from feeding
        // each other.
        Area.PropertyChanged += (_, e) =>
        {
            // An emptied area is not copied to the box. Otherwise a mistyped box would wipe itself
            // once OnHexChanged cleared the area.
            if (e.Property == ColorArea.HexProperty && !syncing && Area.Hex is { Length: > 0 } hex)
            {
                syncing = true;
                HexBox.Text = hex;
                // Called directly as well, so the preview and label follow even where the text was
                // already the same and no TextChanged is raised.
                OnHexChanged();
                syncing = false;
            }
        };
        Children.Add(Area);

        boxLabel = new TextBlock
        {
            Text = "Any colour, as #rrggbb",
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Hint = new TextBlock
        {
            Classes = { "fieldError" },
            Text = "Type the colour as #rrggbb, such as #1f3a5f.",
            IsVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The label and the hint share one place and only one is shown at a time, so the rows
        // below do not shift.
        Children.Add(new Panel
        {
            Children = { boxLabel, Hint },
        });
        Preview = new Border
        {
            Classes = { "colorChip" },
            Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center,
        };
        // Seven characters: "#" and six digits.
        HexBox = new TextBox { Watermark = "#rrggbb", MaxLength = 7 };
        AutomationProperties.SetName(HexBox, "Colour as #rrggbb");
        HexBox.TextChanged += (_, _) => OnHexChanged();
        // Enter is what commits a colour while the box has the keyboard.
        HexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                Apply();
                e.Handled = true;
            }
        };
        ApplyButton = new Button { Classes = { "accent" }, Content = "Apply" };
        AutomationProperties.SetName(ApplyButton, "Apply the typed colour");
        ApplyButton.Click += (_, _) => Apply();
        // The preview and the button keep their own widths and the box takes the rest. The preview
        // stays in column 0 by default.
        var typed = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 8 };
        typed.Children.Add(Preview);
        typed.Children.Add(HexBox);
        typed.Children.Add(ApplyButton);
        Grid.SetColumn(HexBox, 1);
        Grid.SetColumn(ApplyButton, 2);
        Children.Add(typed);
    }

    /// <summary>Raised with the colour as six hexadecimal digits, or <see cref="string.Empty"/> for Automatic.</summary>
    public event EventHandler<string>? Picked;

    /// <summary>True while the box holds a colour that has not been applied yet.</summary>
    public bool IsPending { get; private set; }

    /// <summary>
    /// The words over the box: what it takes while the colour in it is the one in the
    /// document, telling what would happen while it holds one that has not been applied.
    /// </summary>
    public string BoxLabel => boxLabel.Text ?? string.Empty;

    /// <summary>
    /// The heading for an attribute's colour picker, read from the attribute's name:
    /// "color" is spelled "colour", hyphens become spaces, the first letter is raised,
    /// and "colour" is added where the name holds none.
    /// </summary>
    public static string TitleOf(string attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        var words = attribute
            .Replace("color", "colour", StringComparison.OrdinalIgnoreCase)
            .Replace('-', ' ')
            .Trim();
        // A name of only hyphens or spaces gives plain "Colour". "background-color" gives
        // "Background colour", and "border" gives "Border colour".
        if (words.Length == 0) return "Colour";
        words = char.ToUpperInvariant(words[0]) + words[1..];
        return words.Contains("colour", StringComparison.OrdinalIgnoreCase)
            ? words
            : $"{words} colour";
    }

    /// <summary>Opens at the value the attribute has now; closing the picker does not change it.</summary>
    public void Start(string? value)
    {
        Hint.IsVisible = false;
        // Where ToHex finds no colour, the box opens empty and no swatch is marked.
        startHex = ColorValues.ToHex(value) ?? string.Empty;
        foreach (var (hex, chip) in chips)
        {
            bool current = string.Equals(hex, startHex, StringComparison.OrdinalIgnoreCase);
            // Every chip is reset on each Start, so a swatch marked by an earlier value loses its
            // mark. ClearValue lets the style's border brush apply again.
            chip.BorderThickness = new(current ? 2 : 1);
            if (current)
                chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("AccentBrush"));
            else
                chip.ClearValue(Border.BorderBrushProperty);
            // The chip's parent is the swatch button built in Swatch.
            if (chip.Parent is Button button)
                button.Classes.Set("current", current);
        }
        HexBox.Text = startHex;
        OnHexChanged();
    }

    /// <summary>Applies the colour in the box, if it is one; reports it wrong where it is not.</summary>
    public void Apply()
    {
        // Anything that does not read as a colour is reported wrong and left in the box;
        // the document keeps whatever stood before.
        if (ColorValues.ToHex(HexBox.Text) is { } hex) Pick(hex);
        else
        {
            // The hint takes the label's place. The bad text stays in the box to be corrected.
            Hint.IsVisible = true;
            boxLabel.IsVisible = false;
        }
    }

    /// <summary>Shows a colour editor in a flyout over <paramref name="anchor"/>.</summary>
    public static ColorPickerPanel ShowAt(Control anchor, string title, string? value,
                                          bool showAutomatic, Action<string> picked)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(picked);
        var panel = new ColorPickerPanel(title, showAutomatic);
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Started before the flyout opens, so the box already holds the value when it first shows.
        panel.Start(value);
        panel.Picked += (_, color) =>
        {
            // Hidden before the caller runs, so the caller never sees the picker still open.
            flyout.Hide();
            picked(color);
        };
        flyout.Opened += (_, _) =>
        {
            panel.HexBox.Focus();
            // Selected in full so typing replaces the current value at once.
            panel.HexBox.SelectAll();
        };
        flyout.ShowAt(anchor);
        return panel;
    }

    private void Pick(string value)
    {
        Hint.IsVisible = false;
        // Brings the label back in place of a hint left by an earlier failed Apply.
        boxLabel.IsVisible = true;
        Picked?.Invoke(this, value);
    }

    private void OnHexChanged()
    {
        string? hex = ColorValues.ToHex(HexBox.Text);
        // A null brush leaves the chip's own background where there is no colour to show;
        // Brush.Parse only ever sees a hex it has been handed.
        Preview.Background = hex is null ? null : Brush.Parse(hex);
        // A valid colour clears the hint, but a wrong one does not raise it. Only Apply does that,
        // so partial typing is not reported as an error.
        if (hex is not null) Hint.IsVisible = false;
        // Only a valid colour that differs from the start value, ignoring case, counts as pending.
        // A wrong or unchanged text is not pending.
        IsPending = hex is not null
            && !string.Equals(hex, startHex, StringComparison.OrdinalIgnoreCase);
        boxLabel.Text = IsPending
            ? "New colour, not applied yet: press Apply or Enter"
            : "Any colour, as #rrggbb";
        boxLabel.Classes.Set("pending", IsPending);
        boxLabel.IsVisible = !Hint.IsVisible;
        // When the change came from the area, nothing is written back to it. While this write
        // runs, the area's own handler ignores the echo.
        if (!syncing)
        {
            syncing = true;
            // Text that is not a colour empties the area. The area's handler leaves the box alone
            // on an empty value.
            Area.Hex = hex ?? string.Empty;
            syncing = false;
        }
    }

    private Button Swatch(ColorChoice color)
    {
        var chip = new Border
        {
            Classes = { "colorChip" },
            Width = 18, Height = 18,
            Background = Brush.Parse(color.Value),
        };
        // A later swatch with the same value, ignoring case, replaces the earlier one here, so
        // only the later one is marked as current.
        chips[color.Value] = chip;
        var swatch = new Button
        {
            Classes = { "tool", "swatch" },
            Padding = new(4),
            MinWidth = 0, MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = chip,
        };
        ToolTip.SetTip(swatch, $"{color.Name} ({color.Value})");
        AutomationProperties.SetName(swatch, color.Name);
        // A swatch applies at once with its value as listed, without Apply and without passing
        // through ToHex.
        swatch.Click += (_, _) => Pick(color.Value);
        return swatch;
    }
}

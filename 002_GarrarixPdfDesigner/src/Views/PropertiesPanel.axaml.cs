using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The Properties dock panel. It shows either the selected <i>section</i>'s own page
/// setup or the selected <i>element</i>'s attributes. <see cref="MainViewModel.Properties"/>
/// is the document-wide state; <see cref="PropertyItem"/> rows carry the per-property
/// behaviour (revert, read-only/select/text editors). The panel is width-responsive:
/// <c>.narrow</c> is set on the root when the panel is below <see cref="NarrowWidth"/>.
/// <br/><br/>
/// Text fields commit on Enter and revert on Escape. The placement fields
/// (<see cref="MainViewModel.Placement"/>) and the paragraph fields
/// (<see cref="MainViewModel.Paragraph"/>) each form a single undo gesture, bracketed by
/// the field's focus.
/// </summary>
public sealed partial class PropertiesPanel : UserControl
{
    /// <summary>The width below which the panel switches to its narrow layout.</summary>
    public const double NarrowWidth = 250.0;

    /// <summary>The color picker most recently opened from a swatch.</summary>
    internal ColorPickerPanel? LastColorPicker { get; private set; }

    /// <summary>
    /// The picture picker most recently opened from a source button.
    /// </summary>
    internal PicturePickerPanel? LastPicturePicker { get; private set; }

    /// <summary>
    /// Focuses the editor of the attribute <paramref name="name"/>: the first focusable control
    /// of the row whose <see cref="PropertyItem"/> has that name. An empty name does nothing.
    /// </summary>
    internal void FocusAttribute(string name)
    {
        if (name.Length == 0) return;
        foreach (var control in this.GetVisualDescendants().OfType<InputElement>())
        {
            if (control.Focusable && control.IsEffectivelyVisible && control.IsEffectivelyEnabled
                && control is StyledElement { DataContext: PropertyItem item } && item.Name == name)
            {
                control.Focus();
                return;
            }
        }
    }

    public PropertiesPanel()
    {
        // This must run first, because PropertiesRoot and the field controls used below are set up
        // by it.
        InitializeComponent();
        // Each attribute of the selection shows through its row, built in BuildPropertyRow.
        PropertyRows.ItemsPanel = PropertyItemsPanel;
        PropertyRows.ItemTemplate = new FuncDataTemplate<PropertyItem>((_, _) => BuildPropertyRow());
        // Each column of the selected table shows through its card, built in BuildColumnCard.
        ColumnCards.ItemsPanel = PropertyItemsPanel;
        ColumnCards.ItemTemplate = new FuncDataTemplate<TableColumnItem>((_, _) => BuildColumnCard());
        // One KeyDown route serves all text fields (Escape + Enter; either discards or
        // accepts a typed value).
        AddHandler(
            KeyDownEvent,
            OnKeyDown,
            RoutingStrategies.Tunnel);
        // Zero width is excluded, so a panel that has not been laid out yet or is collapsed keeps
        // its wide layout. The narrow class applies only strictly below NarrowWidth.
        SizeChanged += (_, e) =>
            PropertiesRoot!.Classes.Set(
                "narrow",
                e.NewSize.Width > 0
                    && e.NewSize.Width < NarrowWidth);
        // The three placement coordinates are each one undo gesture, bracketed by focus
        // — begin on GotFocus, end on LostFocus.
        foreach (var (field, name) in new[]
        {
            (PlacedX, "x"),
            (PlacedY, "y"),
            (PlacedWidth, "width"),
        })
        {
            // DataContext is read when the event fires, not captured, so a later context change is
            // followed. With no MainViewModel this does nothing.
            field.GotFocus += (_, _) =>
                (DataContext as MainViewModel)
                    ?.Placement.BeginEdit(name);
            field.LostFocus += (_, _) =>
                // Posted at Background priority so pending property changes settle
                // between the field's focus exit and the gesture's end.
                Avalonia.Threading.Dispatcher
                    .UIThread.Post(
                        () => (DataContext as MainViewModel)
                            ?.Placement.EndEdit(name),
                        Avalonia.Threading
                            .DispatcherPriority.Background);
        }
        // The five paragraph measures are each one undo gesture, bracketed by focus
        // — begin on GotFocus, end on LostFocus.
        foreach (var (field, measure) in new[]
        {
            (ParagraphLeftIndent, ParagraphMeasure.LeftIndent),
            (ParagraphRightIndent, ParagraphMeasure.RightIndent),
            (ParagraphFirstLine, ParagraphMeasure.FirstLine),
            (ParagraphSpaceBefore, ParagraphMeasure.SpaceBefore),
            (ParagraphSpaceAfter, ParagraphMeasure.SpaceAfter),
        })
        {
            field.GotFocus += (_, _) =>
                (DataContext as MainViewModel)
                    ?.Paragraph.BeginEdit(measure);
            field.LostFocus += (_, _) =>
                // Posted at Background priority, exactly like the placement fields.
                Avalonia.Threading.Dispatcher
                    .UIThread.Post(
                        () => (DataContext as MainViewModel)
                            ?.Paragraph.EndEdit(measure),
                        Avalonia.Threading
                            .DispatcherPriority.Background);
        }
    }

    // The colour property input: the picker opens anchored on the swatch button, and
    // a picked value is written straight to the property row.
    private void OnColorSwatchClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Other senders leave the click unhandled so it can keep routing.
        if (sender is Button button
            && button.DataContext is PropertyItem item)
        {
            // The callback holds this row object, so later picks write to it even after the
            // selection moves.
            LastColorPicker = ColorPickerPanel.ShowAt(
                button,
                ColorPickerPanel.TitleOf(item.Name),
                item.Value,
                true,
                value => item.Value = value);
            e.Handled = true;
        }
    }

    // The picture property's picker, opened beside the source button.
    private void OnPictureSourceClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not Button button
            || button.DataContext is not PropertyItem
            || base.DataContext is not MainViewModel model)
            return;
        e.Handled = true;
        LastPicturePicker = PicturePickerPanel.Open(
            button,
            model,
            PlacementMode.BottomEdgeAlignedRight);
    }

    // Escape reverts (a property row, or a placement / paragraph field), Enter commits.
    // Only unmodified keys are handled.
    private static void OnKeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // Shift, Ctrl and other modified keys pass through untouched to the TextBox.
        if (e.Source is not TextBox textBox
            || e.KeyModifiers != KeyModifiers.None)
            return;
        if (e.Key == Key.Enter)
        {
            // Push the typed text to its binding source right away.
            BindingOperations
                .GetBindingExpressionBase(
                    textBox,
                    TextBox.TextProperty)
                ?.UpdateSource();
            // The handler is registered on the tunnel route, so marking Enter handled keeps it
            // from reaching the TextBox itself.
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Escape)
            return;
        // Escape restores: a property row reverts its draft; a placement or paragraph
        // field reverts to the element's current value.
        if (textBox.DataContext is PropertyItem item)
        {
            item.Revert();
        }
        else if (textBox.DataContext is MainViewModel model
            && textBox.Name is "PlacedX"
                or "PlacedY"
                or "PlacedWidth")
        {
            // PropertyItem is tested first, so a row's box never reaches these name checks.
            model.Placement.Revert();
        }
        else if (textBox.DataContext is MainViewModel paragraphModel
            && textBox.Name?.StartsWith(
                "Paragraph",
                StringComparison.Ordinal)
            == true)
        {
            // All five paragraph fields share the "Paragraph" name prefix.
            paragraphModel.Paragraph.Revert();
        }
        // This runs after any revert, so the box reloads the reverted source value. It also runs
        // for text boxes matching no branch, which simply drops their typed text.
        BindingOperations
            .GetBindingExpressionBase(
                textBox,
                TextBox.TextProperty)
            ?.UpdateTarget();
        // Escape is consumed for every unmodified TextBox, recognised or not.
        e.Handled = true;
    }
}

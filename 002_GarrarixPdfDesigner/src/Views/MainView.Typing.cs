using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
///     The main window content: zoom keys that need the document view, and resizing the
///     tool-box's shown card by dragging its grip.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>The edge grip drags the shown card's size, from wherever it is.</summary>
    private void OnToolboxGripPressed(object? sender, PointerPressedEventArgs e)
    {
        var toolbox = model?.Toolbox;
        if (toolbox is null
            || e.GetCurrentPoint(FloatingResizeGrip).Properties.IsLeftButtonPressed is false)
        {
            return;
        }

        // The drag works from the press point and the size at press time, and capturing the
        // pointer keeps move events coming once it leaves the grip.
        toolboxResize = (e.GetPosition(this), toolbox.CardWidth, toolbox.CardHeight);
        e.Pointer.Capture(FloatingResizeGrip);
        e.Handled = true;
    }

    private void OnToolboxGripMoved(object? sender, PointerEventArgs e)
    {
        if (toolboxResize is not var (origin, width, height) || model?.Toolbox is not { } toolbox)
        {
            return;
        }

        var position = e.GetPosition(this);
        // ResizeFloating takes a change, not a size: the size asked for minus the current size.
        // For example, pressed at width 300, pointer now 40 right, card now 320, so it gets 20.
        toolbox.ResizeFloating(width + position.X - origin.X - toolbox.CardWidth,
            height + position.Y - origin.Y - toolbox.CardHeight);
        e.Handled = true;
    }

    private void OnToolboxGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (toolboxResize is null)
        {
            return;
        }

        toolboxResize = null;
        e.Pointer.Capture(null);
        // The layout is saved once, on release, not on every move.
        model?.Toolbox.SaveLayout();
        e.Handled = true;
    }

    /// <summary>
    ///     Gives the editing text back its focus when a menu or flyout that took it closes. The
    ///     recall is posted, so it runs only after the close and any command it starts are handled.
    /// </summary>
    private void InitializeTyping()
    {
        MainMenu.Closed += (_, _) => ResumeTypingAfter(MainMenu);
        AddHandler(ContextRequestedEvent, OnTypingContextRequested, RoutingStrategies.Tunnel);
    }

    private void ResumeTypingAfterFlyout(Button button)
    {
        if (button.Flyout is { } flyout)
        {
            flyout.Closed += (_, _) => ResumeTypingAfter(button);
        }
    }

    /// <summary>
    /// Background priority lets the close and any command it started finish before focus is judged.
    /// </summary>
    private void ResumeTypingAfter(Control origin) => Dispatcher.UIThread.Post(() =>
    {
        if (model?.Canvas.TextEdit is not { HasEnded: false } editing)
        {
            return;
        }

        // Focus is taken back only when nothing is focused, the focused element is detached, it is
        // the origin or inside it, or it is a rich text box. Focus moved anywhere else is kept.
        if (topLevel?.FocusManager?.GetFocusedElement() as Visual is not { } focused
            || !focused.IsAttachedToVisualTree() || focused == origin
            || origin.IsVisualAncestorOf(focused) || focused.FindAncestorOfType<RichTextBox>(true) is not null)
        {
            editing.RequestFocus();
        }
    }, DispatcherPriority.Background);

    /// <summary>
    ///     Installs the typing context menu on the inline editor; an editor that still carries
    ///     the menu installed for it keeps it.
    /// </summary>
    private void OnTypingContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (model is not { } m || e.Source is not Visual origin
            || origin.FindAncestorOfType<RichTextBox>(true) is not { Name: "InlineEditor" } box
            || (typingMenus.TryGetValue(box, out var menu) && box.ContextFlyout == menu))
        {
            return;
        }

        var flyout = Flyout(() => TypingMenuItems(m, box));
        typingMenus.AddOrUpdate(box, flyout);
        flyout.Closed += (_, _) => ResumeTypingAfter(box);
        box.ContextFlyout = flyout;
    }

    /// <summary>
    ///     The typing context menu's items: cut, copy, paste and select all, then a divider and
    ///     the Field menu.
    /// </summary>
    internal static List<object?> TypingMenuItems(MainViewModel m, RichTextBox box)
    {
        var cut = Entry("Cut", null, "Ctrl+X", "IconCut", null, null);
        cut.IsEnabled = box.CanCut;
        cut.Click += (_, _) => box.Cut();

        var copy = Entry("Copy", null, "Ctrl+C", "IconCopy", null, null);
        copy.IsEnabled = box.CanCopy;
        copy.Click += (_, _) => box.Copy();

        var paste = Entry("Paste", null, "Ctrl+V", "IconPaste", null, null);
        paste.Click += (_, _) => box.Edit?.Act(TextEditAction.Paste);

        var all = Entry("Select all", null, "Ctrl+A", null, null, null);
        all.Click += (_, _) => box.SelectAll();

        var field = new MenuItem
        {
            Header = "Field", Icon = IconOf("IconField"),
            ItemsSource = FieldItems(m), IsEnabled = m.CanEdit
        };
        ToolTip.SetTip(field, "Puts a page or document field, or a field of the data, at the text cursor.");

        return [cut, copy, paste, all, new Separator(), field];
    }

    /// <summary>
    ///     While the zoom slider is held, the canvas zooms at once instead of coalescing steps.
    /// </summary>
    private void InitializeZoomSlider()
    {
        // Tunnel routing and handled events let these run even when the slider handles the pointer
        // itself.
        ZoomSlider.AddHandler(PointerPressedEvent, (_, _) => Canvas.ZoomsImmediately = true,
            RoutingStrategies.Tunnel, true);
        ZoomSlider.AddHandler(PointerReleasedEvent, (_, _) => Canvas.ZoomsImmediately = false,
            RoutingStrategies.Tunnel, true);
        // Losing capture without a release would otherwise leave immediate zoom on.
        ZoomSlider.AddHandler(PointerCaptureLostEvent, (_, _) => Canvas.ZoomsImmediately = false,
            RoutingStrategies.Bubble, true);
    }

    private bool HandleZoomKey(KeyEventArgs e)
    {
        if (model is not { HasDocument: true, Canvas.HasPages: true } m)
        {
            return false;
        }

        var canvas = m.Canvas;
        // These need exactly Ctrl or Meta. Shift is also allowed with zoom in.
        var plain = e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta;
        var shift = e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Meta | KeyModifiers.Shift);
        IRelayCommand? command = e.Key switch
        {
            Key.Add or Key.OemPlus when plain || shift => canvas.ZoomInCommand,
            Key.Subtract or Key.OemMinus when plain => canvas.ZoomOutCommand,
            Key.D0 or Key.NumPad0 when plain => canvas.ActualSizeCommand,
            _ => null
        };

        // Shift plus a digit types a character, so it zooms only when neither text nor another
        // control has focus.
        if (command is null && e.KeyModifiers == KeyModifiers.Shift && !IsTypingFocused() && !IsControlFocused())
        {
            command = e.Key switch
            {
                Key.D0 => canvas.ActualSizeCommand,
                Key.D1 => canvas.FitPageCommand,
                Key.D2 => canvas.ZoomToSelectionCommand,
                Key.D3 => canvas.FitWidthCommand,
                _ => null
            };
        }
        if (command is null)
        {
            return false;
        }

        // The key is consumed even when the command can't run, so it never falls through.
        e.Handled = true;
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
        else if (command == canvas.ZoomToSelectionCommand)
        {
            m.ReportCannotZoomToSelection();
        }

        return true;
    }
}

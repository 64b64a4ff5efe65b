/*
 * Handles mouse drags on the rulers, the ruler corner and guides lying on the pages, plus the
 * ruler context menu, the key bindings of the inline text editor and ending a text edit when focus
 * leaves it. A press handler builds a RulerDrag, and StartRulerDrag stores it in rulerDrag and
 * captures the pointer. Moves then update the canvas preview and status text, and the release
 * applies the result through the canvas view model's requests. The drag state is shared through
 * rulerDrag, and the window whose focus events are watched is kept in focusLevel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class DocumentCanvas : UserControl
{
    #region Rulers

    /// <summary>Follows the pointer while a ruler drag is in progress, once it has moved past a
    /// few pixels from where it was pressed.</summary>
    void OnRulerDragMoved(object sender, PointerEventArgs e)
    {
        // Nothing happens unless a press has stored a drag and a view model is attached.
        if (rulerDrag is not { } drag || canvas == null) return;
        e.Handled = true;
        var point = e.GetPosition(this);
        // A press counts as a click until the pointer leaves a 5-pixel box on both axes. Pressing
        // at (100, 40) and moving to (103, 44) is ignored, but moving on to (106, 44) starts the
        // drag. Once Moved is set it stays set, even if the pointer comes back.
        if (!drag.Moved && Math.Abs(point.X - drag.Start.X) < 5
                        && Math.Abs(point.Y - drag.Start.Y) < 5)
            return;
        drag.Moved = true;

        switch (drag.Kind)
        {
            case RulerDragKind.NewGuide:
            case RulerDragKind.MoveGuide:
            {
                // Guides are measured on the page under the pointer, falling back to the page
                // whose ruler was pressed.
                var at = PagePoint(point, drag.Page);
                var guide = new Guide(drag.Axis, drag.Axis == GuideAxis.Horizontal ? at.Y : at.X);
                // Dragged back over its ruler, a guide would be dropped — show it as not placed yet.
                canvas.GuidePreview = OverRuler(point, drag.Axis) ? null : guide;
                // Over the ruler, a moved guide shows a removal hint and a new guide shows no
                // text.
                canvas.ShowRulerStatus(OverRuler(point, drag.Axis)
                    ? drag.Kind == RulerDragKind.MoveGuide ? "Let go to remove the guide" : string.Empty
                    : GuideText(guide));
                break;
            }
            case RulerDragKind.Margin:
            {
                if (drag.Page is not { } page) break;
                var at = PagePoint(point, page);
                // The press only starts a margin drag when the page has a content area, so it is
                // present here.
                var content = page.Scene.ContentArea!.Value;
                // Each clamp keeps the content area at least 2 points wide or tall and inside the
                // page. With the content's right edge at 500, dragging the left margin to 520
                // stops at 498.
                drag.Value = drag.Side switch
                {
                    MarginSide.Left => Math.Clamp(at.X, 0, content.Right - 2),
                    MarginSide.Right => Math.Clamp(at.X, content.X + 2, page.Scene.Width),
                    MarginSide.Top => Math.Clamp(at.Y, 0, content.Bottom - 2),
                    _ => Math.Clamp(at.Y, content.Y + 2, page.Scene.Height),
                };
                // Left and right margins are vertical lines, so their preview is a vertical guide.
                var horizontal = drag.Side is MarginSide.Right or MarginSide.Left;
                canvas.GuidePreview = new Guide(horizontal ? GuideAxis.Vertical : GuideAxis.Horizontal, drag.Value);
                canvas.ShowRulerStatus(MarginText(drag.Side, MarginOf(drag, page)));
                UpdateRulers();
                break;
            }
            case RulerDragKind.Indent:
            {
                if (drag.Page is not { } page || drag.Marks is not { } marks) break;
                var at = PagePoint(point, page).X;
                // The left and first-line markers move between limit and Right − 2. The right
                // marker moves from 2 points past the larger of Left and FirstLine (only Left when
                // FirstLine is NaN) out to Right + RightIndent. With Left 72, FirstLine 90, Right
                // 500 and RightIndent 20, it moves between 92 and 520.
                var limit = Math.Min(marks.Base, marks.Right - 2);
                drag.Value = drag.Indent == IndentMarker.Right
                    ? Math.Clamp(at, Math.Max(marks.Left, double.IsNaN(marks.FirstLine) ? marks.Left : marks.FirstLine)
                        + 2, marks.Right + marks.RightIndent)
                    : Math.Clamp(at, limit, marks.Right - 2);
                canvas.GuidePreview = new Guide(GuideAxis.Vertical, drag.Value);
                // IndentsAt gives the indents as they would be with the dragged marker at Value. A
                // negative first line is a hanging indent, and it is added to the shown left
                // indent: left 20 and firstLine −10 show as 30.
                var (left, firstLine, right) = marks.IndentsAt(drag.Indent, drag.Value);
                canvas.ShowRulerStatus(drag.Indent switch
                {
                    IndentMarker.Left => "Left indent " + Length(left + Math.Max(0, -firstLine), canvas.Unit),
                    IndentMarker.Right => "Right indent " + Length(right, canvas.Unit),
                    _ => (firstLine < 0 ? "Hanging indent " : "First line indent ")
                        + Length(Math.Abs(firstLine), canvas.Unit),
                });
                UpdateRulers();
                break;
            }
            case RulerDragKind.Origin:
            {
                // The zero point is measured on the rulers' page and moves live as the pointer
                // moves.
                if (canvas.RulerPage is not { } page) break;
                var at = PagePoint(point, page);
                canvas.SetOrigin(at.X, at.Y);
                break;
            }
        }
    }

    void OnRulerDragReleased(object sender, PointerReleasedEventArgs e)
    {
        if (rulerDrag is not { } drag || canvas == null) return;
        e.Handled = true;
        drag.Finishing = true;

        // A press that never moved is a click, so it is cancelled and nothing is applied.
        if (!drag.Moved) { CancelRulerDrag(); return; }
        rulerDrag = null;
        var point = e.GetPosition(this);
        // The preview and status are cleared before the result is applied, whatever the case
        // below.
        canvas.GuidePreview = null;
        canvas.ShowDragStatus(null);
        e.Pointer.Capture(null);

        switch (drag.Kind)
        {
            case RulerDragKind.NewGuide:
            case RulerDragKind.MoveGuide:
            {
                var at = PagePoint(point, drag.Page);
                var guide = new Guide(drag.Axis, drag.Axis == GuideAxis.Horizontal ? at.Y : at.X);
                // Original is only set for a guide picked up from a page, so a new guide dropped
                // on the ruler is discarded without any report.
                if (OverRuler(point, drag.Axis))
                {
                    // Dragging a guide back over its ruler removes it; dragging a new one out and
                    // back discards it.
                    if (drag.Original is { } removed) canvas.ReportGuideRemoved(removed);
                }
                else if (drag.Kind == RulerDragKind.MoveGuide) canvas.DropGuide(guide);
                else canvas.AddGuide(guide);
                break;
            }
            case RulerDragKind.Margin:
            {
                if (drag.Page is { } page)
                    canvas.RequestMarginChange(page.Scene.Number, drag.Side, MarginOf(drag, page));
                break;
            }
            case RulerDragKind.Indent:
            {
                // Value is the marker's position in page points, as clamped during the last move.
                canvas.RequestIndentChange(drag.Indent, drag.Value);
                break;
            }
            case RulerDragKind.Origin:
            {
                // Let go off the pages, the zero point goes back to where it was.
                var over = this.InputHitTest(point) as Visual;
                // PagePointOf finds nothing when the release is off the pages, and then the origin
                // saved at the press is restored.
                if (PagePointOf(over, point, this) is not { }) canvas.SetOrigin(drag.StartOriginX, drag.StartOriginY);
                break;
            }
        }
        // The rulers are redrawn once the drag is over, for every kind of drag.
        UpdateRulers();
    }

    /// <summary>
    /// Right and bottom drags track the line's position, so they are turned into a distance from
    /// the far edge. On a page 595 points wide, a right line at 540 is a 55-point margin.
    /// </summary>
    static double MarginOf(RulerDrag drag, PageViewModel page) => drag.Side switch
    {
        MarginSide.Right => page.Scene.Width - drag.Value,
        MarginSide.Bottom => page.Scene.Height - drag.Value,
        _ => drag.Value,
    };

    /// <summary>Whether the pointer is over the ruler that a guide of <paramref name="axis"/> lies along.</summary>
    bool OverRuler(Point point, GuideAxis axis)
    {
        // A horizontal guide lies along the horizontal ruler, which is the one above the pages.
        var local = this.TranslatePoint(point, PageScroller) ?? point;
        // The rulers sit above and to the left of PageScroller, so a negative coordinate in its
        // space means the pointer is over them. If the point cannot be translated, the raw point
        // is used.
        return axis == GuideAxis.Horizontal ? local.Y < 0 : local.X < 0;
    }

    /// <summary>A point on the pages column, in page <b>points</b>. The page it is measured
    /// against is the one under the pointer when it is over the document, and
    /// <paramref name="fallback"/> — the page whose ruler is being dragged — otherwise, then the
    /// rulers' page.</summary>
    (double X, double Y) PagePoint(Point point, PageViewModel? fallback)
    {
        PageView? page = null;
        // Only the vertical span is tested, so a pointer beside a page still counts for the page
        // at that height.
        foreach (var candidate in PageViews())
        {
            // Entirely above or below a page does not count — the gap between two pages belongs to
            // neither.
            if (this.TranslatePoint(point, candidate) is { Y: >= 0 } at && at.Y <= candidate.PageSize.Height)
            { page = candidate; break; }
        }
        page ??= fallback is null ? null : PageViewOf(fallback);
        page ??= canvas?.RulerPage is { } first ? PageViewOf(first) : null;
        var scale = page?.Scale ?? 0;
        // The result is (0, 0) when no page is found or the scale is not positive. With scale 1.5
        // and a local point of (300, 150), the result is (200, 100).
        if (scale <= 0 || this.TranslatePoint(point, page!) is not { } local) return (0, 0);
        return (local.X / scale, local.Y / scale);
    }

    string GuideText(Guide guide)
    {
        var unit = canvas!.Unit;
        // Guide positions are stored from the page's top-left, but the text is shown from the zero
        // point. With OriginY at 72, a horizontal guide at 144 reads as 72 points.
        var distance = guide.Axis == GuideAxis.Horizontal ? guide.Position - canvas.OriginY : guide.Position - canvas.OriginX;
        return (guide.Axis == GuideAxis.Horizontal ? "Guide at y " : "Guide at x ") + Length(distance, unit);
    }

    string MarginText(MarginSide side, double points) => (side switch
    {
        MarginSide.Left => "Left margin ",
        MarginSide.Right => "Right margin ",
        MarginSide.Top => "Top margin ",
        _ => "Bottom margin ",
    }) + Length(points, canvas!.Unit);

    /// <summary>
    /// Centimetres and inches get two decimals, millimetres and points one. The label is looked up
    /// by the enum's numeric value, so UnitChoices must list the units in the enum's order.
    /// </summary>
    static string Length(double points, MeasureUnit unit) =>
        CanvasViewModel.FromPoints(points, unit).ToString(unit is MeasureUnit.Centimetre or MeasureUnit.Inch ? "F2" : "F1",
            CultureInfo.InvariantCulture) + " " + CanvasViewModel.UnitChoices[(int)unit];

    Avalonia.Controls.ContextMenu BuildRulerMenu()
    {
        var menu = new Avalonia.Controls.ContextMenu();
        var units = new List<(MenuItem Item, string Text)>();
        foreach (var (header, text) in new (string, string)[]
                 { ("Millimetres", "mm"), ("Centimetres", "cm"), ("Inches", "in"), ("Points", "pt") })
        {
            // The short unit text is the parameter for SetUnitCommand, and the shared group makes
            // the unit items act as radio buttons.
            var item = new MenuItem { Header = header, CommandParameter = text, ToggleType = MenuItemToggleType.Radio, GroupName = "rulerUnit" };
            units.Add((item, text));
            menu.Items.Add(item);
        }

        var reset = new MenuItem { Header = "Reset the zero point" };
        var snap = new MenuItem { Header = "Snap to guides", ToggleType = MenuItemToggleType.CheckBox };
        var clear = new MenuItem { Header = "Clear the guides" };
        var hide = new MenuItem { Header = "Hide the rulers", InputGesture = MainView.PlatformGesture("Ctrl+R") };

        menu.Items.Add(new Separator());
        menu.Items.Add(reset);
        menu.Items.Add(snap);
        menu.Items.Add(clear);
        menu.Items.Add(new Separator());
        menu.Items.Add(hide);
        // Snapping is toggled directly on the view model, not through a command.
        snap.Click += (_, _) => { if (canvas != null) canvas.SnapToGuides = !canvas.SnapToGuides; };

        // Commands and check marks are set each time the menu opens, so they follow the view model
        // attached at that moment.
        menu.Opening += (_, _) =>
        {
            if (canvas == null) return;
            foreach (var (item, text) in units)
            {
                item.Command = canvas.SetUnitCommand;
                item.IsChecked = canvas.UnitText == text;
            }
            reset.Command = canvas.ResetOriginCommand;
            clear.Command = canvas.ClearGuidesCommand;
            hide.Command = canvas.ToggleRulersCommand;
            snap.IsChecked = canvas.SnapToGuides;
        };
        return menu;
    }

    void OnRulerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a drag, and only when the canvas has a rulers' page.
        if (canvas == null || sender is not RulerView ruler
            || e.GetCurrentPoint(ruler) is not { Properties.IsLeftButtonPressed: true }
            || canvas.RulerPage is not { } page) return;

        var horizontal = ruler.Orientation == Orientation.Horizontal;
        var point = e.GetPosition(ruler);
        var along = horizontal ? point.X : point.Y;
        // MarginMarkerAt gives 0 for the left or top margin line, another non-negative value for
        // the right or bottom one, and a negative value when there is none.
        var margin = ruler.MarginMarkerAt(along);

        // An indent marker takes precedence over a margin line beneath it.
        if (horizontal && ruler.IndentMarkerAt(point.X, point.Y) is { } indent && canvas.IndentMarks is { } marks
            && marks.PageNumber == page.Scene.Number)
        {
            // The drag starts from the marker's current position, so a click without motion
            // changes nothing.
            var value = indent switch
            {
                IndentMarker.Left => marks.Left,
                IndentMarker.Right => marks.Right,
                _ => marks.FirstLine,
            };
            StartRulerDrag(new RulerDrag(RulerDragKind.Indent) { Page = page, Indent = indent, Marks = marks,
                Value = value, Pointer = e.Pointer }, e);
        }
        else if (margin >= 0 && page.Scene.ContentArea is { } content)
        {
            var side = horizontal ? (margin == 0 ? MarginSide.Left : MarginSide.Right)
                : margin == 0 ? MarginSide.Top : MarginSide.Bottom;
            var value = side switch
            {
                MarginSide.Left => content.X,
                MarginSide.Right => content.Right,
                MarginSide.Top => content.Y,
                _ => content.Bottom,
            };
            StartRulerDrag(new RulerDrag(RulerDragKind.Margin) { Page = page, Side = side, Value = value,
                Pointer = e.Pointer }, e);
        }
        else StartRulerDrag(new RulerDrag(RulerDragKind.NewGuide) { Page = page,
            Axis = horizontal ? GuideAxis.Horizontal : GuideAxis.Vertical, Pointer = e.Pointer }, e);
        e.Handled = true;
    }

    void OnCornerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A double press does not start a drag; only a single left press does.
        if (canvas == null || e.GetCurrentPoint(RulerCorner) is not { Properties.IsLeftButtonPressed: true }
            || e.ClickCount > 1) return;
        // The current origin is saved so a release off the pages can put it back.
        StartRulerDrag(new RulerDrag(RulerDragKind.Origin)
            { StartOriginX = canvas.OriginX, StartOriginY = canvas.OriginY, Pointer = e.Pointer }, e);
        e.Handled = true;
    }

    /// <summary>Picks up a guide lying on a page under a left press — away from text boxes and
    /// handles — and drags it like one pulled out of a ruler.</summary>
    void OnPagePressedForGuide(object? sender, PointerPressedEventArgs e)
    {
        if (canvas == null || e.Source is not Visual source) return;
        // Presses inside a text box are left to the editor.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || source.FindAncestorOfType<TextBox>(includeSelf: true) is not null) return;
        if (source.FindAncestorOfType<PageView>(includeSelf: true) is not { DataContext: PageViewModel page } visual) return;

        var point = e.GetPosition(visual);
        // Selection handles take precedence over a guide beneath them.
        if (visual.HandleAt(point) >= 0 || visual.GuideAt(point) is not { } guide) return;
        // If the view model refuses the guide, the press passes on to other handlers.
        if (!canvas.PickUpGuide(guide)) return;
        canvas.GuidePreview = guide;            // Drawn at once: no motion has arrived yet.
        StartRulerDrag(new RulerDrag(RulerDragKind.MoveGuide) { Page = page, Axis = guide.Axis,
            Original = guide, Pointer = e.Pointer }, e);
        e.Handled = true;
    }

    void StartRulerDrag(RulerDrag drag, PointerEventArgs e)
    {
        // Any earlier drag is cancelled first. The start is recorded in this control's coordinates
        // for the move threshold, and capture keeps moves and the release coming here even off the
        // rulers.
        CancelRulerDrag();
        drag.Start = e.GetPosition(this);
        rulerDrag = drag;
        drag.Pointer?.Capture(this);
    }

    #endregion

    #region Text editing key bindings

    /// <summary>Binds the editing keys onto the page's text editor: <b>Esc</b> commits the edit,
    /// <b>Enter</b> splits the paragraph, <b>Backspace</b>/<b>Delete</b> at its ends join
    /// paragraphs, the arrows at its ends move to the previous or next one, and the <b>Ctrl</b>
    /// shortcuts format the selection. Returns whether the key was consumed.</summary>
    static bool HandleWritingKey(RichTextBox box, InlineTextEdit edit, KeyEventArgs e)
    {
        var modifiers = e.KeyModifiers;
        // Control and Meta both count as the command key, so the shortcuts work on platforms that
        // use either.
        var command = (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        var shift = (modifiers & KeyModifiers.Shift) != 0;
        var alt = (modifiers & KeyModifiers.Alt) != 0;
        var bare = modifiers == KeyModifiers.None;

        var length = box.Text?.Length ?? 0;
        var start = Math.Min(box.SelectionStart, box.SelectionEnd);
        var end = Math.Max(box.SelectionStart, box.SelectionEnd);
        var caret = box.CaretIndex;
        var collapsed = start == end;
        // The editor gets the box's current selection before any action runs, so each action works
        // on what is selected.
        edit.SelectionStart = box.SelectionStart;
        edit.SelectionEnd = box.SelectionEnd;

        switch (e.Key)
        {
            case Key.Escape:
                edit.CommitCommand.Execute(null);
                return true;
            case Key.Enter when command && !shift && !alt:
                return edit.Act(TextEditAction.PageBreak);
            // When Shift is held, or the paragraph cannot be split, a newline is inserted; the key
            // is consumed either way.
            case Key.Enter when !command && !alt:
                // Shift+Enter, or a paragraph that cannot be split, inserts a newline instead.
                if (shift || !edit.Act(TextEditAction.NewParagraph))
                    edit.Insert(RichText.Plain("\n", null));
                return true;
            // Backspace and Delete only join paragraphs with no selection and the caret at the
            // very start or end; otherwise the box handles them.
            case Key.Back when !command && !alt && collapsed && caret == 0:
                return edit.Act(TextEditAction.JoinPrevious);
            case Key.Delete when !command && !alt && collapsed && caret == length:
                return edit.Act(TextEditAction.JoinNext);
            // Up and Down leave the paragraph from its first or last line, but Left and Right only
            // from its very ends.
            case Key.Up when bare && box.IsCaretOnFirstLine:
            case Key.Left when bare && collapsed && caret == 0:
                return edit.Act(TextEditAction.PreviousParagraph);
            case Key.Down when bare && box.IsCaretOnLastLine:
            case Key.Right when bare && collapsed && caret == length:
                return edit.Act(TextEditAction.NextParagraph);
            // A first Ctrl+A falls through so the box selects its own text; a second one, with
            // everything already selected, selects the whole flow.
            case Key.A when command && !shift && !alt && start == 0 && end == length:
                return edit.Act(TextEditAction.SelectFlow);
            case Key.Tab when !command && !alt:
                return edit.Act(shift ? TextEditAction.Outdent : TextEditAction.Indent);

            // The character format of the selection.
            case Key.B when command && !shift && !alt:
                edit.Toggle(TextProperty.Bold);
                return true;
            case Key.I when command && !shift && !alt:
                edit.Toggle(TextProperty.Italic);
                return true;
            case Key.U when command && shift && !alt:
                edit.Toggle(TextProperty.Underline);
                return true;
            case Key.X when command && shift && !alt:
                edit.Toggle(TextProperty.Strike);
                return true;
            case Key.Space when command && !shift && !alt:
                edit.ClearFormat();
                return true;
            case Key.M when command && !alt:
                return edit.Act(shift ? TextEditAction.Subscript : TextEditAction.Superscript);
            case Key.K when command && shift && !alt:
                return edit.Act(TextEditAction.Link);
            case Key.V when command && !shift && !alt:
            case Key.Insert when shift && !command && !alt:
                return edit.Act(TextEditAction.Paste);
            // Undo and redo are consumed even when the action does nothing, so the box never
            // applies its own undo.
            case Key.Z when command && !alt:
                edit.Act(shift ? TextEditAction.Redo : TextEditAction.Undo);
                return true;
            case Key.Y when command && !shift && !alt:
                edit.Act(TextEditAction.Redo);
                return true;
            // Any other key is left to the text box.
            default:
                return false;
        }
    }

    #endregion

    #region Ending a text edit on focus loss

    /// <summary>Listens to focus changes anywhere in the window, so focus leaving the editor ends
    /// a pending text edit.</summary>
    void AttachWritingFocus()
    {
        // Detaching first means attaching twice does not add a second handler.
        DetachWritingFocus();
        focusLevel = TopLevel.GetTopLevel(this);
        // Handled events too, so no control on the way can hide a focus change.
        focusLevel?.AddHandler(InputElement.GotFocusEvent, OnWindowGotFocus, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    void DetachWritingFocus()
    {
        focusLevel?.RemoveHandler(InputElement.GotFocusEvent, OnWindowGotFocus);
        focusLevel = null;
    }

    /// <summary>Commits the edit when focus settles anywhere but the editor, a control marked
    /// with <see cref="KeepsTextEditClass"/> or a popup.</summary>
    void OnWindowGotFocus(object? sender, GotFocusEventArgs e)
    {
        // Only an edit that has not ended is committed. Focus inside a RichTextBox, meaning the
        // editor, keeps it open.
        if (canvas?.TextEdit is not { HasEnded: false } edit
            || e.Source is not Visual focused
            || focused.FindAncestorOfType<RichTextBox>(includeSelf: true) is not null
            || KeepsTextEdit(focused)) return;
        edit.CommitCommand.Execute(null);
    }

    /// <summary>Whether the focused control, or one of its ancestors, is marked to keep the text
    /// edit open or is a popup.</summary>
    static bool KeepsTextEdit(Visual focused)
    {
        // The walk goes up the visual tree and stops at the first marked control or popup host;
        // reaching the root means the edit should end.
        for (Visual? visual = focused; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is StyledElement { Classes: var classes } && classes.Contains(KeepsTextEditClass)) return true;
            if (visual is Avalonia.Controls.Primitives.PopupRoot or Avalonia.Controls.Primitives.OverlayPopupHost) return true;
        }
        return false;
    }
    #endregion
}

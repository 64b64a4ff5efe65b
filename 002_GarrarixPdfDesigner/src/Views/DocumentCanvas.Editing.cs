using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The inline editor's focus: it takes the keyboard when it opens, and ends its edit when
/// the focus goes anywhere but the formatting controls.</summary>
public sealed partial class DocumentCanvas
{
    /// <summary>One cursor per kind a ruler takes, made when first needed; null where the platform has none.</summary>
    private static readonly Dictionary<StandardCursorType, Cursor?> RulerCursors = [];

    /// <summary>Puts the keyboard in the inline editor that has just opened, once its page has laid it out;
    /// the quick-insert and field lists open under it.</summary>
    private void FocusNewTextEdit() => Dispatcher.UIThread.Post(() =>
    {
        if (canvas?.TextEdit is not { } edit)
        {
            return;
        }

        var box = PageList.GetVisualDescendants().OfType<RichTextBox>()
            .FirstOrDefault(candidate => candidate.Name == "InlineEditor"
                && candidate.DataContext is PageViewModel { TextEdit: { } shown } && ReferenceEquals(shown, edit));
        box?.Focus();
        QuickInsertPopup.PlacementTarget = FieldCompletionPopup.PlacementTarget = box;
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// Ends the edit the editor held when it lost the focus, unless the focus went to a control
    /// that formats its text (a toolbar, the ribbon, a flyout or a menu), or back into the editor.
    /// </summary>
    private void CommitUnlessFormatting(RichTextBox box, InlineTextEdit? lost)
    {
        if (lost is null || lost.HasEnded)
        {
            return;
        }

        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Avalonia.Visual;
        bool formatting = focused is not null
            && (ReferenceEquals(focused, box)
                || focused.FindAncestorOfType<TabControl>(true) is not null
                || focused.FindAncestorOfType<Avalonia.Controls.Primitives.PopupRoot>(true) is not null
                || focused.FindAncestorOfType<MenuBase>(true) is not null
                || focused.GetVisualRoot() is not TopLevel { } root || !ReferenceEquals(root, TopLevel.GetTopLevel(this)));
        if (!formatting)
        {
            lost.CommitCommand.Execute(null);
        }
    }

    /// <summary>Keeps the rulers level with the pages after the page list has laid them out again.</summary>
    private void PositionGuideLines()
    {
        if (PageList.GetRealizedContainers().FirstOrDefault() is { } first
            && first.TranslatePoint(default, this) is { } at && at != lastPageOrigin)
        {
            lastPageOrigin = at;
            UpdateRulers();
        }
    }

    private Avalonia.Point lastPageOrigin;
}

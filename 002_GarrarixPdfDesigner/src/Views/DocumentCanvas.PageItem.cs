using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The editing surface: each page is shown in a page pane with its guides,
/// highlights and selection handles, an inline text editor laid over it,
/// and a note for the section's header and footer below it.
/// </summary>
public sealed partial class DocumentCanvas : UserControl
{
    /// <summary>
    /// Builds the view for one page: the page pane with the inline editor
    /// on top, the page label and the section's header and footer note.
    /// </summary>
    private static Control BuildPageItem(INameScope scope)
    {
        // None of the bindings below name a source, so each resolves against the data context of
        // the page this item is built for.
        var item = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24),
            Spacing = 6,
        };

        // The page and the edit layer share this panel, so the edit layer is drawn over the page
        // and its Canvas positions the editor by EditLeft and EditTop over the same area.
        var pageHost = new Panel { HorizontalAlignment = HorizontalAlignment.Center };
        item.Children.Add(pageHost);

        var page = new PageView();
        pageHost.Children.Add(page);
        page.Bind(PageView.SceneProperty, new Binding("Scene"));
        page.Bind(PageView.ScaleProperty, new Binding("Scale"));
        page.Bind(PageView.ShowMarginsProperty, new Binding("ShowMargins"));
        page.Bind(PageView.HighlightsProperty, new Binding("Highlights"));
        page.Bind(PageView.HoverHighlightsProperty, new Binding("HoverHighlights"));
        page.Bind(PageView.DropTargetProperty, new Binding("DropTarget"));
        page.Bind(PageView.HandlesProperty, new Binding("Handles"));
        page.Bind(PageView.GuidesProperty, new Binding("Guides"));
        page.Bind(PageView.GuidePreviewProperty, new Binding("GuidePreview"));
        page.Bind(PageView.SmartGuidesProperty, new Binding("SmartGuides"));
        page.Bind(PageView.MarqueeProperty, new Binding("Marquee"));
        page.Bind(PageView.ColumnGuidesProperty, new Binding("ColumnGuides"));
        page.Bind(PageView.ZonesProperty, new Binding("Zones"));
        page.Bind(PageView.MasterOverlayProperty, new Binding("MasterOverlay"));
        page.Bind(PageView.ProblemBadgesProperty, new Binding("ProblemBadges"));
        page.Bind(PageView.TableAddButtonsProperty, new Binding("TableAddButtons"));

        var editLayer = new Canvas();
        pageHost.Children.Add(editLayer);
        // The whole edit layer, editor included, is shown only while IsEditingText is true.
        editLayer.Bind(Visual.IsVisibleProperty, new Binding("IsEditingText"));

        var editor = new RichTextBox { Name = "InlineEditor" };
        editLayer.Children.Add(editor);
        // Registered in the scope passed in, so the editor can be looked up by name within this
        // page item; setting Name alone does not put it in that scope.
        scope.Register("InlineEditor", editor);
        editor.Classes.Add("inlineEdit");
        editor.Bind(Canvas.LeftProperty, new Binding("EditLeft"));
        editor.Bind(Canvas.TopProperty, new Binding("EditTop"));
        editor.Bind(RichTextBox.EditProperty, new Binding("TextEdit"));
        editor.Bind(Layoutable.WidthProperty, new Binding("EditWidth"));
        editor.Bind(Layoutable.MinHeightProperty, new Binding("EditHeight"));
        editor.TextWrapping = TextWrapping.Wrap;
        editor.AcceptsReturn = true;
        // Tab is left to move focus out of the editor instead of inserting a tab character.
        editor.AcceptsTab = false;
        editor.Bind(TemplatedControl.FontSizeProperty, new Binding("EditFontSize"));
        editor.Bind(TemplatedControl.FontFamilyProperty, new Binding("EditFontFamily"));
        editor.Bind(TemplatedControl.FontWeightProperty, new Binding("EditFontWeight"));
        editor.Bind(TemplatedControl.FontStyleProperty, new Binding("EditFontStyle"));
        editor.Bind(TemplatedControl.ForegroundProperty, new Binding("EditForeground"));
        editor.Bind(TextBox.TextAlignmentProperty, new Binding("EditAlignment"));
        // When TextEdit is null the path cannot resolve, and the fallback shows an empty box instead
        // of leaving the binding without a value.
        editor.Bind(TextBox.TextProperty, new Binding("TextEdit.Text") { FallbackValue = "" });
        editor.Watermark = "Type text, or / to insert an element";
        ToolTip.SetTip(editor, "Type like in a word processor: Enter starts a new paragraph, Shift+Enter a new line, Ctrl+B, Ctrl+I and Ctrl+Shift+U format the selected text. Escape or a click elsewhere ends typing. Type / in the empty box to insert an element in its place.");
        AutomationProperties.SetName(editor, "Edit the text");
        AutomationProperties.SetHelpText(editor, "Enter starts a new paragraph. Type - or 1. and a space to start a list. Type / in the empty box to insert an element in its place.");

        var pageLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        item.Children.Add(pageLabel);
        pageLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        pageLabel.Classes.Add("pageLabel");

        var sectionNote = new StackPanel
        {
            Name = "SectionNote",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };
        item.Children.Add(sectionNote);
        scope.Register("SectionNote", sectionNote);
        sectionNote.Bind(Visual.IsVisibleProperty, new Binding("HasSectionNote"));

        var noteText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        sectionNote.Children.Add(noteText);
        // Falls back to an empty note when the page has no master overlay.
        noteText.Bind(TextBlock.TextProperty, new Binding("MasterOverlay.SameAs") { FallbackValue = "" });
        noteText.Classes.Add("pageLabel");

        var ownMasterButton = new Button
        {
            Name = "OwnMasterButton",
            Content = "Own header and footer",
        };
        sectionNote.Children.Add(ownMasterButton);
        scope.Register("OwnMasterButton", ownMasterButton);
        // With no master overlay the button gets no command, because the fallback clears it.
        ownMasterButton.Bind(Button.CommandProperty, new Binding("MasterOverlay.OwnMaster") { FallbackValue = null });
        // The command receives this page's number, so only the section of the page shown here gets
        // its own copy of the master page.
        ownMasterButton.Bind(Button.CommandParameterProperty, new Binding("Scene.Number"));
        ToolTip.SetTip(ownMasterButton, "Gives this section a copy of the master page, so a change to its header or footer leaves the other sections as they are");
        AutomationProperties.SetName(ownMasterButton, "Own header and footer for this section");

        return item;
    }
}

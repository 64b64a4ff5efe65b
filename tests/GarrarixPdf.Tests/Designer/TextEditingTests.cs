using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.Views;
using Garrarix.Pdf.Designer.ViewModels;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 11: writing on the canvas — the box that opens over a paragraph, character and paragraph
/// formatting, and links — each written into the template's source.</summary>
public sealed class TextEditingTests
{
    [AvaloniaFact]
    public async Task Text_typed_in_the_box_on_the_page_is_written_into_the_paragraph()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");

        model.EditTextCommand.Execute(null);
        var box = model.Canvas.TextEdit!;
        Assert.Equal("Start here.", box.Text);
        box.Text = "Dear Ms Doe,";
        box.CommitCommand.Execute(null);
        await model.LastEdit;

        Assert.Null(model.Canvas.TextEdit);
        Assert.Contains("<text>Dear Ms Doe,</text>", model.SourceText);
        Assert.Equal("Edit text, 1 page", model.StatusText);
        Assert.True(model.IsModified);
    }

    [AvaloniaFact]
    public async Task Bold_and_a_link_apply_to_the_selected_words_only()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        var box = model.Canvas.TextEdit!;

        box.Select(0, 5);
        model.ToggleBoldCommand.Execute(null);
        box.Select(6, 10);
        await model.SetLinkCommand.ExecuteAsync("https://example.org");
        Assert.Equal("https://example.org", model.LinkAddress);
        box.CommitCommand.Execute(null);
        await model.LastEdit;

        Assert.Contains("<text><strong>Start</strong> <link href=\"https://example.org\">here</link>.</text>", model.SourceText);
    }

    [AvaloniaFact]
    public async Task A_link_needs_selected_words()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        model.Canvas.TextEdit!.Select(3, 3);

        await model.SetLinkCommand.ExecuteAsync("https://example.org");

        Assert.Equal("Select the text of the link first.", model.StatusText);
        Assert.False(model.Canvas.TextEdit.HasUnsavedChanges);
    }

    [AvaloniaFact]
    public async Task Paragraph_alignment_is_set_on_the_selected_paragraph()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");

        await model.SetTextAlignmentCommand.ExecuteAsync("center");

        Assert.Contains("<text align=\"center\">Start here.</text>", model.SourceText);
        Assert.Equal("Align center, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Typing_into_a_paragraph_that_changed_meanwhile_keeps_the_change_and_shows_the_typing()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        var box = model.Canvas.TextEdit!;
        box.Text = "Typed";

        // The properties panel writes the paragraph's text while the box is still open.
        model.Properties.Text = "Changed elsewhere";
        await model.LastEdit;
        box.CommitCommand.Execute(null);

        Assert.Contains("<text>Changed elsewhere</text>", model.SourceText);
        Assert.Equal("Cannot write the text: the element changed while you typed. Your text is: Typed", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Enter_splits_the_paragraph_at_the_caret_and_writing_goes_on_in_the_new_one()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        var box = model.Canvas.TextEdit!;
        box.Select(6, 6);

        Assert.True(box.Act(TextEditAction.NewParagraph));
        await model.LastEdit;
        Assert.Equal("New paragraph, 1 page", model.StatusText);

        Assert.Matches(@"<flow>\s*<text>Start </text>\s*<text>here\.</text>\s*</flow>", model.Flow());
        Assert.Equal("here.", model.Canvas.TextEdit?.Text);
    }

    [AvaloniaFact]
    public async Task A_dash_typed_at_the_start_of_a_paragraph_turns_it_into_a_list()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);

        model.Canvas.TextEdit!.Text = "- Start here.";
        await model.LastEdit;

        Assert.Matches(@"<flow>\s*<list marker=""disc"">\s*<item>Start here\.</item>\s*</list>\s*</flow>", model.Flow());
        Assert.Equal("Start a bulleted list, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Bold_without_the_box_open_makes_the_whole_selected_paragraph_bold()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");

        model.ToggleBoldCommand.Execute(null);
        await model.LastEdit;

        Assert.Contains("<text bold=\"true\">Start here.</text>", model.Flow());
        Assert.True(model.IsBold);
    }

    [AvaloniaFact]
    public async Task The_box_on_the_page_shows_the_paragraph_and_what_is_typed_there_reaches_the_template()
    {
        var model = DesignerHost.Create(new TestFiles());
        var window = new MainWindow { DataContext = model };
        window.Show();
        await model.NewTemplateCommand.ExecuteAsync(null);
        await model.InstalledFontsLoaded;
        Dispatcher.UIThread.RunJobs();
        RichTextBox? Shown() => window.GetVisualDescendants().OfType<RichTextBox>().SingleOrDefault(b => b.IsEffectivelyVisible);
        Assert.Null(Shown());

        model.Select("text");
        model.EditTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var box = Shown()!;
        Assert.Equal("Start here.", box.Text);
        Assert.True(box.IsFocused);

        window.KeyTextInput("Hello");
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await model.LastEdit;
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("<text>Hello</text>", model.SourceText);
        Assert.Null(Shown());
    }

    /// <summary>The main window over a new template, with the box open on its paragraph.</summary>
    private static async Task<(MainViewModel Model, MainWindow Window, RichTextBox Box)> OpenBoxAsync(string? starter = null)
    {
        var model = DesignerHost.Create(new TestFiles());
        var window = new MainWindow { DataContext = model };
        window.Show();
        await model.NewTemplateCommand.ExecuteAsync(starter is null ? null : TemplateLibrary.Find(starter));
        await model.InstalledFontsLoaded;
        model.Select("text");
        model.EditTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        return (model, window, window.GetVisualDescendants().OfType<RichTextBox>().Single(b => b.IsEffectivelyVisible));
    }

    [AvaloniaFact]
    public async Task Enter_in_the_box_on_the_page_splits_the_paragraph()
    {
        var (model, window, box) = await OpenBoxAsync();
        box.CaretIndex = 6;

        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await model.LastEdit;

        Assert.Matches(@"<flow>\s*<text>Start </text>\s*<text>here\.</text>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task The_quick_insert_list_opens_under_the_box_on_the_page()
    {
        var (model, window, box) = await OpenBoxAsync();
        box.Text = "";

        window.KeyTextInput("/");
        Dispatcher.UIThread.RunJobs();

        Assert.True(model.Canvas.QuickInsert.IsOpen);
        var list = window.GetVisualDescendants().OfType<Popup>().Single(p => p.Name == "QuickInsertPopup").Child!;
        var under = box.PointToScreen(new Point(0, box.Bounds.Height));
        var at = list.PointToScreen(default);
        Assert.Equal(under.X, at.X);
        Assert.InRange(at.Y - under.Y, 0, 8);
    }

    [AvaloniaFact]
    public async Task The_field_and_quick_insert_lists_under_the_box_show_their_entries_and_Enter_puts_the_chosen_one_in()
    {
        var (model, window, box) = await OpenBoxAsync("invoice");
        var canvas = window.GetVisualDescendants().OfType<DocumentCanvas>().Single();
        string[] Shown(string list) => [.. canvas.FindControl<ListBox>(list)!.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text!)];
        void Type(params string[] keys)
        {
            box.Text = "";
            foreach (var key in keys) window.KeyTextInput(key);
            Dispatcher.UIThread.RunJobs();
        }

        Type("{", "zz");
        Assert.True(canvas.FindControl<TextBlock>("FieldCompletionEmpty")!.IsEffectivelyVisible);
        Assert.Equal("No field matches \"zz\". Type on: the name becomes a new field.", canvas.FindControl<TextBlock>("FieldCompletionEmpty")!.Text);
        Type("{", "cust");
        Assert.Equal(["customer.name", "{customer.name}", "customer.city", "{customer.city}"], Shown("FieldCompletionList"));
        Assert.Equal("customer.name", AutomationProperties.GetName(canvas.FindControl<ListBox>("FieldCompletionList")!.ContainerFromIndex(0)!));
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("{customer.name}", box.Text);

        Type("/", "tab");
        Assert.Equal("REPLACE WITH", canvas.FindControl<TextBlock>("QuickInsertHeader")!.Text);
        Assert.Equal(["Table", "Table of contents", "Item table"], Shown("QuickInsertList"));
        Assert.Equal("Table", AutomationProperties.GetName(canvas.FindControl<ListBox>("QuickInsertList")!.ContainerFromIndex(0)!));
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await model.LastEdit;
        Assert.Matches(@"<footer>\s*<table ", model.SourceText);
    }

    [Fact]
    public void Asking_for_a_flag_false_turns_it_off()
    {
        var editor = new Garrarix.Pdf.Designer.Editing.TemplateEditor(System.Text.Encoding.UTF8.GetBytes(
            "<document><flow><text bold=\"true\">A</text></flow></document>"));
        var text = editor.Document.Root!.Descendants().Single(e => e.LocalName == "text");

        var changes = Garrarix.Pdf.Designer.Editing.TextFormat.Changes(text, Garrarix.Pdf.Designer.Editing.TextProperty.Bold, "false");

        Assert.Equal(new KeyValuePair<string, string?>[] { new("bold", null) }, changes);
    }

    [Fact]
    public void A_line_break_between_two_formatted_words_in_the_source_reads_as_a_space()
    {
        var editor = new Garrarix.Pdf.Designer.Editing.TemplateEditor(System.Text.Encoding.UTF8.GetBytes(
            "<document><flow><text><strong>Dear</strong>\n<em>reader</em></text></flow></document>"));
        var text = editor.Document.Root!.Descendants().Single(e => e.LocalName == "text");

        var rich = Garrarix.Pdf.Designer.Editing.RichText.Parse(text)!;

        Assert.Equal("Dear reader", rich.Text);
        Assert.DoesNotContain("<br", rich.ToMarkup());
    }
}

using Avalonia.Headless.XUnit;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 14: undo and redo, of the document's edits and of the writing on the page.</summary>
public sealed class UndoTests
{
    [AvaloniaFact]
    public async Task Undo_takes_an_edit_back_to_the_saved_template_and_redo_makes_it_again()
    {
        var model = await EditingSteps.NewAsync();
        var before = model.SourceText;
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);
        Assert.Equal("Undo: Insert heading 1 (Ctrl+Z)", model.UndoTip);

        await model.UndoCommand.ExecuteAsync(null);
        Assert.Equal(before, model.SourceText);
        Assert.Equal("Undid insert heading 1, 1 page", model.StatusText);
        // Undoing the only edit returns to the saved text, so the document is no longer modified
        // and there is nothing left to undo.
        Assert.False(model.IsModified);
        Assert.False(model.UndoCommand.CanExecute(null));

        await model.RedoCommand.ExecuteAsync(null);
        Assert.Contains("<h1>Heading</h1>", model.SourceText);
        Assert.Equal("Redid insert heading 1, 1 page", model.StatusText);
        // Redo moves past the saved state again, so the document counts as modified.
        Assert.True(model.IsModified);
    }

    [AvaloniaFact]
    public async Task Undo_while_writing_takes_back_the_typing_and_keeps_the_box_open_over_the_old_text()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        model.Canvas.TextEdit!.Text = "Typed";
        // Typing in the open box can be undone before the box is ended.
        Assert.True(model.UndoCommand.CanExecute(null));

        await model.UndoCommand.ExecuteAsync(null);

        Assert.Contains("<text>Start here.</text>", model.SourceText);
        Assert.Equal("Start here.", model.Canvas.TextEdit?.Text);
        // Undo keeps the box open and puts the old text back into it.
        Assert.False(model.Canvas.TextEdit!.HasEnded);

        await model.RedoCommand.ExecuteAsync(null);
        Assert.Contains("<text>Typed</text>", model.SourceText);
        Assert.Equal("Typed", model.Canvas.TextEdit?.Text);
    }

    [AvaloniaFact]
    public async Task New_typing_after_an_undo_takes_the_place_of_the_redo()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.EditTextCommand.Execute(null);
        model.Canvas.TextEdit!.Text = "Typed";
        await model.UndoCommand.ExecuteAsync(null);

        model.Canvas.TextEdit!.Text = "Other";
        // New typing after an undo drops the redo steps. Redo is disabled but still run, to check
        // its status message.
        Assert.False(model.RedoCommand.CanExecute(null));
        await model.RedoCommand.ExecuteAsync(null);

        Assert.Equal("Nothing to redo: your new typing takes the place of the undone steps.", model.StatusText);
        Assert.Contains("<text>Start here.</text>", model.SourceText);
        Assert.Equal("Other", model.Canvas.TextEdit.Text);
    }
}

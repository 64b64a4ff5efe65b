using System.Text;
using Avalonia.Headless.XUnit;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Crash recovery in the window: an error the guard caught is offered to the user, with its details
/// to copy, a way to continue and a way to save; errors that come while the offer is open are only counted.</summary>
public sealed class CrashRecoveryTests
{
    private readonly TestFiles files = new();

    private static CrashReport Caught(Exception error) => new(DateTimeOffset.Now, CrashSource.UserInterface, error, "Preview");

    /// <summary>An exception with a stack trace: where it was thrown is part of what makes it "the same error".</summary>
    private static Exception Thrown(Func<Exception> make)
    {
        try
        {
            throw make();
        }
        catch (Exception error)
        {
            return error;
        }
    }

    private async Task<MainViewModel> EditedAsync()
    {
        var model = DesignerHost.Create(files);
        files.ToOpen.Enqueue(new OpenedFile("letter.axt", Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?>\n<document xmlns=\"urn:garrarix:pdf:template:1\"><flow><text>Dear reader</text></flow></document>\n"))
            { Folder = "/docs", Bookmark = "/docs/letter.axt" });
        await model.OpenCommand.ExecuteAsync(null);
        model.EditSource(model.SourceText.Replace("Dear reader", "Dear customer", StringComparison.Ordinal));
        return model;
    }

    [AvaloniaFact]
    public async Task A_caught_error_offers_to_save_the_open_template_with_its_edits()
    {
        var model = await EditedAsync();

        model.ReportError(Caught(new InvalidOperationException("the layout broke")), "/crash/crash-1.txt");

        Assert.True(model.IsErrorDialogOpen);
        Assert.Equal("InvalidOperationException: the layout broke", model.ErrorSummary);
        Assert.Contains("Your template is still open with all your changes", model.ErrorMessage);
        Assert.Equal("A crash log was written to /crash/crash-1.txt.", model.ErrorLogText);
        Assert.Contains("Dear customer", model.CrashSnapshot()!.Text);

        await model.SaveAfterErrorCommand.ExecuteAsync(null);

        Assert.False(model.IsErrorDialogOpen);
        Assert.False(model.IsModified);
        Assert.Contains("Dear customer", Encoding.UTF8.GetString(files.Saved["/docs/letter.axt"]));
    }

    [AvaloniaFact]
    public async Task Errors_while_the_offer_is_open_are_counted_and_a_repeat_after_continuing_only_shows_in_the_status()
    {
        var model = DesignerHost.Create(files);
        var first = Caught(Thrown(() => new InvalidOperationException("once")));

        model.ReportError(first, null);
        model.ReportError(first, null, isRepeat: true);
        model.ReportError(Caught(Thrown(() => new IOException("disk"))), null);

        Assert.Equal("The same problem came once more. One other problem came too.", model.ErrorRepeatsText);
        Assert.Equal("The Designer ran into a problem and stopped what it was doing. You can continue working.", model.ErrorMessage);
        Assert.Equal("The crash log could not be written. Use \"Copy details\" to keep the report.", model.ErrorLogText);

        await model.CopyErrorDetailsCommand.ExecuteAsync(null);
        Assert.Equal("Copied the error details", model.StatusText);
        model.ContinueAfterErrorCommand.Execute(null);
        model.ReportError(first, null, isRepeat: true);

        Assert.False(model.IsErrorDialogOpen);
        Assert.Equal("The same error came again. The Designer kept your work", model.StatusText);

        model.ReportError(first, null);

        Assert.True(model.IsErrorDialogOpen);
        Assert.False(model.HasErrorRepeats);
    }
}

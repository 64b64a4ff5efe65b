using Garrarix.Pdf.Designer.Services;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Crash recovery on the desktop: the guard the app installs writes each report, and the
/// document's working copy, into the crash folder.</summary>
public sealed class CrashLogTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "garrarix-crash-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void A_fatal_error_leaves_its_report_and_the_documents_copy_in_the_folder()
    {
        var guard = new CrashGuard(new FileCrashLog(folder), "Desktop")
        {
            Snapshot = () => new CrashSnapshot("letter.axt", "<document><flow><text>Dear reader</text></flow></document>"),
        };

        guard.HandleFatalError(new InvalidOperationException("the layout broke"));

        var reports = Directory.GetFiles(folder, "crash-*.txt");
        var report = Assert.Single(reports);
        var text = File.ReadAllText(report);
        Assert.Contains("the layout broke", text);
        Assert.Contains("fatal (the app ended)", text);
        var copy = Assert.Single(Directory.GetFiles(folder, "*-letter.axt"));
        Assert.Equal("<document><flow><text>Dear reader</text></flow></document>", File.ReadAllText(copy));
        Assert.Contains(copy, text);
    }

    [Fact]
    public void Two_reports_of_the_same_moment_do_not_overwrite_each_other()
    {
        var log = new FileCrashLog(folder);
        var report = new CrashReport(DateTimeOffset.Now, CrashSource.Background, new IOException("disk"), "Desktop");

        var first = log.Write(report, null);
        var second = log.Write(report, null);

        Assert.NotEqual(first, second);
        Assert.True(File.Exists(first) && File.Exists(second));
    }
}

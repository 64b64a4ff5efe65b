/*
 * Checks how DefaultPdfFileProvider resolves a name: against a folder on disk, as a file URI, as a
 * data URI, or from an in-memory set. It also checks that web URLs and malformed data URIs are
 * refused with PdfFileAccessException, while a missing file returns null instead of throwing. The
 * disk test writes into a fresh temporary folder and deletes it in finally, even when an assertion
 * fails.
 */
using Garrarix.Pdf.Files;

namespace GarrarixPdf.Tests.Core;

public class FileProviderTests
{
    [Fact]
    public async Task ResolvesPathsDataUrisAndInMemoryFiles()
    {
        var folder = Directory.CreateTempSubdirectory("core-files-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "note.txt"), "on disk");
            var disk = new DefaultPdfFileProvider(new PhysicalPdfFileProvider(folder));

            var read = await disk.ReadAsync("note.txt");
            Assert.Equal("on disk"u8.ToArray(), read!.Data.ToArray());
            Assert.Equal("text/plain", read.MediaType);
            Assert.Equal("on disk"u8.ToArray(), disk.Read(new Uri(Path.Combine(folder, "note.txt")).AbsoluteUri)!.Data.ToArray());
            Assert.Null(disk.Read("missing.txt"));

            var data = disk.Read("data:text/plain;base64,SGk=")!;
            Assert.Equal("Hi"u8.ToArray(), data.Data.ToArray());
            Assert.Equal("text/plain", data.MediaType);

            var memory = new DefaultPdfFileProvider(new InMemoryPdfFileProvider().Add("img/a.png", new byte[] { 1, 2, 3 }));
            // A leading ".\" and backslashes still find the entry added as "img/a.png", and the
            // media type follows the extension.
            var image = memory.Read(@".\img\a.png")!;
            Assert.Equal(new byte[] { 1, 2, 3 }, image.Data.ToArray());
            Assert.Equal("image/png", image.MediaType);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void RefusesUrlsWhenUrlLoadingIsOffAndBadDataUris()
    {
        var provider = new DefaultPdfFileProvider(new InMemoryPdfFileProvider());

        Assert.Throws<PdfFileAccessException>(() => provider.Read("https://example.com/a.png"));
        Assert.Throws<PdfFileAccessException>(() => provider.Read("data:text/plain;base64,***"));
    }
}

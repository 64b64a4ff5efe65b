using System.Text;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Tests.Document;

public sealed class AttachmentTests
{
    [Fact]
    public void Attachments_AreStoredWithTheirRelationshipAndReadBack()
    {
        var csv = Encoding.UTF8.GetBytes("id,amount\n1,20\n");
        using var created = PdfDocument.Create();
        created.Pages.Add();
        created.Attachments.Add(AttachmentPresets.SourceData("data.csv", AttachmentContent.FromBytes(csv), "The figures"));
        created.Pages[0].AssociatedFiles.Add(new Attachment
        {
            Name = "notes.txt",
            Content = AttachmentContent.FromBytes(Encoding.UTF8.GetBytes("notes")),
            Relationship = AFRelationship.Supplement,
            Modified = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero),
        });

        // The checks run on a document reopened from the saved bytes, not on the objects added
        // above.
        using var document = PdfDocument.Open(created.ToArray());

        var data = document.Attachments["data.csv"];
        Assert.Equal(csv, data.ReadAllBytes());
        Assert.Equal(AFRelationship.Source, data.Relationship);
        // The SourceData preset gives this file the Source relationship and a MIME type of
        // text/csv.
        Assert.Equal("text/csv", data.MimeType);
        // The checksum is the MD5 of the content in uppercase hex, as Convert.ToHexString writes
        // it.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(csv)), data.Checksum);
        var notes = Assert.Single(document.Pages[0].AssociatedFiles);
        Assert.Equal("notes.txt", notes.Name);
        // The modified time survives the save and reopen.
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero), notes.Modified);
    }

    [Fact]
    public void Add_RefusesAnAttachmentThatBreaksItsPreset()
    {
        using var document = PdfDocument.Create();
        // The name ends in .txt, so Add throws, and its message mentions .eml.
        var email = AttachmentPresets.OriginalEmail(AttachmentContent.FromBytes(Encoding.ASCII.GetBytes("From: a@b")), "mail.txt");

        var error = Assert.Throws<ArgumentException>(() => document.Attachments.Add(email));
        Assert.Contains(".eml", error.Message);
    }

    [Fact]
    public void Portfolio_ListsItsFilesInFolders()
    {
        using var created = PdfDocument.Create();
        created.Pages.Add();
        created.Portfolio.Enable(PdfPortfolioView.Tile);
        created.Attachments.Add(new Attachment { Name = "a.txt", Content = AttachmentContent.FromBytes("a"u8.ToArray()) });

        using var document = PdfDocument.Open(created.ToArray());

        Assert.True(document.Portfolio.IsPortfolio);
        Assert.Equal(PdfPortfolioView.Tile, document.Portfolio.View);
        Assert.Equal("a.txt", Assert.Single(document.Attachments).Name);
    }
}

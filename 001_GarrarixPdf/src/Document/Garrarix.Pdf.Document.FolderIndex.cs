namespace Garrarix.Pdf.Document;

using System.Collections.Generic;

using Garrarix.Pdf.Objects;

/// <summary>
/// The portfolio folders and file memberships, indexed once. The file names are
/// stored by every folder, so walking a catalogue going through a dictionary for
/// each file turns its cost from quadratic into linear.
/// </summary>
internal sealed class FolderIndex
{
    readonly PdfPortfolio portfolio;
    Dictionary<Int32, PdfPortfolioFolder> _byId;
    Dictionary<Int32, List<PdfAttachment>> _files;
    (Int32, Int64, Int64, Int64) _readAt;

    public FolderIndex(PdfPortfolio portfolio) => this.portfolio = portfolio;

    /// <summary>
    /// Reading during a save is deliberate and does not disturb the index: nothing is
    /// added or removed then, and rebuilding here would rebuild at every one of the
    /// thousands of folders of a catalogue while it is being read out.
    /// </summary>
    public PdfPortfolioFolder Find(Int32 id)
    {
        Refresh();

        if (this._byId == null)
        {
            this._byId = [];

            foreach (PdfPortfolioFolder folder in this.portfolio.ReadFolders(this))
                this._byId.TryAdd(folder.Id, folder);
        }

        return this._byId.GetValueOrDefault(id);
    }

    public IReadOnlyList<PdfAttachment> FilesOf(PdfPortfolioFolder folder)
    {
        Refresh();

        if (this._files == null)
        {
            this._files = [];
            PdfAttachmentCollection attachments = this.portfolio.Document.Attachments;

            foreach ((String name, PdfObject file) in attachments.ReadTree())
            {
                // Entries that Create turns down are left out of every folder.
                if (attachments.Create(name, file, this) is not { } attachment)
                    continue;

                attachment.Locations = PdfAttachmentLocations.EmbeddedFiles;
                // Names that SplitKey cannot read, or that carry no folder, are grouped under -1,
                // the same key the root folder looks up below.
                var parent = PdfPortfolio.SplitKey(name)?.FolderId ?? -1;

                if (!this._files.TryGetValue(parent, out List<PdfAttachment> members))
                    this._files[parent] = members = [];

                members.Add(attachment);
            }
        }

        // The root folder, having no parent, always takes the -1 group whatever its own Id; a
        // folder with no files gets an empty list.
        return this._files.GetValueOrDefault(folder.Parent is null ? -1 : folder.Id) ?? [];
    }

    void Refresh()
    {
        PdfDocument document = this.portfolio.Document;
        PdfDictionary catalog = document.File.Catalog;

        PdfDictionary tree = catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(AttachmentNames.EmbeddedFiles);
        (Int32, Int64, Int64, Int64) stamp =
        (
            document.Attachments.Version,

            // The target is found once on reading, so what only replaces or lengthens
            // its entries must change the stamp too.
            tree?.Stamp ?? 0,
            tree?.GetArray(DocumentNames.Names)?.Stamp ?? 0,
            catalog.GetDictionary(AttachmentNames.Collection)?.Stamp ?? 0
        );

        // A change in any of the four parts drops both maps together; each is rebuilt only when
        // next asked for.
        if (stamp != this._readAt)
        {
            this._byId = null;
            this._files = null;
            this._readAt = stamp;
        }
    }
}

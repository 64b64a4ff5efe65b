/*
 * Holds a PDF's bytes and open options, and opens them as a PdfFile for import. It refuses a
 * document that stays locked, or one unlocked without owner access and without copy permission.
 * Both factories copy the bytes up front, so later changes to the caller's memory never reach
 * Open.
 */
namespace Garrarix.Pdf.Layout.Engine;

using Graphics;
using Objects;
using Security;

/// <summary>Where an <see cref="Embedded"/> page's content comes from: a
/// document's bytes, copied once, and the options to open them with.</summary>
internal sealed class ImportSource
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly PdfOpenOptions? _options;

    private ImportSource(ReadOnlyMemory<byte> data, string name, PdfOpenOptions? options)
    {
        _data = data;
        Name = name;
        _options = options;
    }

    /// <summary>How the document names itself: a file's name, never its path.</summary>
    public string Name { get; }

    public static ImportSource FromFile(string path, PdfOpenOptions? options = null) =>
        new(File.ReadAllBytes(path), Path.GetFileName(path), options);

    public static ImportSource FromMemory(ReadOnlyMemory<byte> data, PdfOpenOptions? options = null) =>
        new(data.ToArray(), "PDF in memory", options);

    public PdfFile Open()
    {
        var file = PdfFile.Open(_data, _options);
        if (file.IsLocked)
        {
            // The file is disposed before throwing because the caller never receives it.
            file.Dispose();
            throw new NotSupportedException(
                Name + " is encrypted and needs a password or certificate; pass them to Import as PdfOpenOptions.Password or Certificate.");
        }

        var security = file.Security;
        // A document with no security passes, and so does owner access; otherwise the granted
        // permissions must include Copy.
        if (security != null && security.IsUnlocked && !security.HasOwnerAccess &&
            !security.Permissions.HasFlag(PdfPermissions.Copy))
        {
            // The file is disposed here too, since the throw leaves no one holding it.
            file.Dispose();
            throw new PdfEncryptionException(
                Name + " was opened with a password that does not allow copying its content; import it with the owner password.",
                PdfEncryptionError.OwnerAccessRequired);
        }
        return file;
    }
}

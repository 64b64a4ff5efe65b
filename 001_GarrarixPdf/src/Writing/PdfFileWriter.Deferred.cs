using System.Buffers;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

internal sealed partial class PdfFileWriter
{
    /// <summary>
    /// Writes a stream whose body is still at its source, a piece at a time, encrypting it on
    /// the way when the output is encrypted. Its /Length is known before the body is read.
    /// </summary>
    private IEnumerable<bool> WriteDeferred(PdfOutput output, PlannedObject planned, PdfStream stream)
    {
        _entries[planned.Number] = PdfXrefEntry.InUse(output.Position, planned.Generation);
        var id = new PdfObjectId(planned.Number, planned.Generation);
        var crypt = IsEncryptNumber(planned.Number) ? null : _crypt;
        var dictionary = StoredDictionary(stream);
        var method = crypt?.StreamMethod(dictionary) ?? CryptMethod.None;
        var length = PdfSecurityHandler.EncryptedLength(method, stream.RawLength);

        WriteObjectHeader(output, planned.Number, planned.Generation);
        PdfObjectWriter.WriteDictionary(output,
            crypt is null ? dictionary : (PdfDictionary)crypt.EncryptValue(dictionary, id), 0, length);
        output.Write("\nstream\n"u8);
        if (method == CryptMethod.None)
        {
            foreach (var paced in stream.Deferred!.WriteTo(output))
                yield return paced;
        }
        else
        {
            using var encryptor = crypt!.OpenEncryptor(method, id, output);
            foreach (var paced in stream.Deferred!.WriteTo(encryptor))
                yield return paced;
            encryptor.Complete();
        }
        output.Write("\nendstream\nendobj\n"u8);
        yield return true;
    }
}

using Garrarix.Pdf.Forms;

namespace Garrarix.Pdf.Signatures;

/// <summary>Configuring the signing requirements of a signature field, before the form is saved.</summary>
public static class PdfSignatureFieldExtensions
{
    /// <summary>Configures a field's sign-up requirements — see <see cref="PdfSignatureFieldBuilder"/>.</summary>
    /// <param name="field">The field — signable, not yet signed.</param>
    /// <param name="configure">Configures the field; its changes are written when the form is saved.</param>
    public static PdfSignatureField ConfigureSigning(
        this PdfSignatureField field,
        Action<PdfSignatureFieldBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // A signed field's dictionary lies under its signature, so changing it would show as a
        // modification made after signing. The check comes before configure, so nothing is
        // written.
        if (field.IsSigned)
        {
            throw new InvalidOperationException(
                $"The field \"{field.FullName}\" is signed already; its workflow settings are covered by the signature.");
        }

        configure(new PdfSignatureFieldBuilder(field));
        return field;
    }
}

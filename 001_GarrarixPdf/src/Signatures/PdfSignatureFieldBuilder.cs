using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>Builds a signature form field: who must sign and what each signature then demands.</summary>
/// <remarks>
/// <para>A field with nothing written into it is signable by anyone, after anyone, locking
/// nothing. A form that agreements are signed through needs the rest of this class: a
/// <see cref="PdfSignatureSeedValue"/> offers the field to the certificates that may fill it,
/// <see cref="After"/> names the fields to be signed before it, and a
/// <see cref="PdfFieldLock"/> says which fields its signature then covers.</para>
/// <para>Both are prospective — a signature already made does not know about them, one still to
/// be made does not then alter what an earlier one covers.</para>
/// </remarks>
public sealed class PdfSignatureFieldBuilder
{
    /// <summary>Creates a builder for a field already added to a form.</summary>
    /// <param name="field">The field — written to until the form is saved.</param>
    internal PdfSignatureFieldBuilder(PdfSignatureField field)
    {
        Field = field;
    }

    /// <summary>Gets the field being built.</summary>
    public PdfSignatureField Field { get; }

    /// <summary>Freezes the fields a signature covers — every other field may still change.</summary>
    /// <param name="fields">Full names, children included — <see cref="PdfFieldLock.Include"/> covers those alone, <see cref="PdfFieldLock.Exclude"/> all but them.</param>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public PdfSignatureFieldBuilder Lock(PdfFieldLock fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // The license is checked before anything is written to the field.
        License.Require(LicensedFeature.SignatureWorkflows);
        // The document lock already requested on the field is kept, and LockDocument keeps the
        // field lock. Either order of the two calls ends with both in one entry, and each call
        // rewrites the whole entry.
        DocMdp? certification = WorkflowCos.RequestedLock(Field.Dictionary).Item2;
        WriteLock(fields, certification);
        return this;
    }

    /// <summary>Freezes the document itself, as a certification does.</summary>
    /// <param name="permissions">What the lock still permits.</param>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public PdfSignatureFieldBuilder LockDocument(DocMdp permissions)
    {
        License.Require(LicensedFeature.SignatureWorkflows);
        PdfFieldLock fields = WorkflowCos.RequestedLock(Field.Dictionary).Item1;
        WriteLock(fields, permissions);
        return this;
    }

    /// <summary>Fixes which certificates may sign this field, how, and with which reasons accepted.</summary>
    /// <param name="seedValue">The full description.</param>
    /// <remarks>
    /// The seed value is written as a separate dictionary the field points to; it replaces any
    /// seed value written before.
    /// </remarks>
    public PdfSignatureFieldBuilder SeedValue(PdfSignatureSeedValue seedValue)
    {
        ArgumentNullException.ThrowIfNull(seedValue);
        Store(SeedValueCos.SV, SeedValueCos.Write(seedValue));
        return this;
    }

    /// <summary>
    /// Fixes which certificates may sign this field, how, and with which reasons accepted — the
    /// same request as <see cref="SeedValue(PdfSignatureSeedValue)"/>, without assembling the
    /// value first.
    /// </summary>
    /// <param name="configure">Describes the constraint.</param>
    public PdfSignatureFieldBuilder SeedValue(Action<PdfSeedValueBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new PdfSeedValueBuilder();
        // configure runs before anything is stored, so an exception from it leaves the field as it
        // was.
        configure(builder);
        return SeedValue(builder.Value);
    }

    /// <summary>Requires the listed fields to have been signed before this one.</summary>
    /// <param name="fields">The fields, by their full, dot-separated names.</param>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public PdfSignatureFieldBuilder After(params string[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        License.Require(LicensedFeature.SignatureWorkflows);
        if (fields.Length == 0)
        {
            throw new ArgumentException("Name at least one field.", nameof(fields));
        }

        // The list starts from the names already on the field, so repeated calls add to it.
        // List.Contains compares strings ordinally, which skips duplicates.
        var named = new List<string>(WorkflowCos.After(Field.Dictionary));
        foreach (string field in fields)
        {
            ArgumentException.ThrowIfNullOrEmpty(field, nameof(fields));
            // Every name is checked before the dictionary is written, so a bad name anywhere
            // leaves the field unchanged.
            if (field == Field.FullName)
            {
                throw new ArgumentException(
                    "A field cannot be signed after itself.", nameof(fields));
            }

            if (!named.Contains(field))
            {
                named.Add(field);
            }
        }

        Field.Dictionary[WorkflowCos.SignAfter] = new PdfArray(named.Select(n => (PdfObject)new PdfString(n)));
        // Only one list stays on the field; a reader never sees the legacy entry beside the new
        // one.
        Field.Dictionary.Remove(WorkflowCos.LegacySignAfter);
        return this;
    }

    /// <summary>Writes a field lock together with a document lock; no field lock covers this field alone.</summary>
    private void WriteLock(PdfFieldLock fields, DocMdp? document)
    {
        // When no field lock has been requested, the lock written covers only this field.
        Store(WorkflowCos.Lock, WorkflowCos.WriteLock(fields ?? PdfFieldLock.Include(Field.FullName), document, WorkflowCos.SigFieldLock));
    }

    /// <summary>Stores a sub-dictionary in the field's own — in place, unless another field shares it.</summary>
    private void Store(PdfName key, PdfDictionary value)
    {
        // Rewriting in place is limited to a dictionary that no other field references, with
        // sharing judged by object number alone. Otherwise a new object is added, so another field
        // keeps its value.
        if (Field.Dictionary[key] is PdfReference reference
            && WorkflowCos.Resolve(reference) is PdfDictionary shared && !IsShared(key, reference))
        {
            // One instance, so the value lands where the field dictionary points.
            foreach (PdfName stale in shared.Keys.ToList())
            {
                shared.Remove(stale);
            }

            foreach ((PdfName name, PdfObject item) in value)
            {
                shared[name] = item;
            }

            return;
        }

        // A direct dictionary, or a shared one, is replaced by reference to a new object; the old
        // object is not removed.
        Field.Dictionary[key] = Field.Form.Document.File.Objects.Add(value);
    }

    /// <summary>Reports whether another field points at the same sub-dictionary.</summary>
    private bool IsShared(PdfName key, PdfReference reference) =>
        WorkflowCos.Fields(Field.Form.Document.File).Any(
            other => !ReferenceEquals(other.Dictionary, Field.Dictionary)
                     && other.Dictionary[key] is PdfReference shared
                     && shared.Id.Number == reference.Id.Number);
}

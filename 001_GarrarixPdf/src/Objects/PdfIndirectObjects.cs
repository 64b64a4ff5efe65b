namespace Garrarix.Pdf.Objects;

/// <summary>
/// The indirect objects of a <see cref="PdfFile"/>: those stored in the file, read when first
/// asked for, and those added, replaced or removed since it was opened.
/// </summary>
public sealed class PdfIndirectObjects
{
    private readonly PdfFile _file;

    internal PdfIndirectObjects(PdfFile file) => _file = file;

    /// <summary>The object numbered <paramref name="number"/>, or null when there is none.</summary>
    public PdfObject this[int number] => _file.ResolveNumber(number);

    /// <summary>The object <paramref name="id"/> names, or null when there is none.</summary>
    public PdfObject this[PdfObjectId id] => _file.Resolve(id);

    /// <summary>The numbers of the objects the file has now, in ascending order.</summary>
    public IEnumerable<int> Numbers => _file.CurrentNumbers();

    /// <summary>Whether an object numbered <paramref name="number"/> exists.</summary>
    public bool Contains(int number) => _file.Exists(number);

    /// <summary>Adds <paramref name="value"/> as a new indirect object and returns a reference to it.</summary>
    public PdfReference Add(PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var number = _file.NextObjectNumber();
        _file.SetEdit(number, value, 0);
        return new PdfReference(new PdfObjectId(number, 0), _file);
    }

    /// <summary>Replaces the object numbered <paramref name="number"/>, or adds it under that number.</summary>
    public void Set(int number, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _file.SetEdit(number, value, _file.GenerationOf(number));
    }

    /// <summary>Removes the object numbered <paramref name="number"/>; false when there was none.</summary>
    public bool Remove(int number)
    {
        if (!_file.Exists(number))
            return false;
        _file.SetEdit(number, null, _file.GenerationOf(number));
        return true;
    }

    /// <summary>Removes the object <paramref name="reference"/> names; false when there was none.</summary>
    public bool Remove(PdfReference reference) => Remove(reference.Id.Number);

    /// <summary>A reference to the object numbered <paramref name="number"/>, with its current generation.</summary>
    public PdfReference ReferenceTo(int number) => new(new PdfObjectId(number, _file.GenerationOf(number)), _file);
}

/*
 * Finds which numbered objects can still be reached from the file trailer and deletes the rest.
 * Both public methods return 0 without walking when the file is locked. Otherwise they compute the
 * reachable set once and remove each unreachable object that is not an object stream or
 * cross-reference stream. The return value counts only the removals the object table reports as
 * done.
 */
namespace Garrarix.Pdf.Document;

using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

/// <summary>Discovery of the objects that nothing in the document refers to any more.</summary>
internal static class PdfObjectGraph
{
    public static int RemoveUnused(PdfFile file)
    {
        if (file.IsLocked)
        {
            return 0;
        }
        HashSet<int> reachable = Reachable(file);
        int removed = 0;
        // The numbers are copied to a list first because objects are removed from the same table
        // while the loop runs.
        foreach (int number in file.Objects.Numbers.ToList())
        {
            if (!reachable.Contains(number) && !IsContainer(file, number) && file.Objects.Remove(number))
            {
                removed++;
            }
        }
        return removed;
    }

    public static int RemoveUnreachable(PdfFile file, IReadOnlyCollection<int> candidates)
    {
        // An empty candidate list skips the whole trailer walk.
        if (file.IsLocked || candidates.Count == 0)
        {
            return 0;
        }
        HashSet<int> reachable = Reachable(file);
        int removed = 0;
        foreach (int number in candidates)
        {
            if (!reachable.Contains(number) && !IsContainer(file, number) && file.Objects.Remove(number))
            {
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Performs a depth-first walk from every trailer value. The result holds object numbers only,
    /// so generations are ignored.
    /// </summary>
    private static HashSet<int> Reachable(PdfFile file)
    {
        HashSet<int> found = [];
        Stack<PdfObject> stack = [];
        foreach ((PdfName _, PdfObject value) in file.Trailer)
        {
            stack.Push(value);
        }
        while (stack.Count > 0)
        {
            switch (stack.Pop())
            {
                case PdfReference reference:
                    // The number is recorded before the object is loaded. An object that fails to
                    // parse therefore still counts as reachable and is kept, and a cycle of
                    // references ends here.
                    if (found.Add(reference.Id.Number))
                    {
                        try
                        {
                            stack.Push(file.Peek(reference.Id));
                        }
                        catch (PdfParseException)
                        {
                        }
                    }
                    break;
                case PdfDictionary dictionary:
                    foreach ((PdfName _, PdfObject value) in dictionary)
                    {
                        stack.Push(value);
                    }
                    break;
                case PdfArray array:
                    foreach (PdfObject item in array)
                    {
                        stack.Push(item);
                    }
                    break;
                // Only the stream's dictionary is followed. References inside stream data are not
                // scanned.
                case PdfStream stream:
                    stack.Push(stream.Dictionary);
                    break;
            }
        }
        return found;
    }

    // Object streams and cross-reference streams are kept even when nothing refers to them.
    private static bool IsContainer(PdfFile file, int number)
    {
        // An unedited object stored compressed lives inside an object stream and is never a container itself.
        if (!file.TryGetEdit(number, out _) && file.CrossReference.TryGetEntry(number, out PdfXrefEntry entry)
            && entry.Type == PdfXrefEntryType.Compressed)
        {
            return false;
        }
        // An object that cannot be parsed is not treated as a container, so it is removed when
        // nothing reaches it.
        try
        {
            return file.PeekNumber(number, out _) is PdfStream stream
                && stream.Dictionary.GetName(PdfName.Type) is { } type
                && (type.Equals(PdfName.ObjStm) || type.Equals(PdfName.XRef));
        }
        catch (PdfParseException)
        {
            return false;
        }
    }
}

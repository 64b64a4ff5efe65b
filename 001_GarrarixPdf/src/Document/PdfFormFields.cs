using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Keeps the catalogue's interactive form true to the pages, per §12.7.2: every field widget a
/// page holds is reachable from /AcroForm, and nothing in the form is counted against a page it
/// has gone.
/// </summary>
internal static class PdfFormFields
{
    /// <summary>
    /// The /AcroForm the file already has, or a fresh one in its place (§12.7.2).
    /// </summary>
    public static PdfDictionary EnsureAcroForm(PdfDocument document)
    {
        PdfDictionary catalog = document.File.Catalog;
        PdfDictionary? form = catalog.GetDictionary(DocumentNames.AcroForm);
        if (form is null)
        {
            form = [];
            // The new form is stored as an indirect object, and the catalogue refers to it.
            catalog[DocumentNames.AcroForm] = document.File.Objects.Add(form);
        }

        // An existing form without /Fields gets an empty one, so callers can always add to it.
        if (form.GetArray(DocumentNames.Fields) is null)
        {
            form[DocumentNames.Fields] = new PdfArray();
        }

        return form;
    }

    /// <summary>
    /// The top-level field of the form that carries <paramref name="name"/>, or <see langword="null"/>.
    /// </summary>
    public static PdfReference? FindRoot(PdfDocument document, string name)
    {
        PdfArray? fields = document.File.Catalog.GetDictionary(DocumentNames.AcroForm)?.GetArray(DocumentNames.Fields);
        if (fields is null)
        {
            return null;
        }

        foreach (PdfObject entry in fields)
        {
            // Direct dictionaries in /Fields are skipped: only an indirect root can be returned.
            if (entry is not PdfReference root)
            {
                continue;
            }

            // An ordinal, case-sensitive match against the top-level /T alone.
            if (root.Resolve() is PdfDictionary field && Cos.Text(field.Get(DocumentNames.T)) == name)
            {
                return root;
            }
        }

        return null;
    }

    /// <summary>
    /// A top-level field name led by <paramref name="name"/> with "_2", "_3", ... on it, as far as
    /// it needs, until the form no longer carries it. One topmost field does not take the name of
    /// another: §12.7.3.1 reserves the whole name for the field it descends from.
    /// </summary>
    public static string FreeName(PdfDocument document, string name)
    {
        // Starts at _2 and never returns the bare name, even when it is free. For example, with
        // "Name" and "Name_2" taken, this gives "Name_3". Each candidate rescans /Fields.
        for (int i = 2; ; i++)
        {
            string candidate = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name}_{i}");
            if (FindRoot(document, candidate) is null)
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// The root of the field that <paramref name="field"/> — number <paramref name="number"/> in
    /// its file — descends from: the topmost ancestor reached through /Parent, and its object
    /// number. A field with no parent comes back as itself with <paramref name="number"/>.
    /// </summary>
    public static (PdfDictionary Root, int Number) RootOf(PdfDictionary field, int number)
    {
        PdfDictionary current = field;

        // Each step climbs to a parent, which can only be a field.
        const int MaxDepth = 64;
        // After 64 climbs the last dictionary reached is returned, even if it still has a parent.
        for (int climbed = 0; climbed < MaxDepth; climbed++)
        {
            // A /Parent held directly rather than by reference ends the climb there.
            if (current[PdfName.Parent] is not PdfReference { } parent)
            {
                break;
            }

            if (parent.Resolve() is not PdfDictionary ancestor)
            {
                break;
            }

            current = ancestor;
            // The number follows the reference just climbed, so it always names the dictionary in
            // current.
            number = parent.Id.Number;
        }

        return (current, number);
    }

    /// <summary>
    /// The widget annotations a page holds — §12.5.6.19's /Subtype /Widget, the record that puts a
    /// field on a page — each with the number of its object in the page's file, or -1 for one held
    /// directly in the dictionary, where there is no such object.
    /// </summary>
    public static IEnumerable<(PdfDictionary Widget, int Number)> WidgetsOf(PdfDictionary page)
    {
        if (page.GetArray(DocumentNames.Annots) is not { } annots)
        {
            yield break;
        }

        foreach (PdfObject entry in annots)
        {
            if (entry.Resolve() is not PdfDictionary widget || !DocumentNames.Widget.Equals(widget.GetName(PdfName.Subtype)))
            {
                continue;
            }

            yield return (widget, entry is PdfReference { Id: var id } ? id.Number : -1);
        }
    }

    /// <summary>
    /// Whether bringing <paramref name="pages"/> into <paramref name="target"/> would put two
    /// differing fields under one name in the target's interactive form — §12.7.3.2, which lets
    /// homonymous fields be the same field but says nothing of a viewer's knowing which of two
    /// different ones a value set for a name belongs to. The first clash found throws. Nothing of
    /// the target's changes.
    /// </summary>
    public static void CheckConflicts(PdfDocument target, IEnumerable<PdfPage> pages)
    {
        var incoming = new Dictionary<string, (PdfDocument Document, int Root)>(StringComparer.Ordinal);
        foreach (PdfPage page in pages)
        {
            bool sameFile = ReferenceEquals(page.Document, target);
            foreach ((PdfDictionary widget, int number) in WidgetsOf(page.Dictionary))
            {
                // Two widgets of one field stand for it and may share a name; the root whose
                // /Parent chain gives the field its name is what is tested.
                (PdfDictionary root, int rootNumber) = RootOf(widget, number);

                // A field of the target's own pages with a parent is already in its form; only a
                // widget that is its own root is tested there.
                if (sameFile && !ReferenceEquals(root, widget))
                {
                    continue;
                }

                // A root with no /T, or an empty one, has no name to clash under.
                if (Cos.Text(root.Get(DocumentNames.T)) is not { Length: > 0 } name)
                {
                    continue;
                }

                if (incoming.TryGetValue(name, out (PdfDocument Document, int Root) earlier))
                {
                    // Two fields are one only when they are the same object of the one file: a
                    // direct field holds no record of its own to be found by, and is never it.
                    if (!ReferenceEquals(earlier.Document, page.Document) || earlier.Root != rootNumber
                        || rootNumber < 0 || sameFile)
                    {
                        throw Clash(name);
                    }

                    continue;
                }

                // The first use of a name in the incoming pages is checked against the target's
                // top-level fields. Later uses are settled against the entry recorded below.
                if (FindRoot(target, name) is not null)
                {
                    throw Clash(name);
                }

                // Recorded only after both tests pass. The map is local, so a throw leaves the
                // target untouched.
                incoming[name] = (page.Document, rootNumber);
            }
        }
    }

    /// <summary>
    /// Removes the form trace of <paramref name="page"/>'s field widgets, before a page that held
    /// them goes: §12.7.2's rule that a page's annotations go with it. The page's own page tree is
    /// the caller's to take down.
    /// </summary>
    public static void RemoveWidgetsOf(PdfDocument document, PdfPage page)
    {
        var widgets = new List<(PdfDictionary, int)>();
        // The whole list is taken before removal starts. The page's /Annots is not changed here.
        widgets.AddRange(WidgetsOf(page.Dictionary));

        RemoveWidgets(document, widgets);
    }

    /// <summary>
    /// The removal of <see cref="RemoveWidgetsOf"/>, for the records themselves: each given widget
    /// leaves its parent's /Kids, or the form's /Fields when it has no parent, and an emptied
    /// field leaves its own parent in turn, all the way up.
    /// </summary>
    public static void RemoveWidgets(
        PdfDocument document,
        IReadOnlyList<(PdfDictionary Widget, int Number)> widgets)
    {
        PdfDictionary? form = document.File.Catalog.GetDictionary(DocumentNames.AcroForm);
        foreach ((PdfDictionary widget, int number) in widgets)
        {
            // A widget found under no number has no reference to be taken out of an array.
            if (number < 0)
            {
                continue;
            }

            int child = number;
            PdfDictionary current = widget;

            // A field is never its own ancestor; the bound is defensive against a cyclic /Parent chain.
            const int MaxDepth = 64;
            for (int climbed = 0; climbed < MaxDepth; climbed++)
            {
                PdfArray? holding;
                PdfDictionary? parent = null;
                if (current[PdfName.Parent] is PdfReference { } link
                    && link.Resolve() is PdfDictionary located)
                {
                    parent = located;
                    holding = located.GetArray(PdfName.Kids);
                }
                else
                {
                    // With no parent, or one that does not resolve, the widget is sought in
                    // /Fields; with no form at all the climb stops.
                    holding = form?.GetArray(DocumentNames.Fields);
                }

                // A reference not found ends the climb, and the ancestors above are left as they
                // are.
                if (holding is null || !RemoveReference(holding, child))
                {
                    break;
                }

                // An emptied field leaves the form or the field it descends from, which may empty in turn.
                if (holding.Count > 0 || parent is null)
                {
                    break;
                }

                // Parent is set only when /Parent was a reference, so this cast holds. It is
                // re-read to get the number the parent's own holder lists it under.
                child = ((PdfReference)current[PdfName.Parent]!).Id.Number;
                current = parent;
            }
        }
    }

    private static bool RemoveReference(PdfArray array, int number)
    {
        for (int i = 0; i < array.Count; i++)
        {
            // Matches the object number alone and removes only the first entry with it.
            if (array[i] is PdfReference { Id.Number: var entry } && entry == number)
            {
                array.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    private static InvalidOperationException Clash(string name)
        => new($"The form field name \"{name}\" is already used in the target document; nothing was copied.");
}

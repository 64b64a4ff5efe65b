using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Assembles the field tree from the flat /Kids lists the file holds, and
/// resolves what hangs from a field — inherited attributes, full names
/// and the widgets that draw it.
/// </summary>
internal static class FieldTree
{
    /// <summary>
    /// Walks the form's /Fields depth-first.  Each terminal field is
    /// reported once, with every widget beneath it attached.
    /// </summary>
    public static List<PdfFormField> Collect(PdfForm form)
    {
        var fields = new List<PdfFormField>();

        // A form without /AcroForm or /Fields gives an empty list.
        if (form.AcroForm?.GetArray(FormNames.Fields) is not { } roots)
            return fields;

        // Dictionaries are compared by reference, so one reached twice, through a loop in /Kids or
        // a shared kid, is walked and reported once.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var item in roots)
            Walk(form, item, parentName: null, depth: 0, visited, fields);

        return fields;
    }

    /// <summary>
    /// A kid that is only a widget annotation: it has no /T and no /Kids,
    /// and is marked a widget by its /Subtype or carries a /Rect.
    /// </summary>
    public static bool IsWidgetKid(PdfDictionary kid) =>
        !kid.ContainsKey(FormNames.T) && kid.GetArray(PdfName.Kids) is null &&
        (FormNames.Widget.Equals(kid.GetName(PdfName.Subtype)) || kid.ContainsKey(FormNames.Rect));

    /// <summary>
    /// The full name of a field entry.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The /T of the entry and of each of its parents, joined by dots,
    /// outermost first.  An entry that is no dictionary is read as text.
    /// </para>
    /// </remarks>
    public static string? NameOf(PdfObject entry)
    {
        if (entry.Resolve() is not PdfDictionary start)
            return FormCos.Text(entry);

        var parts = new List<string>();
        var node = start;
        // The depth cap ends a /Parent chain that loops back on itself.
        for (int depth = 0; node is not null && depth <= 64; depth++)
        {
            if (FormCos.Text(node.Get(FormNames.T)) is { } name)
                parts.Insert(0, name);
            node = node.GetDictionary(PdfName.Parent);
        }

        // When no entry on the chain has a /T, the name is null.
        return parts.Count > 0 ? string.Join('.', parts) : null;
    }

    private static void Walk(
        PdfForm form, PdfObject item, string? parentName, int depth,
        HashSet<PdfDictionary> visited, List<PdfFormField> fields)
    {
        // Branches deeper than 64 levels are dropped.
        if (depth > 64 || item.Resolve() is not PdfDictionary node || !visited.Add(node))
            return;

        string? own = FormCos.Text(node.Get(FormNames.T));
        // An entry without /T takes its parent's name, so name is never null here. "a" under "b"
        // gives "b.a", and a name under an empty one gets no leading dot.
        string? name = own is null
            ? parentName ?? string.Empty
            : parentName is null or ""
                ? own
                : parentName + "." + own;

        var kids = node.GetArray(PdfName.Kids);
        var fieldKids = new List<PdfObject>();
        var widgetKids = new List<(PdfDictionary Dict, PdfReference? Reference)>();

        if (kids is not null)
        {
            foreach (var kidObj in kids)
            {
                if (kidObj.Resolve() is not PdfDictionary kid)
                    continue;
                // Widget kids attach to this node; every other dictionary kid is walked as a
                // field. Kids that are no dictionary are skipped.
                if (IsWidgetKid(kid))
                    widgetKids.Add((kid, kidObj as PdfReference));
                else
                    fieldKids.Add(kidObj);
            }
        }

        if (fieldKids.Count > 0)
        {
            foreach (var child in fieldKids)
                Walk(form, child, name, depth + 1, visited, fields);
            return;
        }

        // A childless field whose own dictionary is the widget — marked so
        // by its /Subtype or carrying a /Rect — is its own widget.  One that
        // is neither is a field still, with no widgets.
        if ((kids is null || kids.Count == 0) &&
            (FormNames.Widget.Equals(node.GetName(PdfName.Subtype)) || node.ContainsKey(FormNames.Rect)))
            widgetKids.Add((node, item as PdfReference));

        var field = Create(form, node, item as PdfReference, name!);
        if (field is null)
            return; // no recognised type: nothing that can be filled in

        foreach (var (dict, reference) in widgetKids)
            field.AddWidget(new PdfFormWidget(field, dict, reference));

        fields.Add(field);
    }

    private static PdfFormField? Create(
        PdfForm form, PdfDictionary node, PdfReference? reference, string name)
    {
        // /FT and /Ff are inherited, so a kid without them takes its parents' values. A missing
        // /Ff reads as no flags.
        var type = FormCos.Inherited(node, FormNames.FT) as PdfName;
        var flags = (PdfFieldFlags)(int)FormCos.Number(FormCos.Inherited(node, FormNames.Ff), 0);

        if (type is null)
            return null;

        if (type.Equals(FormNames.Tx))
            return new PdfTextField(form, node, reference, name);

        if (type.Equals(FormNames.Ch))
            return new PdfChoiceField(form, node, reference, name);

        if (type.Equals(FormNames.Sig))
            return new PdfSignatureField(form, node, reference, name);

        if (!type.Equals(FormNames.Btn))
            return null;

        // PushButton is tested before Radio, so a button with both flags is a push button. A
        // button with neither flag is a check box.
        if (flags.HasFlag(PdfFieldFlags.PushButton))
            return new PdfPushButtonField(form, node, reference, name);

        return flags.HasFlag(PdfFieldFlags.Radio)
            ? new PdfRadioButtonField(form, node, reference, name)
            : new PdfCheckBoxField(form, node, reference, name);
    }
}

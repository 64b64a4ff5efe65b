using System;
using System.Collections.Generic;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// A field in the document's interactive form — terminal or not — resolved from the
/// AcroForm tree together with every field attribute it inherits. A field carries the
/// user's answer and a set of widgets, and widgets are what put the answer on the page.
/// </summary>
public abstract class PdfFormField
{
    private readonly List<PdfFormWidget> _widgets = [];

    private protected PdfFormField(
        PdfForm form, PdfDictionary dictionary, PdfReference? reference, string? fullName)
    {
        Form = form;
        Dictionary = dictionary;
        Reference = reference;
        FullName = fullName;
    }

    /// <summary>What kind of field this is.</summary>
    public abstract PdfFieldKind Kind { get; }

    /// <summary>The field's current values; empty when it holds none.</summary>
    public abstract IReadOnlyList<string> GetValues();

    /// <summary>Sets the field's values.</summary>
    public abstract void SetValues(IReadOnlyList<string> values);

    /// <summary>The form this field belongs to.</summary>
    public PdfForm Form { get; }

    /// <summary>The field's own dictionary.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>The field's own reference; <see langword="null"/> when the field object is direct.</summary>
    public PdfReference? Reference { get; }

    /// <summary>
    /// The field's <i>fully qualified name</i> — its own <c>T</c> joined to its ancestors' by
    /// periods (§12.7.4.2). This is the stable identifier for a form: it is what other PDF
    /// software uses to tell fields apart, and it stays the same when the page lays the fields
    /// out differently. <see langword="null"/> when nothing in the chain has a name.
    /// </summary>
    public string? FullName { get; }

    /// <summary>
    /// The field's <i>partial</i> name — the <c>T</c> entry on its own dictionary (§12.7.3.1).
    /// For a terminal field this is the part that distinguishes it among its siblings.
    /// </summary>
    public string PartialName => FormCos.Text(Dictionary.Get(FormNames.T)) ?? string.Empty;

    /// <summary>
    /// The user-visible alternate name (<c>TU</c>) — what a viewer should show in place of
    /// <see cref="FullName"/>. <see langword="null"/> when none is given.
    /// </summary>
    public string? AlternateName
    {
        get => FormCos.Text(Dictionary.Get(FormNames.TU));
        set => Dictionary[FormNames.TU] = value == null ? null : new PdfString(value);
    }

    /// <summary>
    /// The <c>TM</c> mapping name offered to an assistive technology in place of
    /// <see cref="FullName"/> — a stable external identifier for the field.
    /// <see langword="null"/> when none is given.
    /// </summary>
    public string? MappingName => FormCos.Text(Dictionary.Get(FormNames.TM));

    /// <summary>
    /// The behaviour flags, <i>inherited</i> through the field tree (§12.7.5.2) — a value set
    /// on a parent applies to its children. A field that sets none inherits them all.
    /// </summary>
    public PdfFieldFlags Flags
    {
        // Ff is looked up through the parent chain and reads as 0 when no field in it sets one.
        // The setter writes only this field's own entry, which then shadows whatever was
        // inherited.
        get => (PdfFieldFlags)(int)FormCos.Number(FormCos.Inherited(Dictionary, FormNames.Ff), 0);
        set => Dictionary[FormNames.Ff] = PdfInteger.Of((int)value);
    }

    /// <summary>Whether the field is read-only — a viewer shows it but takes no input.</summary>
    public bool IsReadOnly
    {
        get => Flags.HasFlag(PdfFieldFlags.ReadOnly);
        set => SetFlag(PdfFieldFlags.ReadOnly, value);
    }

    /// <summary>Whether the field must carry a value for the form to be submitted.</summary>
    public bool IsRequired
    {
        get => Flags.HasFlag(PdfFieldFlags.Required);
        set => SetFlag(PdfFieldFlags.Required, value);
    }

    /// <summary>Whether the field is left out when the form is submitted to a server.</summary>
    public bool IsNoExport => Flags.HasFlag(PdfFieldFlags.NoExport);

    /// <summary>Whether the field currently holds any value. A never-set button or choice field may not.</summary>
    public bool IsEmpty => GetValues().Count == 0;

    /// <summary>
    /// The widgets that realise this field — its visible (or, for an invisible field,
    /// merely locatable) appearances on the pages.
    /// </summary>
    public IReadOnlyList<PdfFormWidget> Widgets => _widgets;

    /// <summary>Sets the field's value: the text of a text field or the name of a button's state.</summary>
    /// <remarks>Use <see cref="SetValues"/> to set several values at once.</remarks>
    public void SetValue(string? value) => SetValues(value != null ? [value] : Array.Empty<string>());

    /// <summary>Sets the field's value back to its inherited default value, <c>DV</c>; clears it when there is none.</summary>
    public virtual void Reset()
    {
        var defaultValue = FormCos.Inherited(Dictionary, FormNames.DV);
        // DV is inherited like V. With none anywhere in the chain, the values are set to an empty
        // list, which clears the field.
        SetValues(defaultValue == null ? new List<string>() : ValuesOf(defaultValue));
    }

    /// <summary>
    /// Regenerates the appearance of every widget for the field's current value, so the
    /// form shows what has been typed.
    /// </summary>
    public void UpdateAppearance()
    {
        // A field with no widgets changes nothing on the page.
        foreach (var widget in _widgets)
        {
            AppearanceGenerator.Generate(this, widget);
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"{Kind} {FullName}";

    /// <summary>
    /// V is inherited, so a child with no V of its own reports its parent's value.
    /// </summary>
    internal PdfObject? RawValue => FormCos.Inherited(Dictionary, FormNames.V);

    /// <summary>
    /// Turns a V or DV object into strings: each text item of an array, the decoded text of a
    /// stream, or a single text value. Items that give no text are skipped, so the list can be
    /// shorter than the array or empty.
    /// </summary>
    internal static List<string> ValuesOf(PdfObject value)
    {
        var list = new List<string>();
        var resolved = value.Resolve();
        if (resolved is PdfArray array)
        {
            foreach (var item in array)
            {
                var text = FormCos.Text(item);
                if (text != null) list.Add(text);
            }
        }
        else if (resolved is PdfStream stream)
        {
            // A value can be a stream; one that cannot be decoded yields no value.
            try { list.Add(new PdfString(stream.ReadDecoded()).ToText()); }
            catch (Exception ex) when (ex is PdfParseException or System.IO.InvalidDataException or NotSupportedException) { }
        }
        else
        {
            var text = FormCos.Text(value);
            if (text != null) list.Add(text);
        }
        return list;
    }

    internal void WriteValue(PdfObject value)
    {
        // The form is notified while the previous V is still stored, before the new value replaces
        // it.
        Form.OnValueChanging();
        // V is always written on this field's own dictionary, even when the value read until now
        // was inherited from a parent.
        Dictionary[FormNames.V] = value;
    }

    private protected void RequireValueField()
    {
        // Push buttons and signature fields are refused because neither holds a value that can be
        // set as text.
        if (Kind is PdfFieldKind.PushButton or PdfFieldKind.Signature)
        {
            throw new NotSupportedException($"A {Kind} field holds no value that can be set as text.");
        }
    }

    /// <summary>
    /// Reads the flags as inherited and writes the whole result into this field's own Ff. Bits that
    /// came from an ancestor become local and no longer follow later changes to that ancestor.
    /// </summary>
    private void SetFlag(PdfFieldFlags flag, bool on) =>
        Flags = on ? Flags | flag : Flags & ~flag;

    internal void AddWidget(PdfFormWidget widget) => _widgets.Add(widget);
}

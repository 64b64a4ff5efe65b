using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// The form fields an <see cref="IContent"/> takes -- each a widget annotation with a field of the document's
/// interactive form (<see href="https://www.adobe.com/go/pdfreference">PDF 32000-2:2020</see> §12.7).
/// </summary>
/// <remarks>
/// Width and height left open, a field takes the size its kind gives it; a check box or radio button has a
/// side of its own, its size.
/// </remarks>
public static class FormFieldContent
{
    /// <summary>
    /// A field the reader fills in with text -- a single line, or several with
    /// <paramref name="multiline"/>.
    /// </summary>
    /// <param name="name">The field's name: the key the export holds its value under.</param>
    /// <param name="width">The cell's width to fill, or <see langword="null"/> for what is left of its slot.</param>
    /// <param name="height">The field's height, or <see langword="null"/> for the default.</param>
    /// <param name="value">The field's starting value, or <see langword="null"/> for an empty field.</param>
    /// <param name="tooltip">What the viewer says of the field, or <see langword="null"/> for none.</param>
    /// <param name="multiline">Several lines of text rather than one.</param>
    /// <param name="maxLength">The most characters the field takes, or 0 for no limit.</param>
    /// <param name="required">The export will not do without the field.</param>
    /// <param name="readOnly">The reader will not change the field; it shows and is exported.</param>
    /// <param name="fontSize">The text's size in points, or <see langword="null"/> for the default.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxLength"/> is negative.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, a size is not positive, or <paramref name="value"/>
    /// is longer than <paramref name="maxLength"/> allows.
    /// </exception>
    public static IContent TextField(
        this IContent content,
        string name,
        double? width = null,
        double? height = null,
        string? value = null,
        string? tooltip = null,
        bool multiline = false,
        int maxLength = 0,
        bool required = false,
        bool readOnly = false,
        double? fontSize = null)
    {
        // Content is checked first, so a null content throws ArgumentNullException whatever else
        // is wrong.
        ArgumentNullException.ThrowIfNull(content);
        // 0 means no limit, so only negatives are refused here.
        ArgumentOutOfRangeException.ThrowIfNegative(maxLength);

        // This applies only with a limit: maxLength 5 and value abcdef (6 characters) throws,
        // while maxLength 0 takes any length. Length counts UTF-16 code units, so a character
        // outside the Basic Multilingual Plane counts as two. The check runs before the name's, so
        // it is the one reported when both are wrong.
        if (maxLength > 0 && value is { } typed && typed.Length > maxLength)
        {
            throw new ArgumentException(
                $"The value has {typed.Length} characters, more than the {maxLength} the field takes.",
                nameof(value));
        }

        // An empty value is stored as null, so "" and null both give an empty field. A blank
        // tooltip is dropped and any other is trimmed.
        var spec = new FormFieldSpec(FormFieldKind.Text, FormFieldSpec.CheckName(name))
        {
            Width = FormFieldSpec.Positive(width, nameof(width)),
            Height = FormFieldSpec.Positive(height, nameof(height)),
            Value = string.IsNullOrEmpty(value) ? null : value,
            Tooltip = string.IsNullOrWhiteSpace(tooltip) ? null : tooltip.Trim(),
            Multiline = multiline,
            MaxLength = maxLength,
            Required = required,
            ReadOnly = readOnly,
            FontSize = FormFieldSpec.Positive(fontSize, nameof(fontSize)),
        };

        return Add(content, spec);
    }

    /// <summary>A check box -- on or off.</summary>
    /// <param name="name">The field's name.</param>
    /// <param name="size">The side of the box, 12 by default.</param>
    /// <param name="isChecked">Started checked.</param>
    /// <param name="tooltip">What the check box stands for, <see langword="null"/> for none.</param>
    /// <param name="exportValue">What the export holds while the box is on, <c>Yes</c> by default.</param>
    /// <param name="required">The export will not do without an answer.</param>
    /// <param name="readOnly">The reader will not change the answer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="exportValue"/> is <c>Off</c> or
    /// empty -- <c>Off</c> is the name of the unchecked state -- or <paramref name="size"/> is not positive.
    /// </exception>
    public static IContent CheckBox(
        this IContent content,
        string name,
        double size = 12,
        bool isChecked = false,
        string? tooltip = null,
        string exportValue = "Yes",
        bool required = false,
        bool readOnly = false)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The export value names the on state, so it may be neither blank nor Off, the unchecked
        // state's name.
        ArgumentException.ThrowIfNullOrWhiteSpace(exportValue);
        // PDF names are case-sensitive and this comparison is ordinal, so only the exact text Off
        // is refused.
        if (exportValue == "Off")
        {
            throw new ArgumentException(
                "Off is the name of the unchecked state; choose another export value.",
                nameof(exportValue));
        }

        // One side serves as both width and height, which keeps the box square. It is checked
        // before the name, so a bad size is reported first.
        var side = FormFieldSpec.Positive(size, nameof(size));
		var spec = new FormFieldSpec(FormFieldKind.CheckBox, FormFieldSpec.CheckName(name))
		{
			Width = side,
			Height = side,
			Checked = isChecked,
			Tooltip = string.IsNullOrWhiteSpace(tooltip) ? null : tooltip.Trim(),
			ExportValue = exportValue,
			Required = required,
			ReadOnly = readOnly,
		};

        return Add(content, spec);
    }

    /// <summary>A drop-down list of <paramref name="options"/>; <paramref name="editable">editable</paramref>, the reader may type a value that is not one of them.</summary>
    /// <param name="name">The field's name; the key the export holds its value under.</param>
    /// <param name="options">What the list offers; at least one.</param>
    /// <param name="value">The value it starts with, <see langword="null"/> for none -- an option's export value, else free text on an editable box.</param>
    /// <param name="width">The cell's width to fill, or <see langword="null"/> for what is left of its slot.</param>
    /// <param name="height">The list's height, or <see langword="null"/> for the default.</param>
    /// <param name="editable">The reader may type something else in.</param>
    /// <param name="tooltip">What the list stands for, <see langword="null"/> for none.</param>
    /// <param name="required">The export will not do without an answer.</param>
    /// <param name="readOnly">The reader will not change it.</param>
    /// <param name="fontSize">The text's size in points, or <see langword="null"/> for the default.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="options"/> are not valid, a size is
    /// not positive, or <paramref name="value"/> is not an option of a box that is not editable.
    /// </exception>
    public static IContent ComboBox(
        this IContent content,
        string name,
        IEnumerable<FormOption> options,
        string? value = null,
        double? width = null,
        double? height = null,
        bool editable = false,
        string? tooltip = null,
        bool required = false,
        bool readOnly = false,
        double? fontSize = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The checks below run against the list CheckOptions returns, not against the sequence
        // passed in.
        var options1 = FormFieldSpec.CheckOptions(options, nameof(options));
        // An empty value counts as none, and this happens before the option test, so "" never
        // throws.
        value = string.IsNullOrEmpty(value) ? null : value;
        // Matching is ordinal on Value, not on Text. With option (us, United States), the value
        // United States is refused unless the box is editable, which takes any text.
        if (value is not null && !editable && !options1.Exists(o => o.Value == value))
        {
            throw new ArgumentException(
                "'" + value + "' is not an option of the combo box; give one of its export values, or make it editable.",
                nameof(value));
        }

        var spec = new FormFieldSpec(FormFieldKind.ComboBox, FormFieldSpec.CheckName(name))
        {
            Options = options1,
            Value = value,
            Width = FormFieldSpec.Positive(width, nameof(width)),
            Height = FormFieldSpec.Positive(height, nameof(height)),
            Editable = editable,
            Tooltip = Tooltip(tooltip),
            Required = required,
            ReadOnly = readOnly,
            FontSize = FormFieldSpec.Positive(fontSize, nameof(fontSize)),
        };

        return Add(content, spec);
    }

    /// <summary>
    /// A list of <paramref name="options"/> the export will report <paramref name="selected"/> of;
    /// <paramref name="multiSelect">several may be selected</paramref> together.
    /// </summary>
    /// <param name="name">The field's name; the key the export holds its value under.</param>
    /// <param name="options">What the list offers; at least one.</param>
    /// <param name="selected">
    /// What the list starts selected -- with <paramref name="multiSelect"/> off, at most one; every entry is a
    /// <see cref="FormOption.Value"/> of an option, kept in the options' order.
    /// </param>
    /// <param name="width">The cell's width to fill, or <see langword="null"/> for what is left of its slot.</param>
    /// <param name="height">The list's height, or <see langword="null"/> for the default.</param>
    /// <param name="multiSelect">Several options may be selected.</param>
    /// <param name="tooltip">What the list stands for, <see langword="null"/> for none.</param>
    /// <param name="required">The export will not do without a selection.</param>
    /// <param name="readOnly">The reader will not change what is selected.</param>
    /// <param name="fontSize">The text's size in points, or <see langword="null"/> for the default.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="options"/> are not valid, a size is
    /// not positive, or <paramref name="selected"/> names an option the list doesn't have, or more than one of
    /// a list without multiSelect.
    /// </exception>
    public static IContent ListBox(
        this IContent content,
        string name,
        IEnumerable<FormOption> options,
        IEnumerable<string>? selected = null,
        double? width = null,
        double? height = null,
        bool multiSelect = false,
        string? tooltip = null,
        bool required = false,
        bool readOnly = false,
        double? fontSize = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var options1 = FormFieldSpec.CheckOptions(options, nameof(options));
        // Blank entries are dropped and duplicates merged, ordinally. With options A, B, C, the
        // selection C, A, A, "" becomes C, A.
        List<string> selected1 = selected?.Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).ToList()
            ?? [];
        // Only the first unknown entry is named in the exception.
        string? stranger = selected1.Find(v => !options1.Exists(o => o.Value == v));
        if (stranger is not null)
        {
            throw new ArgumentException(
                "'" + stranger + "' is not an option of the list box.", nameof(selected));
        }

        // This counts after the merge, so A given twice is one selection and passes without
        // multiSelect.
        if (selected1.Count > 1 && !multiSelect)
        {
            throw new ArgumentException(
                "A list box without multiSelect has one option selected at most.", nameof(selected));
        }

        // Selected follows the options' order, not the caller's: C, A is stored as A, C.
        var spec = new FormFieldSpec(FormFieldKind.ListBox, FormFieldSpec.CheckName(name))
        {
            Options = options1,
            Selected = [
                ..options1.Select(o => o.Value).Where(selected1.Contains),
            ],
            Width = FormFieldSpec.Positive(width, nameof(width)),
            Height = FormFieldSpec.Positive(height, nameof(height)),
            MultiSelect = multiSelect,
            Tooltip = Tooltip(tooltip),
            Required = required,
            ReadOnly = readOnly,
            FontSize = FormFieldSpec.Positive(fontSize, nameof(fontSize)),
        };

        return Add(content, spec);
    }

    /// <summary>
    /// A radio button -- one of the widgets of one field (<paramref name="name"/>): <paramref name="option">which
    /// one</paramref> this is, <paramref name="isSelected">and whether</paramref> it is ticked now.
    /// </summary>
    /// <param name="name">The field the button is one of the widgets of.</param>
    /// <param name="option">What the field's value is set to when this button is ticked; not "Off", which is the off state's own name.</param>
    /// <param name="size">The side of the box.</param>
    /// <param name="isSelected">Started ticked.</param>
    /// <param name="tooltip">What the button stands for, <see langword="null"/> for none.</param>
    /// <param name="required">The export will not do without an answer.</param>
    /// <param name="readOnly">The reader will not change the answer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="option"/> is empty or "Off", or
    /// <paramref name="size"/> is not positive.
    /// </exception>
    public static IContent RadioButton(
        this IContent content,
        string name,
        string option,
        double size = 12,
        bool isSelected = false,
        string? tooltip = null,
        bool required = false,
        bool readOnly = false)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The option is the value the field takes while this button is ticked. Like a check box's
        // export value, it may be neither blank nor Off, the off state's name.
        ArgumentException.ThrowIfNullOrWhiteSpace(option);
        if (option == "Off")
        {
            throw new ArgumentException(
                "Off is the name of the off state; choose another option.", nameof(option));
        }

        // The button is square, like a check box, and its size is checked before its name.
        var side = FormFieldSpec.Positive(size, nameof(size));
        var spec = new FormFieldSpec(FormFieldKind.RadioButton, FormFieldSpec.CheckName(name))
        {
            Width = side,
            Height = side,
            Checked = isSelected,
            Tooltip = Tooltip(tooltip),
            ExportValue = option,
            Required = required,
            ReadOnly = readOnly,
        };

        return Add(content, spec);
    }

    /// <summary>
    /// A column of radio buttons of one field, each with its <see cref="FormOption.Text"/> on its right.
    /// </summary>
    /// <param name="name">The field the buttons are widgets of.</param>
    /// <param name="options">Which option each button is -- an option's <see cref="FormOption.Value"/> is what the export reports the field as; not "Off", which is the off state's own name.</param>
    /// <param name="selected">The option that starts ticked, <see langword="null"/> for none.</param>
    /// <param name="size">Every button's side.</param>
    /// <param name="tooltip">What each button stands for, <see langword="null"/> for none.</param>
    /// <param name="required">The export will not do without an answer.</param>
    /// <param name="readOnly">The reader will not change the answer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="size"/> is not positive,
    /// <paramref name="options"/> are not valid or one of the values is "Off", or <paramref name="selected"/>
    /// is not an option of it.
    /// </exception>
    public static IContent RadioButtons(
        this IContent content,
        string name,
        IEnumerable<FormOption> options,
        string? selected = null,
        double size = 12,
        string? tooltip = null,
        bool required = false,
        bool readOnly = false)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Name and size are checked up front with their results unused, so a bad one throws before
        // Grid is called. RadioButton checks them again for each button.
        FormFieldSpec.CheckName(name);
        FormFieldSpec.Positive(size, nameof(size));
        List<FormOption> options1 = FormFieldSpec.CheckOptions(options, nameof(options));
        // An Off value is refused here, before the grid, rather than from inside the grid's
        // callback by RadioButton.
        if (options1.Find(o => o.Value == "Off") is {})
        {
            throw new ArgumentException(
                "Off is the name of the off state; choose another option.", nameof(options));
        }

        // An empty selection counts as none, so no button starts ticked.
        selected = string.IsNullOrEmpty(selected) ? null : selected;
        if (selected is not null && !options1.Exists(o => o.Value == selected))
        {
            throw new ArgumentException(
                "'" + selected + "' is not an option of the radio buttons.", nameof(selected));
        }

        // The grid has two columns, auto and 1fr. Each option adds its button cell and then its
        // text cell, so the text sits to the right of its button.
        return content.Grid("auto 1fr", grid =>
        {
            foreach (var option in options1)
            {
                // Every button shares name, so all are widgets of one field. Only the option whose
                // Value equals selected starts ticked, and with selected null none does.
                grid.Cell(c =>
                        RadioButton(
                            c, name, option.Value, size, option.Value == selected, tooltip, required, readOnly),
                        1, 1, VerticalAlign.Middle)
                    .Cell(c => c.Text(option.Text), 1, 1, VerticalAlign.Middle);
            }
        }, rowGap: 4, columnGap: 2);
    }

    /// <summary>
    /// A push button the reader presses, captioned <paramref name="caption"/>, to open an address in the
    /// browser, post the form to one, or clear it -- an <paramref name="action">action</paramref>, none for
    /// a button that does nothing but show.
    /// </summary>
    /// <param name="name">The button's name.</param>
    /// <param name="caption">The caption, drawn on its face -- and its <see cref="FormFieldSpec.Tooltip">tooltip</see> when none is given.</param>
    /// <param name="width">The cell's width to fill, or <see langword="null"/> for what is left of its slot.</param>
    /// <param name="height">The face's height, or <see langword="null"/> for the default.</param>
    /// <param name="action">What a pressing does, <see langword="null"/> for nothing.</param>
    /// <param name="tooltip">Overrides the caption as the button's tooltip.</param>
    /// <param name="fontSize">The text's size in points, or <see langword="null"/> for the default.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="name"/> is not a valid field name, <paramref name="caption"/> is empty, or a size is
    /// not positive.
    /// </exception>
    public static IContent PushButton(
        this IContent content,
        string name,
        string caption,
        double? width = null,
        double? height = null,
        FormButtonAction? action = null,
        string? tooltip = null,
        double? fontSize = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The caption is drawn on the face as given, untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(caption);

        // Without a tooltip, the trimmed caption serves as one. The caption is never blank, so a
        // push button always has a tooltip.
        var spec = new FormFieldSpec(FormFieldKind.PushButton, FormFieldSpec.CheckName(name))
        {
            Caption = caption,
            Action = action,
            Width = FormFieldSpec.Positive(width, nameof(width)),
            Height = FormFieldSpec.Positive(height, nameof(height)),
            Tooltip = Tooltip(tooltip) ?? caption.Trim(),
            FontSize = FormFieldSpec.Positive(fontSize, nameof(fontSize)),
        };

        return Add(content, spec);
    }

    /// <summary>
    /// A signature field -- the slot a digital signature is made into
    /// (<see href="https://www.adobe.com/go/pdfreference">PDF 32000-2:2020</see> §12.7.4.5).
    /// </summary>
    /// <param name="name">The field's name.</param>
    /// <param name="width">The cell's width to fill, or <see langword="null"/> for what is left of its slot.</param>
    /// <param name="height">The slot's height, or <see langword="null"/> for the default.</param>
    /// <param name="tooltip">What the slot stands for, <see langword="null"/> for none.</param>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="name"/> is not a valid field name, or a size is not positive.</exception>
    public static IContent SignatureField(
        this IContent content,
        string name,
        double? width = null,
        double? height = null,
        string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var spec = new FormFieldSpec(FormFieldKind.Signature, FormFieldSpec.CheckName(name))
        {
            Width = FormFieldSpec.Positive(width, nameof(width)),
            Height = FormFieldSpec.Positive(height, nameof(height)),
            Tooltip = Tooltip(tooltip),
        };

        return Add(content, spec);
    }

    /// <summary><see langword="null"/> for a blank tooltip; the given one, trimmed, else.</summary>
    private static string? Tooltip(string? tooltip)
    {
        return string.IsNullOrWhiteSpace(tooltip) ? null : tooltip.Trim();
    }

    /// <summary>Adds <paramref name="spec"/> to whatever <paramref name="content"/> is writing -- named when it is a <see cref="ContentBuilder"/>.</summary>
    private static IContent Add(IContent content, FormFieldSpec spec)
    {
        // A ContentBuilder gets the element under the name from spec.Describe(); any other
        // IContent gets it through its own Add.
        return content is not ContentBuilder builder
            ? content.Add(new FormFieldElement(spec))
            : builder.AddNamedElement(new FormFieldElement(spec), spec.Describe());
    }
}

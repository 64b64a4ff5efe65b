using Garrarix.Pdf.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One row of a panel, an attribute of the document as the template author sees it. It holds the
/// attribute's value from the template and writes an edit back through its commit callback.
/// </summary>
public sealed partial class PropertyItem : ObservableObject
    {
        private readonly Action<PropertyItem, string> commit;
        private bool updating;
        private string templateValue;
        private IReadOnlyList<ChoiceOption>? options;

        public PropertyItem(TemplateAttributeDefinition definition, string? value, Action<PropertyItem, string> commit)
        {
            ArgumentNullException.ThrowIfNull(definition);
            ArgumentNullException.ThrowIfNull(commit);
            this.commit = commit;
            Name = definition.Name;
            Kind = definition.Kind;
            Description = definition.Description ?? string.Empty;
            Required = definition.Required;
            Default = definition.Default;
            Bindable = definition.Bindable;
            // A boolean always offers true and false, whatever values the schema lists.
            IReadOnlyList<string> choices = Kind == TemplateAttributeKind.Boolean
                ? [string.Empty, "true", "false"]
                : definition.Values is { Count: > 0 } values
                    ? [string.Empty, .. values]
                    : Array.Empty<string>();
            // A choice is whatever the schema names. A boolean attribute offers its two values, and
            // an attribute the schema lists no values for offers nothing.
            Choices = choices;
            // Set so the first assignment to Value neither validates nor commits the value just
            // read from the document.
            updating = true;
            Value = value ?? string.Empty;
            templateValue = Value;
            updating = false;
        }

        /// <summary>
        /// Whether the attribute accepts a binding inside it, which the validation lets through unchecked.
        /// </summary>
        public bool Bindable { get; }

        /// <summary>
        /// Whether the attribute takes one of a set of values, held in <see cref="Choices" />; anything
        /// else is typed.
        /// </summary>
        public bool IsChoice => Choices.Count > 0;

        /// <summary>Whether the attribute takes anything but a listed value, which is the case exactly when it is not a choice.</summary>
        public bool IsFreeText => Choices.Count == 0;

        /// <summary>Whether the attribute is a colour, which the panel offers a colour control for in place of its text box.</summary>
        public bool IsColor => Kind == TemplateAttributeKind.Color;

        /// <summary>Whether the attribute names the source of a picture.</summary>
        public bool IsPictureSource { get; init; }

        /// <summary>The attribute's name, the key the template writes it under.</summary>
        public string Name { get; }

        /// <summary>The kind of value the attribute takes, which sets how it is looked up and parsed.</summary>
        public TemplateAttributeKind Kind { get; }

        /// <summary>The summary line of the attribute, shown as its tooltip.</summary>
        public string Description { get; }

        /// <summary>Whether the attribute is listed apart as required.</summary>
        public bool Required { get; }

        /// <summary>The value the attribute takes when absent, or null when it has none.</summary>
        public string? Default { get; }

        /// <summary>The values the attribute may take, led by the empty choice that clears it; empty for a typed attribute.</summary>
        public IReadOnlyList<string> Choices { get; }

        /// <summary>The attribute's name as a label, marked as required when it is, which is what the editors bind.</summary>
        public string Label => Required ? Name + " *" : Name;

        /// <summary>The choices as written in the document: an explicit empty value, then the schema's own values. A value the schema does not name is offered too, so it is not lost.</summary>
        public IReadOnlyList<ChoiceOption> Options
        {
            get
            {
                // A typed attribute has no drop-down, so it gets an empty list rather than just
                // the placeholder.
                if (!IsChoice)
                {
                    return Array.Empty<ChoiceOption>();
                }

                List<ChoiceOption> values = new()
                {
                    new ChoiceOption(string.Empty, IsMixed ? "(mixed)" : Default is { Length: > 0 } default_ ? "(default: " + default_ + ")" : "(not set)")
                };
                // The empty entry in Choices is skipped because the labelled empty option above
                // already stands for it.
                values.AddRange(Choices.Where(value => value.Length > 0).Select(value => new ChoiceOption(value, value)));
                // The value the document holds always shows, so a bound value the schema does not
                // name is not lost to the switch to a choice box.
                if (Value.Length > 0 && !Choices.Contains(Value))
                {
                    values.Add(new ChoiceOption(Value, Value.Contains('{', StringComparison.Ordinal) ? Value + " (binding)" : Value));
                }

                // The same list is handed back while its contents are unchanged, so a commit does not
                // make the combo drop its selection for nothing.
                options ??= values;
                // ChoiceOption is a record, so SequenceEqual compares Value and Text. On the first
                // call options is values itself, so the same list comes back.
                return options.SequenceEqual(values) ? options : options = values;
            }
        }

        /// <summary>
        /// The value as its <see cref="ChoiceOption" />, found among <see cref="Options" />.
        /// </summary>
        public ChoiceOption? SelectedOption
        {
            // When Value is not among the choices, Options appends it, so a non-empty value always
            // finds its option. An empty value matches the leading empty option.
            get => Options.FirstOrDefault(option => option.Value == Value);
            set
            {
                // A null selection is ignored, so clearing always goes through the empty option
                // and never through a null.
                if (value is not null && value.Value != Value)
                {
                    Value = value.Value;
                }
            }
        }

        /// <summary>The complaint about the text last typed, null once it is acceptable.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Error))]
        [NotifyPropertyChangedFor(nameof(HasError))]
        public partial string? LocalError { get; private set; }

        /// <summary>
        /// The document's own standing objection to this attribute.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Error))]
        [NotifyPropertyChangedFor(nameof(HasError))]
        private string? templateError;

        /// <summary>The complaint being shown, the open edit's above the document's standing objection.</summary>
        public string? Error => LocalError ?? TemplateError;

        /// <summary>Whether there is a complaint to show.</summary>
        public bool HasError => Error is not null;

        /// <summary>Writes the committed value back over an edit that did not take.</summary>
        public void Revert()
        {
            LocalError = null;
            // Update's mixed flag defaults to false, so reverting also ends a mixed display.
            Update(templateValue);
        }

        /// <summary>
        /// Checks an edit's text against the kind of value it will be written as, and saves the
        /// template's author from a write the loader would refuse afterwards. The complaint says
        /// what is off and how to write it right, or is null when the text is acceptable.
        ///
        /// Empty text, and a binding on an attribute that takes one, are not checked.
        /// </summary>
        public static string? Validate(TemplateAttributeKind kind, string value, bool bindable)
        {
            ArgumentNullException.ThrowIfNull(value);
            string text = value.Trim();
            // Empty text always passes, because it is how a value is cleared. Any '{' counts as a
            // binding on a bindable attribute.
            if (text.Length == 0 || (bindable && text.Contains('{', StringComparison.Ordinal)))
            {
                return null;
            }

            // A colour is checked only when it starts with '#'; any other text passes. Boolean is
            // case-sensitive, so "True" fails. Integer fails past the range of long. Identifier
            // accepts any Unicode letter or digit.
            return kind switch
            {
                TemplateAttributeKind.Length when !IsLength(text) => "Not a length. Write a number with an optional unit pt, mm, cm, in or px, such as 20mm.",
                TemplateAttributeKind.Number when !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) => "Not a number. Write a number with a dot, such as 1.5.",
                TemplateAttributeKind.Integer when !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) => "Not a whole number. Write a number such as 3.",
                TemplateAttributeKind.Boolean when text is not ("true" or "false") => "Write true or false.",
                TemplateAttributeKind.Color when text.StartsWith('#') && !IsHexColor(text) => "Not a colour. Write #rgb or #rrggbb, such as #1f3a5f.",
                TemplateAttributeKind.Identifier when !text.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') => "A name takes only letters, digits, - and _.",
                _ => null
            };
        }

        /// <summary>A number with an optional unit, which is how the loader reads a length.</summary>
        private static bool IsLength(string text)
        {
            string number = text;
            foreach (string unit in new[] { "mm", "cm", "in", "pt", "px" })
            {
                if (text.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
                {
                    // The first unit that matches is cut off, and the rest is trimmed, so "20mm",
                    // "20 MM" and "1.5in" pass while "mm" alone leaves nothing to parse.
                    number = text[..^unit.Length];
                    break;
                }
            }

            // IsFinite is needed because "NaN" and "Infinity" parse as doubles.
            return double.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && double.IsFinite(n);
        }

        /// <summary>
        /// A colour of three, four, six or eight hex digits after the <c>#</c>.
        /// </summary>
        private static bool IsHexColor(string text) => text.Length is 4 or 5 or 7 or 9
            && text[1..].All(Uri.IsHexDigit);

        /// <summary>
        /// The attribute's value as shown and typed. A typed value is validated and, when acceptable,
        /// handed to the commit callback; a value written from the document is not committed again.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSet))]
        [NotifyPropertyChangedFor(nameof(Options))]
        [NotifyPropertyChangedFor(nameof(SelectedOption))]
        public partial string Value { get; set; }

        /// <summary>Takes the value from the document, clearing any complaint and committing nothing.</summary>
        public void Update(string? value, bool mixed = false)
        {
            updating = true;
            try
            {
                // IsMixed is set before Value so that the placeholder label is already right when
                // Value's change refreshes Options.
                IsMixed = mixed;
                templateValue = value ?? string.Empty;
                LocalError = null;
                Value = templateValue;
            }
            finally
            {
                // The flag is cleared in a finally block because a throw from a change handler
                // would otherwise leave it set, and every later edit would then be silently
                // neither checked nor committed.
                updating = false;
            }
        }

        partial void OnValueChanged(string value)
        {
            // Writes from the constructor or Update land here with the flag set and are neither
            // checked nor committed.
            if (updating)
            {
                return;
            }

            // A rejected edit stays in Value so the author can correct it, but nothing is
            // committed. Revert brings back the document's value.
            LocalError = Validate(Kind, value, Bindable);
            if (LocalError is null)
            {
                // The callback gets the text as typed, surrounding spaces included, since only the
                // check trims. The value Revert returns to changes only through Update, not here.
                commit(this, value);
            }
        }

        /// <summary>Whether the attribute's row shows under the filter, which the panel's filtering toggles.</summary>
        [ObservableProperty]
        private bool isShown = true;

        /// <summary>
        /// Whether the selected components differ in this attribute, which the panel describes as a
        /// mixed selection.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Watermark))]
        [NotifyPropertyChangedFor(nameof(Options))]
        [NotifyPropertyChangedFor(nameof(SelectedOption))]
        private bool isMixed;

        /// <summary>
        /// Mixed wins over the default, and the default wins over the kind's hint. A kind with no
        /// hint shows nothing.
        /// </summary>
        public string Watermark => IsMixed ? "Mixed" : Default is { Length: > 0 } def ? def : Kind switch
        {
            TemplateAttributeKind.Length => "such as 10mm",
            TemplateAttributeKind.Color => "such as #1f3a5f",
            TemplateAttributeKind.Binding => "such as {invoice.number}",
            TemplateAttributeKind.Number or TemplateAttributeKind.Integer => "a number",
            _ => string.Empty
        };

        /// <summary>
        /// The description the row is labelled with, followed by its default when it has one, since
        /// the watermark only shows while the box is empty.
        /// </summary>
        public string ToolTip => Default is { Length: > 0 } def ? Description + " Default: " + def + "." : Description;

        /// <summary>
        /// Whether the attribute carries a value, which is what the panel counts as set.
        /// </summary>
        public bool IsSet => Value.Length > 0;
    }

/// <summary>
/// One entry in an attribute's drop-down. The empty value is how the value is cleared,
/// so leaving the attribute off the saved file when nothing has been chosen.
/// </summary>
public sealed partial record ChoiceOption(string Value, string Text)
{
    /// <summary>
    /// Returning Text lets a control that shows the record without a template display the label
    /// rather than the record's members.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// One entry of the quick insert list: its title, a description, the lines of markup it writes,
/// its icon and extra words it can be found by.
/// </summary>
public sealed record QuickInsertItem(string Title, string Description, IReadOnlyList<string> Markup, string Icon, string Keywords = "")
{
    /// <summary>Whether every word of the filter occurs in the title, the keywords or the description.</summary>
    public bool Matches(string filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // An empty or all-blank filter splits into no words, and All over nothing is true, so
        // every item matches.
        return filter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => Title.Contains(word, StringComparison.OrdinalIgnoreCase)
                || Keywords.Contains(word, StringComparison.OrdinalIgnoreCase)
                || Description.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Garrarix.Pdf.Templates;

using Garrarix.Pdf.Graphics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

/// <summary>What a custom element's factory receives when its element is reached.</summary>
public sealed class TemplateElementArgs
{
    /// <summary>
    /// Null when the caller filled no slots; SlotNames and Slot treat that as having no slots at
    /// all.
    /// </summary>
    private readonly IReadOnlyDictionary<string, TemplateContent>? _slots;

    internal TemplateElementArgs(
        string name, IReadOnlyDictionary<string, object?> attributes, string? text,
        CultureInfo culture, int line, int column, TemplateContent? content = null,
        IReadOnlyDictionary<string, TemplateContent>? slots = null)
    {
        Name = name;
        Attributes = attributes;
        Text = text;
        Culture = culture;
        Line = line;
        Column = column;
        // Content is never null, so factories need no null check.
        Content = content ?? TemplateContent.Empty;
        _slots = slots;
    }

    /// <summary>The element's local name.</summary>
    public string Name { get; }

    /// <summary>
    /// The evaluated attribute values, keyed by name.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Attributes { get; }

    /// <summary>The element's captured text, for elements that declared they take any.</summary>
    public string? Text { get; }

    /// <summary>The culture the template rendered under.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The content the element wrapped, rendered; empty when it had none.</summary>
    public TemplateContent Content { get; }

    /// <summary>The slots the caller filled on the fragment that invoked this one, by name.</summary>
    public IReadOnlyCollection<string> SlotNames =>
        _slots is null ? Array.Empty<string>() : (IReadOnlyCollection<string>)_slots.Keys;

    /// <summary>The filled slot of the given name; empty when the caller filled no such slot.</summary>
    public TemplateContent Slot(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _slots is not null && _slots.TryGetValue(name, out var slot) ? slot : TemplateContent.Empty;
    }

    /// <summary>
    /// A parsed markup fragment, for custom elements that interpret their own markup.
    /// </summary>
    public TemplateContent Markup(string axt)
    {
        ArgumentNullException.ThrowIfNull(axt);
        // Blank markup returns Empty before the factory is consulted, so it also works outside a
        // render.
        if (string.IsNullOrWhiteSpace(axt)) return TemplateContent.Empty;
        return (MarkupFactory ?? throw new InvalidOperationException(
            "Markup is only available to the factory of a custom element while a template renders."))(axt);
    }

    /// <summary>
    /// Only set by the renderer; when it is absent, a non-blank Markup call throws.
    /// </summary>
    internal Func<string, TemplateContent>? MarkupFactory { get; init; }

    /// <summary>Line of the element, one-based.</summary>
    public int Line { get; }

    /// <summary>Column of the element, one-based.</summary>
    public int Column { get; }

    /// <summary>An evaluated attribute value by name; null when the element lacks it.</summary>
    public object? Get(string name)
    {
        // An attribute present with a null value reads the same as an absent one.
        return Attributes.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// The converted value of an attribute or content property, as a custom element's factory parameter: an attribute
    /// the markup omitted becomes its default, else null, and a value-typed one without a default fails. Invoked from
    /// generated code.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public TParameter? Parameter<TParameter>(string attribute, bool hasDefault, TParameter? defaultValue)
        => ParameterValue(attribute, typeof(TParameter), hasDefault, defaultValue) is TParameter value
            ? value
            : default;

    internal object? ParameterValue(string attribute, Type type, bool hasDefault, object? defaultValue)
    {
        // Content parameters never read attributes. "content" maps to the wrapped content and any
        // other name to the slot of that name. A missing slot yields Empty, so a declared default
        // is never used.
        if (type == typeof(TemplateContent)) {
            return attribute == "content" ? Content : Slot(attribute);
        }

        object? raw = Get(attribute);
        if (raw is null) {
            if (!hasDefault) {
                // Only non-nullable value types fail here; for example, an int parameter without a
                // default throws, while an int? parameter gets null.
                if (type.IsValueType && Nullable.GetUnderlyingType(type) is null)
                    throw new FormatException($"<{Name}> needs the attribute '{attribute}'.");
                return null;
            }
            // The default is returned as given, without going through conversion.
            return defaultValue;
        }

        return TemplateElementRegistry.ConvertValue(raw, type, attribute, this);
    }

    /// <summary>An attribute as text; null when absent.</summary>
    public string? GetString(string name)
    {
        object? raw = Get(name);
        // Text is formatted with the render culture; the typed getters below format with the
        // invariant culture before parsing, so their parsers see culture-independent text.
        return raw is null ? null : TemplateValues.Text(raw, Culture);
    }

    /// <summary>An attribute as a number, unit parsed; null when absent.</summary>
    public double? GetNumber(string name)
    {
        object? raw = Get(name);
        if (raw is null) return null;
        // A value that is already numeric is returned unchanged. Any other value is turned into
        // text and parsed with its unit.
        return TemplateValues.TryNumber(raw, out double n) ? n : AxtValues.Number(TemplateValues.Text(raw, CultureInfo.InvariantCulture));
    }

    /// <summary>An attribute as a length in points, unit parsed; null when absent.</summary>
    public double? GetLength(string name)
    {
        object? raw = Get(name);
        if (raw is null) return null;
        // A raw number is taken as points, with no unit conversion.
        return TemplateValues.TryNumber(raw, out double n) ? n : AxtValues.Length(TemplateValues.Text(raw, CultureInfo.InvariantCulture));
    }

    /// <summary>An attribute as a boolean; null when absent.</summary>
    public bool? GetBoolean(string name)
    {
        object? raw = Get(name);
        return raw is null ? null : raw is bool b ? b : AxtValues.Boolean(TemplateValues.Text(raw, CultureInfo.InvariantCulture));
    }

    /// <summary>An attribute as a colour; null when absent.</summary>
    public PdfColor? GetColor(string name)
    {
        object? raw = Get(name);
        return raw is null ? null : raw is PdfColor c ? c : AxtValues.Color(TemplateValues.Text(raw, CultureInfo.InvariantCulture));
    }
}

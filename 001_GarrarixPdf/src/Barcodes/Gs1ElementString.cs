namespace Garrarix.Pdf.Barcodes;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// A composed GS1 element string: the association-checked pairs of an Application Identifier
/// and its value that one barcode carries.
/// </summary>
/// <example><c>Gs1ElementString.Of(("01", "09506000134352"), ("10", "ABC123"))</c>.</example>
public sealed class Gs1ElementString : IReadOnlyList<Gs1Element>
{
    // The one character that separates variable length elements in the encoded form.
    public const char GroupSeparator = '\u001D';


    /// <summary>
    /// Every factory here passes a newly made array, and the array is never handed out, so the
    /// elements cannot change after construction.
    /// </summary>
    private readonly Gs1Element[] _elements;

    // The elements as given; Checked is the way to build a valid one out of them.
    private Gs1ElementString(Gs1Element[] elements) => _elements = elements;


    /// <summary>The number of elements.</summary>
    public int Count => _elements.Length;

    /// <summary>The element at an index.</summary>
    public Gs1Element this[int index] => _elements[index];

    /// <summary>The value of the first element with an Application Identifier, or <c>null</c>.</summary>
    /// <example><c>data["10"]</c> is <c>ABC123</c> for <c>(01) 09506000134352 (10) ABC123</c>.</example>
    public string? this[string ai] => this.FirstOrDefault(e => e.Ai == ai).Value;

    /// <summary>The human readable form, with the parentheses and the escaped parentheses and backslashes in values.</summary>
    public string HumanReadable => string.Concat(this.Select(e => e.ToString()));

    // The human readable form, without escapes in the values.
    internal string Interpretation => string.Concat(this.Select(e => $"({e.Ai}){e.Value}"));


    /// <summary>
    /// Composes an element string out of its elements.
    /// </summary>
    /// <param name="elements">
    /// <para>
    /// The elements, in the order of the human readable form, each as an Application
    /// Identifier and its value.
    /// </para>
    /// <para>
    /// Example '<c>(01, 09506000134352), (10, ABC123), (17, 241231)</c>' is
    /// <c>(01) 09506000134352 (10) ABC123 (17) 241231</c>.
    /// </para>
    /// </param>
    public static Gs1ElementString Of(params ReadOnlySpan<(string Ai, string Value)> elements)
    {
        // Each tuple's parts are null-checked first, reported under the name 'elements', before
        // any value check.
        var checkedElements = new Gs1Element[elements.Length];

        for (var i = 0; i < elements.Length; i++)
        {
            ArgumentNullException.ThrowIfNull(elements[i].Ai, nameof(elements));
            ArgumentNullException.ThrowIfNull(elements[i].Value, nameof(elements));
            checkedElements[i] = new Gs1Element(elements[i].Ai, elements[i].Value);
        }

        return Checked(checkedElements, associations: true);
    }

    /// <summary>Composes an element string out of its elements; <see cref="Of(ReadOnlySpan{ValueTuple{string, string}})" /> is the same.</summary>
    public static Gs1ElementString Of(IEnumerable<Gs1Element> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        return Checked(elements.ToArray(), associations: true);
    }


    /// <summary>
    /// Parses an element string, either from its human readable form or from its encoded
    /// form.
    /// </summary>
    /// <param name="text">
    /// <para>
    /// Human readable form '<c>(01)09506000134352(10)ABC123</c>', or encoded form
    /// '<c>]C1010950600013435210ABC123</c>', with or without the symbology identifier.
    /// </para>
    /// </param>
    public static Gs1ElementString Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The first character decides the form. Only the human readable form starts with '('; an
        // encoded one starts with AI digits, a symbology identifier or a separator.
        return text.StartsWith('(') ? ParseHumanReadable(text, associations: true)
            : ParseEncoded(text, associations: true);
    }

    /// <summary>
    /// Checks values only, not qualifier associations.
    /// </summary>
    internal static Gs1ElementString ParseUnchecked(string text) => text.StartsWith('(')
        ? ParseHumanReadable(text, associations: false)
        : ParseEncoded(text, associations: false);


    /// <summary>Parses an element string, without throwing.</summary>
    public static bool TryParse(string text, out Gs1ElementString? result, out Gs1Exception? error)
    {
        result = null;
        error = null;

        // A null text is reported through error rather than thrown.
        if (text is null)
        {
            error = new Gs1Exception("The element string is null.");

            return false;
        }

        // Only Gs1Exception is caught; other exceptions propagate.
        try
        {
            result = Parse(text);

            return true;
        }
        catch (Gs1Exception exception)
        {
            error = exception;

            return false;
        }
    }


    /// <summary>
    /// Serializes to the encoded form a barcode carries: the pairs' Application Identifiers
    /// and values in order, with the separator character (Code 128 function 1) after every
    /// variable length element that is not the last.
    /// </summary>
    public string ToEncoded(char separator = GroupSeparator) => Encode(_elements, separator);

    /// <summary>
    /// Puts the fixed length elements first, keeping the order of the rest.
    /// </summary>
    public Gs1ElementString Ordered()
    {
        // Fixed length elements need no separator, so putting them first leaves separators only
        // between variable length ones. The result is built directly, without Checked.
        List<Gs1Element> ordered = [];
        ordered.AddRange(this.Where(e => e.Identifier.IsPredefinedLength));
        ordered.AddRange(this.Where(e => !e.Identifier.IsPredefinedLength));

        return new Gs1ElementString([.. ordered]);
    }


    /// <summary>Enumerates the elements, in the order of the human readable form.</summary>
    public IEnumerator<Gs1Element> GetEnumerator() => ((IEnumerable<Gs1Element>)_elements).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();


    /// <summary>Serializes to the human readable form.</summary>
    public override string ToString() => this.HumanReadable;


    // An element string whose values are checked, but not their associations.
    internal static Gs1ElementString OfUnassociated(IEnumerable<Gs1Element> elements) =>
        Checked(elements.ToArray(), associations: false);

    // A part of an element string, which the element string it belongs to checks as a whole.
    internal static Gs1ElementString Part(IEnumerable<Gs1Element> elements) => new(elements.ToArray());

    internal static string Encode(IReadOnlyList<Gs1Element> elements, char separator)
    {
        var encoded = new StringBuilder();

        for (var i = 0; i < elements.Count; i++)
        {
            encoded.Append(elements[i].Ai).Append(elements[i].Value);

            // No separator follows the last element, nor a fixed length one, whose length already
            // marks its end.
            if (i < elements.Count - 1 && !elements[i].Identifier.IsPredefinedLength)
            {
                encoded.Append(separator);
            }
        }

        return encoded.ToString();
    }


    private static Gs1ElementString ParseHumanReadable(string text, bool associations)
    {
        List<Gs1Element> elements = [];
        var index = 0;

        while (index < text.Length)
        {
            // The character at index is '(' here, because callers pass only text starting with it
            // and the value loop stops at the next one.
            var close = text.IndexOf(')', index);

            if (close < 0)
            {
                throw new Gs1Exception($"The AI at position {index + 1} has no closing ')'.");
            }

            // The AI is whatever lies between the parentheses; Checked rejects one with no
            // definition.
            var ai = text[(index + 1)..close];
            StringBuilder value = new();
            index = close + 1;

            // Only '(' ends a value, so an unescaped ')' stays in it.
            while (index < text.Length && text[index] is not '(')
            {
                // A backslash escapes only '(', ')' and itself; before anything else it is kept.
                // For example, '(10)A\(1\)' gives the value 'A(1)'.
                if (text[index] is '\\' && index + 1 < text.Length && text[index + 1] is '(' or ')' or '\\')
                {
                    index++;
                }

                value.Append(text[index++]);
            }

            elements.Add(new Gs1Element(ai, value.ToString()));
        }

        return Checked(elements.ToArray(), associations);
    }

    private static Gs1ElementString ParseEncoded(string text, bool associations)
    {
        var remaining = text.AsSpan();

        // A three-character symbology identifier from this list is dropped. The list pattern
        // ensures three characters exist before slicing.
        if (remaining is [']', _, _, ..] &&
            (remaining[1..3].SequenceEqual("C1") || remaining[1..3].SequenceEqual("d2") ||
             remaining[1..3].SequenceEqual("Q3") || remaining[1..3].SequenceEqual("e0") ||
             remaining[1..3].SequenceEqual("J1")))
        {
            remaining = remaining[3..];
        }

        // One leading separator is skipped.
        if (remaining is [GroupSeparator, ..])
        {
            remaining = remaining[1..];
        }

        List<Gs1Element> elements = [];

        while (!remaining.IsEmpty)
        {
            // The matched AI's length says where its value starts.
            var ai = Gs1ApplicationIdentifier.Match(remaining) ??
                     throw new Gs1Exception(
                         $"No GS1 Application Identifier starts '{remaining[..Math.Min(4, remaining.Length)]}'.");
            remaining = remaining[ai.Ai.Length..];

            int length;

            if (ai.IsPredefinedLength)
            {
                // A predefined length value takes exactly MaxLength characters.
                length = ai.MaxLength;

                if (remaining.Length < length)
                {
                    throw new Gs1Exception(ai.Ai,
                        $"The value of ({ai.Ai}) {ai.Title} has {ai.MaxLength} characters; the data ends after {remaining.Length}.");
                }
            }
            else
            {
                // A variable length value runs to the next separator or to the end of the data.
                var separator = remaining.IndexOf(GroupSeparator);
                length = separator < 0 ? remaining.Length : separator;
            }

            elements.Add(new Gs1Element(ai.Ai, remaining[..length].ToString()));
            remaining = remaining[length..];

            // One separator after any element is skipped, so one after a fixed length element is
            // accepted as well.
            if (remaining is [GroupSeparator, ..])
            {
                remaining = remaining[1..];
            }
        }

        // Reached when the text held nothing, or only a symbology identifier or a separator.
        if (elements.Count == 0)
        {
            throw new Gs1Exception("The element string is empty.");
        }

        return Checked(elements.ToArray(), associations);
    }


    private static Gs1ElementString Checked(Gs1Element[] elements, bool associations)
    {
        // Also reached by an empty list given to Of.
        if (elements.Length == 0)
        {
            throw new Gs1Exception("A GS1 element string needs at least one element.");
        }

        // Every value is checked before the associations, so CheckAssociations sees only defined
        // AIs whose values passed.
        foreach (var element in elements)
        {
            Gs1Checks.CheckValue(Gs1ApplicationIdentifier.Find(element.Ai) ??
                                 throw new Gs1Exception(element.Ai,
                                     $"({element.Ai}) is not a GS1 Application Identifier."), element.Value);
        }

        if (associations)
        {
            Gs1Checks.CheckAssociations(elements);
        }

        return new Gs1ElementString(elements);
    }
}

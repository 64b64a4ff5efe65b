namespace Garrarix.Pdf.Designer.Editing;

using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Templates.Syntax;

/// <summary>
/// The small facts the designer needs about the form-field elements, in one place: which
/// element names are fields, what a field is called for the user, and how to give the ones
/// inserted into the template unique names.
/// </summary>
public static class FormFields
{
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal)
    {
        "text-field", "check-box", "combo-box", "list-box",
        "radio-buttons", "radio-button", "push-button", "signature-field",
    };

    /// <summary>True when the element name is one of the eight form-field elements.</summary>
    public static bool IsFormField(string name) => Names.Contains(name);

    /// <summary>
    /// Ensures the form-field elements inserted by one edit have unique names, so that the same
    /// field obtained twice (copying or moving one on the canvas) does not collide. Fields that
    /// already exist in <paramref name="root"/> are the reference; only the inserted ones are renamed.
    /// </summary>
    public static void GiveUniqueNames(AxtElement root, IEnumerable<AxtElement> inserted)
    {
        ArgumentNullException.ThrowIfNull(inserted);

        // Each inserted element is walked with its descendants, so fields nested inside an
        // inserted container are renamed too.
        var fields = inserted
            .SelectMany(SelfAndDescendants)
            .Where(e => IsFormField(e.LocalName) && e.LocalName != "radio-button")
            .ToList();   // individual radio buttons may share a name — they belong to one group
        if (fields.Count == 0)
        {
            return;
        }

        var taken = new HashSet<string>(StringComparer.Ordinal);
        if (root is not null)
        {
            // Every named field under the root counts as taken, radio buttons included, even
            // though they are not renamed themselves.
            foreach (var element in SelfAndDescendants(root).Where(e => IsFormField(e.LocalName)))
            {
                if (element.GetAttribute("name") is { Length: > 0 } name)
                {
                    taken.Add(name);
                }
            }
        }

        foreach (var field in fields)
        {
            var current = field.GetAttribute("name");
            if (string.IsNullOrEmpty(current) || current.Contains('{', StringComparison.Ordinal))
            {
                continue;   // no name, or a {token} the engine resolves per record
            }

            // Add both tests and reserves the name. Of two inserted fields that share a name, the
            // first keeps it and the second is renamed.
            if (taken.Add(current))
            {
                continue;   // unique so far — keep the name the component inserted
            }

            // Same base, first free number: "signature" -> "signature2", "signature3", ….
            var baseName = current.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            // A name made only of digits, such as "42", has no base left, so it becomes "field2".
            if (baseName.Length == 0)
            {
                baseName = "field";
            }

            // The number is raised before its first use, so the first candidate ends in 2. A
            // renamed "signature" is never "signature1".
            var number = 1;
            string candidate;

            do
            {
                number++;
                candidate = baseName + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            while (!taken.Add(candidate));

            field.SetAttribute("name", candidate);
        }
    }

    /// <summary>
    /// What a form field is called when shown to the user. The names are deliberately plain.
    /// </summary>
    public static string TitleOf(string name) => name switch
    {
        "text-field" => "Text field",
        "check-box" => "Check box",
        "combo-box" => "Drop-down list",
        "list-box" => "List box",
        "radio-buttons" => "Option buttons",
        "radio-button" => "Option button",
        "push-button" => "Button",
        "signature-field" => "Signature field",
        _ => name,
    };

    /// <summary>
    /// This is a lazy, depth-first walk with the parent before its children. It recurses once per
    /// nesting level.
    /// </summary>
    private static IEnumerable<AxtElement> SelfAndDescendants(AxtElement element)
    {
        yield return element;

        foreach (var child in element.Elements())
        {
            foreach (var nested in SelfAndDescendants(child))
            {
                yield return nested;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Reads the script an additional-actions dictionary of a form field carries, and interprets the
/// small, standardised vocabulary of scripts every viewer understands: the value calculations of
/// AFSimple_Calculate and the notation of a calculate script, the field formats, the keystroke
/// validations and the range validation.
/// </summary>
/// <remarks>
/// Any other script is stored untouched and filled as it was filled. Arbitrary JavaScript is not run.
/// A script that is not understood is reported, never guessed at.
/// </remarks>
internal static class FieldScripts
{
    private static readonly HashSet<string> Keystrokes = new(StringComparer.Ordinal)
    {
        "AFNumber_Keystroke", "AFPercent_Keystroke", "AFDate_Keystroke", "AFDate_KeystrokeEx",
        "AFTime_Keystroke", "AFTime_KeystrokeEx", "AFSpecial_Keystroke", "AFSpecial_KeystrokeEx",
    };

    /// <summary>The script of <paramref name="trigger"/>, or null when there is none.</summary>
    public static string? Read(PdfFormField field, PdfName trigger)
    {
        // Field-level additional actions take precedence; otherwise the first widget that carries
        // the trigger supplies it. A script chained to further actions by Next yields null, so
        // only a lone script is ever interpreted.
        var action = Action(field, trigger);
        return action is not null && IsJavaScript(action) && !action.ContainsKey(FormNames.Next)
            ? Text(action)
            : null;
    }

    /// <summary>How the field is formatted, from its format script.</summary>
    public static FieldFormat? FormatOf(PdfFormField field)
    {
        var script = Read(field, PdfName.F);
        var call = script is null ? null : FormScriptCall.Parse(script);
        return call is null ? null : FieldFormat.Of(call);
    }

    /// <summary>What is wrong with the script of <paramref name="trigger"/>, or null when it is understood.</summary>
    public static string? Problem(PdfFormField field, PdfName key, PdfFieldScriptTrigger trigger)
    {
        var action = Action(field, key);
        if (action is null)
        {
            return null;
        }

        if (!IsJavaScript(action))
        {
            return $"The action is a {FormCos.Text(action.Get(FormNames.S)) ?? "unknown"} action, not a script.";
        }

        if (action.ContainsKey(FormNames.Next))
        {
            return "The script is followed by more actions.";
        }

        var script = Text(action);
        if (script is null)
        {
            return "The script cannot be read.";
        }

        // A blank script counts as understood, because it asks for nothing.
        if (string.IsNullOrWhiteSpace(script))
        {
            return null;
        }

        // Simplified field notation is not a function call, so it is tested before the call
        // parser, which would reject it.
        if (trigger == PdfFieldScriptTrigger.Calculate && FieldExpression.IsNotation(script))
        {
            if (FieldExpression.Parse(script) is null)
            {
                return "The simplified field notation cannot be read.";
            }

            return HoldsValue(field)
                ? null
                : "The form does not interpret simplified field notation as a calculate script of this field.";
        }

        var call = FormScriptCall.Parse(script);
        if (call is null)
        {
            return "The script is not a single call of a known form function.";
        }

        // Any trigger other than calculate, format or keystroke is understood only as
        // AFRange_Validate.
        var understood = trigger switch
        {
            PdfFieldScriptTrigger.Calculate => HoldsValue(field) && CalculationOf(call) is not null,
            PdfFieldScriptTrigger.Format => field is PdfTextField && FieldFormat.Of(call) is not null,
            PdfFieldScriptTrigger.Keystroke => Keystrokes.Contains(call.Function),
            _ => call.Function == "AFRange_Validate",
        };
        // The trigger name is lowercased into the message, for example "as a keystroke script".
        return understood ? null : $"The form does not interpret {call.Function} as a {trigger.ToString().ToLowerInvariant()} script of this field.";
    }

    /// <summary>
    /// The calculation the calculate script of a field defines: the function over the
    /// named fields, or a simplified field notation, whose value follows from them.
    /// </summary>
    public static FieldCalculation? CalculationOf(PdfFormField field)
    {
        if (!HoldsValue(field) || Read(field, FormNames.C) is not { } script)
        {
            return null;
        }

        if (FieldExpression.IsNotation(script))
        {
            if (FieldExpression.Parse(script) is not { } expression)
            {
                return null;
            }

            // A null function marks the calculation as notation, with the expression carrying the
            // arithmetic.
            return new FieldCalculation(null, expression.Fields, expression);
        }

        return FormScriptCall.Parse(script) is { } call ? CalculationOf(call) : null;
    }

    /// <summary>The calculation <paramref name="call"/> performs itself, when the form understands it.</summary>
    public static FieldCalculation? CalculationOf(FormScriptCall call)
    {
        // The count check guards the read of Arguments[1] below.
        if (call.Function != "AFSimple_Calculate" ||
            call.Text(0) is not ("SUM" or "PRD" or "AVG" or "MIN" or "MAX") ||
            call.Arguments.Count < 2)
        {
            return null;
        }

        var argument = call.Arguments[1];
        return argument switch
        {
            string[] fields => new FieldCalculation(call.Text(0), fields),
            string text => new FieldCalculation(
                call.Text(0), text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
            _ => null,
        };
    }

    /// <summary>The text of <paramref name="function"/> over <paramref name="values"/>, as the stored script would produce it.</summary>
    public static string Compute(string function, List<decimal> values)
    {
        // With no values, PRD yields 1 and every other function 0, so "AVG" never divides by a
        // zero count.
        var result = function == "PRD" ? 1m : 0m;
        if (values.Count > 0)
        {
            result = function switch
            {
                "SUM" => Sum(values),
                "AVG" => Sum(values) / values.Count,
                "PRD" => Product(values),
                "MIN" => values.Min(),
                _ => values.Max(),
            };
        }

        return ResultText(result);
    }

    /// <summary>Rounds a result to the precision a form stores and prints.</summary>
    public static string ResultText(decimal result) =>
        decimal.Round(result, 6, MidpointRounding.AwayFromZero)
               .ToString("0.######", CultureInfo.InvariantCulture);

    private static decimal Sum(List<decimal> values)
    {
        var sum = 0m;
        foreach (var value in values)
        {
            sum += value;
        }

        return sum;
    }

    private static decimal Product(List<decimal> values)
    {
        var product = 1m;
        foreach (var value in values)
        {
            product *= value;
        }

        return product;
    }

    /// <summary>
    /// Push buttons and signatures hold no value, so no calculation is ever applied to them.
    /// </summary>
    private static bool HoldsValue(PdfFormField field) => field.Kind is not (PdfFieldKind.PushButton or PdfFieldKind.Signature);

    private static PdfDictionary? Action(PdfFormField field, PdfName key)
    {
        return field.Dictionary.GetDictionary(FormNames.AA)?.GetDictionary(key)
            ?? field.Widgets.Select(w => w.Dictionary.GetDictionary(FormNames.AA)?.GetDictionary(key)).FirstOrDefault(d => d is not null);
    }

    private static bool IsJavaScript(PdfDictionary action) => FormNames.JavaScript.Equals(action.GetName(FormNames.S));

    private static string? Text(PdfDictionary action)
    {
        switch (action.Get(FormNames.JS))
        {
            case PdfString text:
                return text.ToText();
            case PdfStream stream:
                try
                {
                    return new PdfString(stream.ReadDecoded()).ToText();
                }
                catch (Exception exception) when (exception is PdfParseException or InvalidDataException or NotSupportedException)
                {
                    return null;
                }
        }

        return null;
    }
}

/*
 * Turns parsed CSS component lists into lengths in points and PdfColor values. Substitute first
 * expands var() references against a dictionary of custom properties. Each top-level call gets one
 * SubstitutionState, which tracks the chain of names being expanded and a shared component budget.
 * Lengths go through Quantity, which converts units using a CssLengthBase for percentage, em and
 * rem, and hands calc() to a small recursive-descent evaluator built from Sum, Product and Term.
 * Colours accept hex, names, rgb, hsl, cmyk, gray and spot forms, and any alpha that is not fully
 * opaque is rejected. Every failure surfaces as a FormatException.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// Reads CSS values into the small vocabulary this library's properties use:
/// lengths, colours and keywords. Every reader throws a
/// <see cref="FormatException"/> that says what was found and what to write
/// instead.
/// </summary>
internal static class CssValues
{
    /// <summary>
    /// The size <c>em</c> resolves to where no font size applies, in points.
    /// </summary>
    public const double DefaultFontSize = 10;

    /// <summary>
    /// Limits how deep var() may nest through custom properties and fallbacks; each lookup or
    /// fallback adds one level.
    /// </summary>
    private const int MaxVarDepth = 32;
    /// <summary>
    /// Total components one substitution may visit, counted through SubstitutionState.Spend; it
    /// bounds values that grow quickly when properties refer to each other repeatedly.
    /// </summary>
    internal const int MaxSubstitutedComponents = 10000;

    /// <summary>Replaces every var() reference; values without one come back unchanged.</summary>
    public static IReadOnlyList<CssComponent> Substitute(
        IReadOnlyList<CssComponent> value,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom)
    {
        if (!value.Any(HasVar))
        {
            // The fast path hands back the caller's own list and spends nothing from the budget.
            return value;
        }

        // A fresh state per top-level call, so the chain and budget are never shared between
        // declarations.
        return Substitute(value, custom, 0, new SubstitutionState());
    }

    private static IReadOnlyList<CssComponent> Substitute(
        IReadOnlyList<CssComponent> value,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom,
        int depth,
        SubstitutionState state)
    {
        if (!value.Any(HasVar))
        {
            // A list with no var() anywhere is returned as is, and only its top-level entries are
            // charged.
            state.Spend(value.Count);
            return value;
        }

        var result = new List<CssComponent>(value.Count);
        foreach (var component in value)
        {
            if (component.FunctionName == "var")
            {
                state.Spend(1);
                // Components produced by the expansion are charged as Var's recursive Substitute
                // visits them.
                result.AddRange(Var(component, custom, depth, state));
            }
            else if (component.Kind != CssComponentKind.Token
                && component.Children.Any(HasVar))
            {
                state.Spend(1);
                var children = Substitute(component.Children, custom, depth, state);
                // Rebuilds the function or block around its substituted children, keeping the
                // opening token. Any non-token kind other than Function is rebuilt as a block.
                result.Add(component.Kind == CssComponentKind.Function
                    ? CssComponent.Function(component.Token, children)
                    : CssComponent.Block(component.Token, children));
            }
            else
            {
                state.Spend(1);
                result.Add(component);
            }
        }

        return result;
    }

    private static bool HasVar(CssComponent component) =>
        component.FunctionName == "var"
        || (component.Kind != CssComponentKind.Token && component.Children.Any(HasVar));

    /// <summary>
    /// <c>var(--name)</c> or <c>var(--name, fallback)</c>. The name is looked
    /// up among the custom properties; the fallback is used only when the name
    /// is not defined there.
    /// </summary>
    private static IReadOnlyList<CssComponent> Var(
        CssComponent function,
        IReadOnlyDictionary<string, IReadOnlyList<CssComponent>> custom,
        int depth,
        SubstitutionState state)
    {
        var chain = state.Chain;
        var arguments = function.Children;
        var first = 0;
        // Leading whitespace is skipped, so the name must be the first meaningful argument.
        while (first < arguments.Count && arguments[first].IsWhitespace)
        {
            first++;
        }

        if (first >= arguments.Count || !arguments[first].Is(CssTokenKind.Ident)
            || !arguments[first].Token.Value.StartsWith("--", StringComparison.Ordinal))
        {
            throw new FormatException(
                $"'{function}' needs a custom property name such as var(--brand).");
        }

        var name = arguments[first].Token.Value;
        var comma = -1;
        // Only the first comma splits. Later commas stay inside the fallback.
        for (var i = first + 1; i < arguments.Count; i++)
        {
            if (arguments[i].Is(CssTokenKind.Comma))
            {
                comma = i;
                break;
            }
        }

        // A fallback is arguments[(comma + 1)..]; IReadOnlyList indexing does
        // not take a Range, so the slice is copied where it is taken.
        if (chain.Contains(name))
        {
            throw new FormatException(
                $"The custom property {name} refers to itself: "
                + $"{string.Join(" → ", chain.Append(name))}.");
        }

        // Checked after the cycle test, so a real cycle gets the more specific message before
        // depth runs out.
        if (depth >= MaxVarDepth)
        {
            throw new FormatException(
                $"Custom properties refer to each other more than {MaxVarDepth} levels deep.");
        }

        if (custom.TryGetValue(name, out var declared))
        {
            // Pushed before recursing and popped afterwards, so the chain holds only the names
            // currently being expanded. Siblings that reuse a name, as in var(--x) var(--x), are
            // not taken for a cycle.
            chain.Add(name);
            var substituted = Substitute(declared, custom, depth + 1, state);
            chain.RemoveAt(chain.Count - 1);
            return substituted;
        }

        // The fallback is reached only when the name is undefined. A defined name always uses its
        // declared value.
        if (comma >= 0)
        {
            // The fallback is expanded in turn, so it may contain var() of its own; any whitespace
            // after the comma is kept.
            return Substitute(arguments.Skip(comma + 1).ToList(), custom, depth + 1, state);
        }

        throw new FormatException(
            $"The custom property {name} is not defined. Define it on :root, for example "
            + $":root {{ {name}: #0a6; }}, or give var() a fallback.");
    }

    /// <summary>
    /// The meaningful parts of a declaration value, with whitespace removed.
    /// </summary>
    public static List<CssComponent> Parts(IReadOnlyList<CssComponent> value) =>
        value.Where(c => !c.IsWhitespace).ToList();

    /// <summary>The one identifier an enumerated property was given, lower-cased; null otherwise.</summary>
    public static string? Keyword(IReadOnlyList<CssComponent> value)
    {
        // Whitespace is ignored, so " Bold " gives "bold". Two identifiers, or a non-identifier,
        // give null.
        var parts = Parts(value);
        return parts.Count == 1 && parts[0].Is(CssTokenKind.Ident)
            ? parts[0].Token.Value.ToLowerInvariant()
            : null;
    }

    /// <summary>A length in points. <paramref name="relative"/> supplies percentages, <c>em</c> and <c>rem</c>.</summary>
    public static double Length(CssComponent component, CssLengthBase relative) =>
        Quantity(component, relative).Size;

    /// <summary>A number of points: a plain number, or a length in points without a percentage base.</summary>
    public static double Number(CssComponent component, CssLengthBase relative) =>
        Quantity(component, relative with { Percent = null }).Size;

    /// <summary>
    /// A single length, or a single <c>calc()</c> expression over lengths and
    /// plain numbers.
    /// </summary>
    public static double Length(
        IReadOnlyList<CssComponent> value,
        CssLengthBase relative)
    {
        var parts = Parts(value);
        if (parts.Count != 1)
        {
            throw new FormatException(
                $"'{CssComponent.ToCss(value)}' is not one length; write for example 4pt, "
                + "2mm or 1.5em.");
        }

        return Quantity(parts[0], relative).Size;
    }

    private static (double Size, bool FromText) Quantity(
        CssComponent component,
        CssLengthBase relative)
    {
        // Returns the size together with a flag that is true for units and percentages and false
        // for plain numbers; calc uses the flag to enforce its type rules.
        if (component.Kind == CssComponentKind.Function && component.FunctionName == "calc")
        {
            return Calc(component.Children, relative, component);
        }

        if (component.Kind == CssComponentKind.Token)
        {
            var token = component.Token;
            switch (token.Kind)
            {
                case CssTokenKind.Number:
                    return (Finite(token.Number, component), false);
                case CssTokenKind.Percentage:
                    if (relative.Percent is { } percent)
                    {
                        // For example, 50% with a Percent base of 200 gives 100.
                        return (Finite(percent * token.Number / 100, component), true);
                    }

                    throw new FormatException(
                        $"A percentage ('{token.ToCss()}') is not allowed here; write a length such as 4pt.");
                case CssTokenKind.Dimension:
                    // For example, 2mm gives 2 × 72 / 25.4 ≈ 5.67pt, and 1.5em with an Em of 12
                    // gives 18.
                    return (Finite(token.Number * Unit(token.Unit, relative, token), component), true);
            }
        }

        // Strings, blocks, and functions other than calc() all end up here.
        throw new FormatException(
            $"'{component}' is not a length; write a number with a unit pt, px, mm, cm, in, q, pc, em, rem or %, or calc(…).");
    }

    internal static double Finite(double value, CssComponent component)
    {
        // Catches overflow from a huge number times a unit factor, for example 1e308in.
        if (!double.IsFinite(value))
        {
            throw new FormatException($"'{component}' is too large; write a finite length.");
        }

        return value;
    }

    private static double Unit(string unit, CssLengthBase relative, CssToken token) =>
        unit.ToLowerInvariant() switch
        {
            "pt" => 1,
            "px" => 72.0 / 96,
            "mm" => 72.0 / 25.4,
            "cm" => 72.0 / 2.54,
            "q" => 72.0 / 101.6,
            "in" => 72,
            "pc" => 12,
            "em" => relative.Em,
            "rem" => relative.Rem,
            _ => throw new FormatException(
                $"'{token.ToCss()}' has the unit '{unit}', which is not supported; use pt, px (96 per inch), mm, cm, in, q, pc, em, rem or %.")
        };

    // calc() evaluates in points. The flag says whether a value carries a
    // length unit (a percentage counts as one) or is a plain number.
    private static (double Size, bool FromText) Calc(
        IReadOnlyList<CssComponent> arguments,
        CssLengthBase relative,
        CssComponent whole)
    {
        // Whitespace is removed first, so operands and operators sit at consecutive indexes.
        var items = Parts(arguments);
        var offset = 0;
        var value = Sum(items, ref offset, relative, whole);
        // Sum stops at the first item it cannot use, so leftover items mean the expression was not
        // fully read.
        if (offset != items.Count)
        {
            throw new FormatException(
                $"'{whole}' could not be read after '{CssComponent.ToCss(items.Take(offset))}'; write spaces around + and -.");
        }

        // Terms are checked one by one, but their sums and products can still overflow, so the
        // result is checked too.
        if (!double.IsFinite(value.Size))
        {
            throw new FormatException($"'{whole}' is not a finite length.");
        }

        return value;
    }

    private static (double Size, bool FromText) Sum(
        List<CssComponent> items,
        ref int index,
        CssLengthBase relative,
        CssComponent whole)
    {
        // Sum handles + and -, Product handles * and /, and Term reads one operand, which gives
        // the usual precedence. With a Percent of 200, calc(100% - 2 * 4pt) gives (200, true),
        // then 2 * 4pt gives (8, true), and the subtraction gives (192, true).
        var left = Product(items, ref index, relative, whole);
        while (index < items.Count && (items[index].IsDelim('+') || items[index].IsDelim('-')))
        {
            var subtract = items[index].IsDelim('-');
            index++;
            var right = Product(items, ref index, relative, whole);
            // Both sides must agree, so calc(4pt + 2) is rejected. After the check, the combined
            // flag equals either side's.
            if (left.FromText != right.FromText)
            {
                throw new FormatException($"'{whole}' adds a length and a plain number; give both a unit.");
            }

            left = (subtract ? left.Size - right.Size : left.Size + right.Size,
                left.FromText || right.FromText);
        }

        return left;
    }

    private static (double Size, bool FromText) Product(
        List<CssComponent> items,
        ref int index,
        CssLengthBase relative,
        CssComponent whole)
    {
        var left = Term(items, ref index, relative, whole);
        while (index < items.Count && (items[index].IsDelim('*') || items[index].IsDelim('/')))
        {
            var divide = items[index].IsDelim('/');
            index++;
            var right = Term(items, ref index, relative, whole);
            if (divide)
            {
                // Only plain numbers may divide, so the result keeps the left side's flag.
                if (right.FromText)
                {
                    throw new FormatException($"'{whole}' divides by a length; divide by a plain number.");
                }

                if (right.Size == 0)
                {
                    throw new FormatException($"'{whole}' divides by zero.");
                }

                left = (left.Size / right.Size, left.FromText);
            }
            else
            {
                // A length times a number stays a length. Two numbers stay a plain number, for
                // example 2 * 3 gives (6, false).
                if (left.FromText && right.FromText)
                {
                    throw new FormatException(
                        $"'{whole}' multiplies two lengths; one side must be a plain number.");
                }

                left = (left.Size * right.Size, left.FromText || right.FromText);
            }
        }

        return left;
    }

    private static (double Size, bool FromText) Term(
        List<CssComponent> items,
        ref int index,
        CssLengthBase relative,
        CssComponent whole)
    {
        if (index >= items.Count)
        {
            // Reached when an operator has nothing after it, as in calc(4pt +).
            throw new FormatException($"'{whole}' ends where a value is expected.");
        }

        var item = items[index++];
        // A parenthesised group is read as a full Sum over its own children, so (1pt + 2pt) * 3
        // gives 9pt.
        if (item.Kind == CssComponentKind.Block && item.Token.Kind == CssTokenKind.LeftParen)
        {
            var inner = Parts(item.Children);
            var offset = 0;
            var result = Sum(inner, ref offset, relative, whole);
            if (offset != inner.Count)
            {
                throw new FormatException($"'{whole}' could not be read; write spaces around + and -.");
            }

            return result;
        }

        // Anything else, including a nested calc(), goes back to Quantity.
        return Quantity(item, relative);
    }

    /// <summary>A colour from <c>#rgb</c>, <c>#rrggbb</c>, the named colours, <c>rgb()</c>, <c>hsl()</c>, <c>cmyk()</c>, <c>gray()</c> or <c>color(--spot …)</c>.</summary>
    public static PdfColor Color(IReadOnlyList<CssComponent> value)
    {
        var parts = Parts(value);
        if (parts.Count != 1)
        {
            throw new FormatException($"'{CssComponent.ToCss(value)}' is not one colour.");
        }

        return Color(parts[0]);
    }

    public static PdfColor Color(CssComponent component)
    {
        if (component.Is(CssTokenKind.Hash))
        {
            var digits = component.Token.Value;
            // Only three or six hex digits are accepted, so forms with an alpha digit are refused.
            if (digits.Length is not (3 or 6) || !digits.All(char.IsAsciiHexDigit))
            {
                throw new FormatException(
                    $"'#{digits}' is not a colour; write #rgb or #rrggbb. Colours with transparency are not supported.");
            }

            // The digits are prefixed with '#' again for DeviceRgb.FromHex.
            return DeviceRgb.FromHex("#" + digits);
        }

        if (component.Is(CssTokenKind.Ident))
        {
            var name = component.Token.Value;
            // Refused before the named-colour lookup, with a message that says what to do instead.
            if (name.Equals("transparent", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("'transparent' is not supported; leave the property out instead.");
            }

            return AxtValues.Color(name);
        }

        var function = component.FunctionName;
        // A component that is not a function gets an empty list and falls through to the final
        // throw.
        var arguments = function is null
            ? new List<CssComponent>()
            : Arguments(component.Children);
        switch (function)
        {
            case "rgb":
            case "rgba":
                // Arguments has already dropped commas, so rgb(255, 0, 0) and rgb(255 0 0) read
                // the same. Each channel is divided by 255, giving 1, 0, 0.
                Alpha(arguments, 3, component);
                return DeviceRgb.Of(
                    Channel(arguments[0], 255, component),
                    Channel(arguments[1], 255, component),
                    Channel(arguments[2], 255, component));
            case "hsl":
            case "hsla":
                Alpha(arguments, 3, component);
                // Saturation and lightness must be percentages; Hue reads the hue.
                return Hsl(Hue(arguments[0], component), Channel(arguments[1], 1, component, percentOnly: true),
                    Channel(arguments[2], 1, component, percentOnly: true));
            case "cmyk":
            case "device-cmyk":
                Alpha(arguments, 4, component);
                // CMYK channels take numbers from 0 to 1 or percentages.
                return DeviceCmyk.Of(
                    Channel(arguments[0], 1, component), Channel(arguments[1], 1, component),
                    Channel(arguments[2], 1, component), Channel(arguments[3], 1, component));
            case "gray":
            case "grey":
                if (arguments.Count != 1)
                {
                    throw new FormatException($"'{component}' needs one value from 0 to 1.");
                }

                return DeviceGray.Of(Channel(arguments[0], 1, component));
            case "color":
                return Spot(component);
        }

        throw new FormatException(
            $"'{component}' is not a colour; write a name, #rrggbb, rgb(…), hsl(…), cmyk(…), gray(…) or color(--spot \"Name\", fallback).");
    }

    private static List<CssComponent> Arguments(IReadOnlyList<CssComponent> children) =>
        children.Where(c => !c.IsWhitespace && !c.Is(CssTokenKind.Comma)).ToList();

    /// <summary>
    /// Translucency — <c>… / alpha</c> or an extra value — is not supported
    /// and is rejected unless the alpha is fully opaque; the alpha is then
    /// dropped and the remaining values are counted.
    /// </summary>
    private static void Alpha(List<CssComponent> arguments, int count, CssComponent whole)
    {
        // Only the first slash is removed, which leaves the alpha at index count. For example,
        // rgb(0 0 0 / 100%) has four values, and its 100% alpha is accepted and dropped.
        var slash = arguments.FindIndex(a => a.IsDelim('/'));
        if (slash >= 0)
        {
            arguments.RemoveAt(slash);
        }

        if (arguments.Count == count + 1)
        {
            var alpha = arguments[count];
            if (!(alpha.Is(CssTokenKind.Number) && alpha.Token.Number == 1)
                && !(alpha.Is(CssTokenKind.Percentage) && alpha.Token.Number == 100))
            {
                throw new FormatException(
                    $"'{whole}' has transparency, which colours do not support yet; use an opaque colour.");
            }

            arguments.RemoveAt(count);
        }

        if (arguments.Count != count)
        {
            throw new FormatException($"'{whole}' needs {count} values.");
        }
    }

    private static double Channel(
        CssComponent component, double max, CssComponent whole, bool percentOnly = false)
    {
        double value;
        // A percentage ignores max, so 50% is 0.5 for any channel. A number is divided by max, so
        // 128 in rgb() gives about 0.502.
        if (component.Is(CssTokenKind.Percentage))
        {
            value = component.Token.Number / 100;
        }
        else if (component.Is(CssTokenKind.Number) && !percentOnly)
        {
            value = component.Token.Number / max;
        }
        else
        {
            throw new FormatException(percentOnly
                ? $"'{component}' in '{whole}' must be a percentage."
                : $"'{component}' in '{whole}' must be a number from 0 to {max} or a percentage.");
        }

        // After scaling the value must lie from 0 to 1, so rgb(300 0 0) fails.
        if (!double.IsFinite(value) || value is < 0 or > 1)
        {
            throw new FormatException($"'{component}' in '{whole}' is out of range.");
        }

        return value;
    }

    private static double Hue(CssComponent component, CssComponent whole)
    {
        var token = component.Token;
        double degrees;
        if (component.Is(CssTokenKind.Number))
        {
            degrees = token.Number;
        }
        else if (component.Is(CssTokenKind.Dimension))
        {
            // Units match case-insensitively: 0.5turn gives 180 and 100grad gives 90.
            degrees = token.Unit.ToLowerInvariant() switch
            {
                "deg" => token.Number,
                "turn" => token.Number * 360,
                "rad" => token.Number * 180 / Math.PI,
                "grad" => token.Number * 0.9,
                _ => throw new FormatException($"'{component}' in '{whole}' is not an angle.")
            };
        }
        else
        {
            throw new FormatException($"'{component}' in '{whole}' is not a hue.");
        }

        if (!double.IsFinite(degrees))
        {
            throw new FormatException($"'{component}' in '{whole}' is too large for a hue; write an angle such as 120deg.");
        }

        // The C# remainder keeps the sign, so -30 stays -30 and the next line adds 360 to give
        // 330. A hue of 450 becomes 90.
        degrees %= 360;
        return degrees < 0 ? degrees + 360 : degrees;
    }

    /// <summary>
    /// Converts a hue, saturation and lightness to an RGB colour, each channel
    /// clamped to 0–1.
    /// </summary>
    private static PdfColor Hsl(double hue, double saturation, double lightness)
    {
        double F(double n)
        {
            // For hsl(120, 100%, 50%), hue / 30 is 4 and a is 0.5. F(0) has k = 4, clamps to 1 and
            // gives 0. F(8) has k = 0, clamps to -1 and gives 1. F(4) has k = 8, clamps to 1 and
            // gives 0. The result is pure green.
            var k = (n + hue / 30) % 12;
            var a = saturation * Math.Min(lightness, 1 - lightness);
            return lightness - a * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1));
        }

        // F(0), F(8) and F(4) give red, green and blue in that order.
        return DeviceRgb.Of(Clamp(F(0)), Clamp(F(8)), Clamp(F(4)));
    }

    private static double Clamp(double value) => Math.Min(1, Math.Max(0, value));

    /// <summary>
    /// <c>color(--spot "Name", alternate)</c>: a full tint of the named ink,
    /// with the alternate colour shown where the ink is not available.
    /// </summary>
    private static PdfColor Spot(CssComponent component)
    {
        // Commas are kept here, so the quoted name must follow --spot directly with no comma in
        // between.
        var arguments = component.Children.Where(c => !c.IsWhitespace).ToList();
        if (arguments.Count < 2 || !arguments[0].IsIdent("--spot")
            || !arguments[1].Is(CssTokenKind.String) || arguments[1].Token.Value.Trim().Length == 0)
        {
            throw new FormatException(
                $"'{component}' is not a spot colour; write color(--spot \"HKS 43\", cmyk(1 0 0.6 0)) "
                + "with the colorant name and the colour to show where the ink is not available.");
        }

        // Commas are dropped from what remains, and exactly one component must be left as the
        // alternate colour.
        var rest = arguments.Skip(2).Where(c => !c.Is(CssTokenKind.Comma)).ToList();
        if (rest.Count != 1)
        {
            throw new FormatException(
                $"The spot colour '{component}' needs an alternate colour after its name, for example "
                + $"color(--spot \"{arguments[1].Token.Value}\", cmyk(1 0 0.6 0)); viewers and proofs "
                + "show that colour.");
        }

        // The alternate is read by Color itself, so any colour form is accepted here, including
        // another color() call, which comes back through Spot.
        var alternate = Color(rest[0]);
        var name = arguments[1].Token.Value;
        try
        {
            // Tint(1) gives the ink at full strength. An ArgumentException from the colour space
            // is rewrapped so callers only ever see FormatException.
            return new SeparationColorSpace(name, alternate).Tint(1);
        }
        catch (ArgumentException exception)
        {
            throw new FormatException($"'{component}': {exception.Message}", exception);
        }
    }

    /// <summary>
    /// What one substitution shares across its descent: the custom properties
    /// it is inside, and how many components it may still produce.
    /// </summary>
    private sealed class SubstitutionState
    {
        public List<string> Chain { get; } = new();

        public int Remaining { get; private set; } = MaxSubstitutedComponents;

        public void Spend(int count)
        {
            // Subtracts first and throws only once below zero, so exactly MaxSubstitutedComponents
            // units may be spent.
            Remaining -= count;
            if (Remaining < 0)
            {
                throw new FormatException(
                    $"With its var() references substituted, the value has more than {MaxSubstitutedComponents} parts; "
                    + "custom properties refer to each other too often.");
            }
        }
    }
}

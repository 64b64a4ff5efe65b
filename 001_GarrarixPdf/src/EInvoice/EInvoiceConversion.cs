using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>One term of the business model that a target format cannot carry.</summary>
/// <param name="Term">The EN 16931 business term identifier; "-" when the invoice profile defines none.</param>
/// <param name="Path">The invoice path of the value, e.g. <c>invoice.note[0]</c>.</param>
/// <param name="Description">The business term, taken from the invoice model itself.</param>
public sealed record EInvoiceTermLoss(string Term, string Path, string Description);

/// <summary>Options of a paper-to-e-invoice conversion.</summary>
public sealed record EInvoiceConversionOptions
{
    /// <summary>The default options.</summary>
    public static EInvoiceConversionOptions Default { get; } = new();

    /// <summary>True when the written XML is checked against the guideline's rule set. Default true.</summary>
    public bool Validate { get; init; } = true;

    /// <summary>True when the conversion fails with <see cref="EInvoiceDataLossException"/> if any term of the model is lost. Default false.</summary>
    public bool FailOnLoss { get; init; }

    /// <summary>The options of the guideline validation performed when <see cref="Validate"/> is true.</summary>
    public EInvoiceValidationOptions Validation { get; init; }
}

/// <summary>The result of a paper-to-e-invoice conversion.</summary>
public sealed class EInvoiceConversionResult
{
    internal EInvoiceConversionResult(byte[] xml, EInvoiceProfileDefinition profile, EInvoiceSyntax syntax, IReadOnlyList<EInvoiceTermLoss> lostTerms, EInvoiceValidationResult validation)
    {
        Xml = xml;
        Profile = profile;
        Syntax = syntax;
        LostTerms = lostTerms;
        Validation = validation;
    }

    /// <summary>The written e-invoice XML.</summary>
    public byte[] Xml { get; }

    /// <summary>The guideline the XML conforms to.</summary>
    public EInvoiceProfileDefinition Profile { get; }

    /// <summary>The syntax the XML is written in.</summary>
    public EInvoiceSyntax Syntax { get; }

    /// <summary>The terms of the model the target format cannot carry, with their position. Empty on a clean conversion.</summary>
    public IReadOnlyList<EInvoiceTermLoss> LostTerms { get; }

    /// <summary>The guideline validation of the written XML.</summary>
    public EInvoiceValidationResult Validation { get; }

    /// <summary>True when no term of the model is lost.</summary>
    public bool IsLossless => LostTerms.Count == 0;
}

/// <summary>Thrown when a conversion would lose a term of the invoice model under <see cref="EInvoiceConversionOptions.FailOnLoss"/>.</summary>
public sealed class EInvoiceDataLossException : Exception
{
    /// <summary>Creates the exception with a default message.</summary>
    public EInvoiceDataLossException() : this("The target cannot carry every term of the invoice.")
    {
    }

    /// <summary>Creates the exception with a message.</summary>
    public EInvoiceDataLossException(string message) : base(message)
    {
        // Never null, so callers can iterate LostTerms from any constructor.
        LostTerms = [];
    }

    /// <summary>Creates the exception with a message and an inner exception.</summary>
    public EInvoiceDataLossException(string message, Exception innerException) : base(message, innerException)
    {
        LostTerms = [];
    }

    /// <summary>Creates the exception listing the lost terms.</summary>
    public EInvoiceDataLossException(IReadOnlyList<EInvoiceTermLoss> lostTerms) : base(Describe(lostTerms))
    {
        LostTerms = lostTerms;
    }

    /// <summary>The terms of the model the target format cannot carry, with their position.</summary>
    public IReadOnlyList<EInvoiceTermLoss> LostTerms { get; }

    /// <summary>
    /// Two losses give "[GARRARIX-DATA-LOSS] The target cannot carry 2 term(s) of the invoice:
    /// BT-22 (note[0]); BT-120 (x).".
    /// </summary>
    private static string Describe(IReadOnlyList<EInvoiceTermLoss> lostTerms)
    {
        // This runs in the base constructor argument, so a null list throws ArgumentNullException
        // before the exception exists.
        ArgumentNullException.ThrowIfNull(lostTerms);
        var text = new StringBuilder($"[{EInvoiceConversion.DataLossRule}] The target cannot carry {lostTerms.Count.ToString(CultureInfo.InvariantCulture)} term(s) of the invoice:");
        foreach (var loss in lostTerms)
        {
            text.Append(CultureInfo.InvariantCulture, $" {loss.Term} ({loss.Path});");
        }

        // Trims the last entry's ';' so the message ends in "." rather than ";.".
        return text.ToString().TrimEnd(';') + ".";
    }
}

/// <summary>
/// The paper-to-e-invoice conversion: an invoice of the model is written as XML of a guideline and
/// read back, and every value the target format cannot carry is reported as an
/// <see cref="EInvoiceTermLoss"/>.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static partial class EInvoiceConversion
{
    /// <summary>The stable rule id reported on data loss.</summary>
    public const string DataLossRule = "GARRARIX-DATA-LOSS";

    /// <summary>
    /// The party a value sits under, passed to Terms so one property can report a role-specific
    /// term.
    /// </summary>
    private enum Role
    {
        None,
        Seller,
        Buyer,
        Manufacturer,
    }

    /// <summary>
    /// Matches codes such as BT-27, BG-X-57 or BT-DEX-1-2 as whole words.
    /// </summary>
    [GeneratedRegex(@"\b(?:BT|BG)-(?:X-|DEX-)?\d+(?:-\d+)?\b", RegexOptions.CultureInvariant)]
    private static partial Regex TermCodes();

    /// <summary>
    /// The paper-to-e-invoice conversion into a built-in guideline profile.
    /// </summary>
    public static EInvoiceConversionResult Write(Invoice invoice, EInvoiceProfile profile, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, EInvoiceConversionOptions? options = null)
    {
        // The license check comes before the profile lookup, so an unlicensed call never touches
        // the registry.
        License.Require(LicensedFeature.EInvoicing);
        return Write(invoice, EInvoiceProfileRegistry.Default.Get(profile), syntax, options);
    }

    /// <summary>
    /// The paper-to-e-invoice conversion into an arbitrary guideline: the invoice is validated
    /// against the guideline, written as XML of the given syntax, and read back and compared with
    /// the model, so no term is lost unreported (<see cref="EInvoiceConversionResult.LostTerms"/>).
    /// </summary>
    /// <exception cref="EInvoiceDataLossException">A term of the model is lost and <see cref="EInvoiceConversionOptions.FailOnLoss"/> is set.</exception>
    /// <exception cref="EInvoiceValidationException">The invoice does not conform to the guideline.</exception>
    public static EInvoiceConversionResult Write(Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, EInvoiceConversionOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(profile);
        options ??= EInvoiceConversionOptions.Default;
        // When Validate is true, the written XML is checked here and this call can throw before
        // any loss is computed.
        var xml = EInvoiceXml.Write(invoice, profile, syntax, options.Validate, options.Validation);
        // The loss check runs before Check, so FailOnLoss throws without doing the second
        // validation.
        var lost = FindLostTerms(invoice, xml);
        if (options.FailOnLoss && lost.Count > 0)
        {
            throw new EInvoiceDataLossException(lost);
        }

        // This runs even when Validate is false, so the result always carries a validation.
        var validation = EInvoiceXml.Check(invoice, profile, syntax, options.Validation);
        return new EInvoiceConversionResult(xml, profile, syntax, lost, validation);
    }

    /// <summary>
    /// The terms of the invoice model that the XML cannot carry, by comparing the model with the
    /// model read back from the XML — every leaf of the invoice JSON. A lost charge
    /// or allowance breaks the fixed-point total (BR-CO-13 or -16), so an undeclared loss does not
    /// read back as valid. A value of a closed code scheme (a vatex note, a test indicator) that the
    /// format does not carry is reported on the business term of its owner, whatever the carrier —
    /// e.g. BT-120 for the exemption reason, while BG-X-57 carries its code in cbc:Reason.
    /// </summary>
    /// <exception cref="InvalidDataException">The XML is not e-invoice XML at all.</exception>
    public static IReadOnlyList<EInvoiceTermLoss> FindLostTerms(Invoice invoice, ReadOnlyMemory<byte> xml)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        // The XML is read back into the model, so only what the format round-trips counts as
        // carried.
        return CompareWritten(invoice, EInvoiceXml.Read(xml).Invoice);
    }

    internal static IReadOnlyList<EInvoiceTermLoss> CompareWritten(Invoice invoice, Invoice written)
    {
        // Both sides go through the same JSON writer, so the comparison sees one shape.
        var before = JsonNode.Parse(InvoiceJson.ToJson(invoice)).AsObject();
        var after = JsonNode.Parse(InvoiceJson.ToJson(written)).AsObject();
        // specificationId is never compared, so a differing or missing value is never reported.
        before.Remove("specificationId");
        var lost = new List<EInvoiceTermLoss>();
        // The root path is empty, so top-level paths carry no prefix, e.g. "note[0]".
        CompareObject(before, after, "invoice", string.Empty, Role.None, null, lost);
        return lost;
    }

    /// <summary>
    /// Only the properties of the input are walked. Extra values in the read-back are no loss. Null
    /// values and properties that FormProperty does not know are skipped.
    /// </summary>
    private static void CompareObject(JsonObject before, JsonObject after, string type, string path, Role role, string? inherited, List<EInvoiceTermLoss> lost)
    {
        foreach (var (name, node) in before)
        {
            if (node is null || InvoiceJson.FormProperty(type, name) is not (var child, var term))
            {
                continue;
            }

            var childPath = path.Length == 0 ? name : path + '.' + name;
            // Seller and buyer are set only at the invoice level. Below that, a "manufacturer"
            // party switches the role, and otherwise the parent's role carries on.
            var childRole = type == "invoice"
                ? name switch { "seller" => Role.Seller, "buyer" => Role.Buyer, _ => Role.None }
                : name == "manufacturer" && child == "party" ? Role.Manufacturer : role;
            // When Terms yields no code, the parent's term is reported instead.
            var childTerm = Terms(term, childRole) ?? inherited;
            Compare(node, after?[name], child, childPath, childRole, childTerm, term, lost);
        }
    }

    private static void Compare(JsonNode before, JsonNode? after, string type, string path, Role role, string? term, string? description, List<EInvoiceTermLoss> lost)
    {
        // A value that is absent after reading back is a loss.
        if (after is null)
        {
            lost.Add(new EInvoiceTermLoss(term ?? "-", path, description));
            return;
        }

        // A type of the form "[x" or "[x+" is a list of x.
        if (type.StartsWith('['))
        {
            var item = type.TrimStart('[').TrimEnd('+');
            // If either side is not an array, the whole value is compared as one leaf.
            if (before is not JsonArray items || after is not JsonArray read)
            {
                Leaf(before, after, path, term, description, lost);
                return;
            }

            // Elements are matched by index, so reordered lists report losses. Missing indexes in
            // the read-back count as losses, and null input elements are skipped.
            for (var index = 0; index < items.Count; index++)
            {
                if (items[index] is not { } element)
                {
                    continue;
                }

                var position = path + '[' + index.ToString(CultureInfo.InvariantCulture) + ']';
                Compare(element, index < read.Count ? read[index] : null, item, position, role, term, description, lost);
            }

            return;
        }

        if (before is JsonObject structure && InvoiceJson.FormProperties(type, out _) is not null)
        {
            if (after is JsonObject written)
            {
                CompareObject(structure, written, type, path, role, term, lost);
                return;
            }

            // A structured value where the format carries a text: the object collapses onto its value.
            CompareObject(structure, new JsonObject { ["value"] = after.DeepClone() }, type, path, role, term, lost);
            return;
        }

        if (after is JsonObject marker && marker["value"] is { } value && before is JsonValue)
        {
            // The target format only carries a code; its codelist text (e.g. the VATEX note) is no loss.
            Leaf(before, value, path, term, description, lost);
            return;
        }

        Leaf(before, after, path, term, description, lost);
    }

    private static void Leaf(JsonNode before, JsonNode after, string path, string? term, string? description, List<EInvoiceTermLoss> lost)
    {
        if (!SameValue(before, after))
        {
            lost.Add(new EInvoiceTermLoss(term ?? "-", path, description));
        }
    }

    private static bool SameValue(JsonNode before, JsonNode after)
    {
        // Numbers compare as decimals and strings after collapsing whitespace. Anything else needs
        // deep equality.
        if (before is JsonValue left && after is JsonValue right)
        {
            var leftNumber = Number(left, right);
            var rightNumber = Number(right, left);
            if (leftNumber is { } l && rightNumber is { } r)
            {
                // Decimal equality ignores scale: 10.5 equals 10.50.
                return l == r;
            }

            if (left.GetValueKind() == JsonValueKind.String && right.GetValueKind() == JsonValueKind.String)
            {
                return string.Equals(Normalize(left.GetValue<string>()), Normalize(right.GetValue<string>()), StringComparison.Ordinal);
            }
        }

        return JsonNode.DeepEquals(before, after);
    }

    /// <summary>
    /// A string counts as a number only when the other side is a JSON number. Two strings "1.0" and
    /// "1.00" are therefore compared as text and differ.
    /// </summary>
    private static decimal? Number(JsonValue value, JsonValue other)
    {
        if (value.GetValueKind() == JsonValueKind.Number)
        {
            return value.GetValue<decimal>();
        }

        // Only a sign and a decimal point are allowed; exponents and group separators fail the
        // parse and fall back to deep equality.
        return value.GetValueKind() == JsonValueKind.String && other.GetValueKind() == JsonValueKind.Number
            && decimal.TryParse(value.GetValue<string>(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? number : null;
    }

    /// <summary>
    /// Splitting on null splits on any whitespace: "  A \n B " becomes "A B".
    /// </summary>
    private static string Normalize(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}

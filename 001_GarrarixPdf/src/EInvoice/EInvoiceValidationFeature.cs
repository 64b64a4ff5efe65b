namespace Garrarix.Pdf.EInvoice;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The opt-out switch for the e-invoice validation:
/// switch off <see cref="SwitchName"/> in a <c>.runtimeconfig.json</c> and the Schematron rules
/// and the XML schemas are dropped from the application, their data with them.
/// </summary>
internal static class EInvoiceValidationFeature
{
    internal const string SwitchName = "Garrarix.Pdf.EInvoiceValidation";

    /// <summary>
    /// Trimming treats IsSupported as a constant when the switch is set, so code guarded by it is
    /// removed.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported
    {
        get
        {
            var value = AppContext.TryGetSwitch(SwitchName, out var enabled) ? enabled : (bool?)null;
            // Without the switch, validation stays enabled.
            return value ?? true;
        }
    }

    internal static FeatureUnavailableException Unavailable() =>
        new(SwitchName, "The e-invoice checks (EN 16931 rules and XML schemas)");
}

using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The built-in switch of the premium barcodes (<see cref="FeatureSwitchDefinitionAttribute"/>): a host resets it
/// to leave them out.
/// </summary>
internal static class PremiumBarcodesFeature
{
    /// <summary>The name of the switch a host resets to leave the premium barcodes out.</summary>
    internal const string SwitchName = "Garrarix.Pdf.PremiumBarcodes";

    /// <summary>Whether the premium barcodes are present.</summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported => !AppContext.TryGetSwitch(SwitchName, out var isEnabled) || isEnabled;

    /// <summary>
    /// The exception is returned, not thrown, so each caller writes its own throw. It carries the
    /// switch name that a host resets.
    /// </summary>
    internal static NotSupportedException Unavailable() => new FeatureUnavailableException(SwitchName,
        "The premium barcodes");
}

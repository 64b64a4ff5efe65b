using System;
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf;

// The app-context switch for the linearized save: it is on unless the switch
// is set to false.
internal static class PdfLinearizationFeature
{
    internal const string SwitchName = "Garrarix.Pdf.Linearization";

    /// <summary>
    /// Lets trimming treat IsSupported as a constant when the switch is fixed at publish time.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported =>
        !AppContext.TryGetSwitch(SwitchName, out bool enabled) || enabled;

    internal static FeatureUnavailableException Unavailable() =>
        new(SwitchName, "The linearized save");
}

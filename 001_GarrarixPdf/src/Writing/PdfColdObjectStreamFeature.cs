/*
 * Reports the feature as enabled unless the named AppContext switch is explicitly set to false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Writing;

internal static class PdfColdObjectStreamFeature
{
    internal const string SwitchName = "Garrarix.Pdf.ColdObjectStreams";

    /// <summary>
    /// The attribute lets trimming tools treat IsSupported as a constant when the switch is set at
    /// build time.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported
        => !AppContext.TryGetSwitch(SwitchName, out var enabled) || enabled;
}

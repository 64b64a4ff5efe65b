namespace Garrarix.Pdf.Conformance;

/// <summary>
/// How much a failed check weighs.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>The standard requires it: the file does not conform.</summary>
    Requirement = 0,

    /// <summary>The standard recommends it: the file conforms, but should be mended.</summary>
    Recommendation = 1
}

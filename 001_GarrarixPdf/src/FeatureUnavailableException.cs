using System;

namespace Garrarix.Pdf;

/// <summary>
/// Raised by code a lighter build leaves out. Being a
/// NotSupportedException, it reports that the operation cannot be done
/// in this build.
/// </summary>
internal sealed class FeatureUnavailableException(string switchName, string feature)
    : NotSupportedException(
        feature + " are not part of this build: the switch "
        + switchName + " turns them off.")
{
    /// <summary>
    /// Keeps the switch name apart from the message, so callers can read it without parsing text.
    /// </summary>
    public string SwitchName { get; } = switchName;
}

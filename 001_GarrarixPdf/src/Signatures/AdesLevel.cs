namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The baseline level of a CAdES or XAdES signature (ETSI EN 319 122-1 and 319 132-1), from the lowest.
/// </summary>
public enum AdesLevel
{
    /// <summary>B-B: the signature with its signing certificate.</summary>
    BB = 0,

    /// <summary>B-T: and a signature time-stamp.</summary>
    BT = 1,

    /// <summary>B-LT: and the certificates and revocation data.</summary>
    BLT = 2,

    /// <summary>B-LTA: and an archive time-stamp.</summary>
    BLTA = 3
}

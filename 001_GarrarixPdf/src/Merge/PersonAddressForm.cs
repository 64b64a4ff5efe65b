namespace Garrarix.Pdf.Merge;

/// <summary>
/// How a person is addressed.
/// </summary>
public enum PersonAddressForm
{
    /// <summary>
    /// Formally: Sehr geehrte Frau Meier, Dear Ms Meier.
    /// </summary>
    Formal,

    /// <summary>
    /// Informally, by the given name: Liebe Anna, Dear Anna.
    /// </summary>
    Informal,
}

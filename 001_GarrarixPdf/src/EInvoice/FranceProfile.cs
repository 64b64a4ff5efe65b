namespace Garrarix.Pdf.EInvoice;

/// <summary>The French CIUS of the core invoice.</summary>
public enum FranceProfile
{
    /// <summary>CIUS-FR, the French core invoice.</summary>
    CiusFr,

    /// <summary>EXTENDED-CTC-FR, the French extended invoice.</summary>
    ExtendedCtcFr,
}

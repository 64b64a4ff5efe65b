namespace Garrarix.Pdf.EInvoice;

/// <summary>The role of an administrative centre of a Facturae invoice, valued as its code.</summary>
public enum FacturaeCentreRole
{
    /// <summary>No role given.</summary>
    None = 0,

    /// <summary>The fiscal office (Oficina contable).</summary>
    AccountingOffice = 1,

    /// <summary>The managing body (Órgano gestor).</summary>
    ManagingBody = 2,

    /// <summary>The processing unit (Unidad tramitadora).</summary>
    ProcessingUnit = 3,

    /// <summary>The proposing body (Órgano proponente).</summary>
    ProposingBody = 4,
}

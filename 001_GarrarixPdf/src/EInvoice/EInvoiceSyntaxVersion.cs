namespace Garrarix.Pdf.EInvoice;

/// <summary>One attachable file: its syntax and the version it is in.</summary>
public readonly record struct EInvoiceSyntaxVersion(EInvoiceSyntax Syntax, string Version)
{
    /// <summary>The syntax's name and the version, the heading a write error is given in.</summary>
    public override string ToString() =>
        EInvoiceProfileRegistry.SyntaxName(Syntax) + " " + Version;
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>Result of identifying an invoice's profile.</summary>
public sealed record EInvoiceProfileMatch(EInvoiceProfileDefinition Profile, string? Warning)
{
	/// <summary>False when <see cref="Warning"/> is set and <see cref="Profile"/> is a fallback.</summary>
	public bool IsKnown
	{
		// Known only when a profile exists and no warning came with it.
		get { return Profile is not null && Warning is null; }
	}
}

using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The payee, when different from the seller (<c>cac:PayeeParty</c>, BG-10).</summary>
public sealed record Payee
{
    public Payee()
    { }

    /// <summary>
    /// This lets new Payee("x") compile without setting Name again. The parameterless constructor
    /// still forces Name in an initializer.
    /// </summary>
    [SetsRequiredMembers]
    public Payee(string name)
    {
        Name = name;
    }

    /// <summary>The payee's name (BT-59). Required.</summary>
    public required string Name { get; init; }

    /// <summary>Other payee identifiers (<c>cac:PartyIdentification</c>, BT-60).</summary>
    public PartyIdentifier? Identifier { get; init; }

    /// <summary>The GLN of the payee (<c>cac:PartyLegalEntity</c>, BT-61).</summary>
    public PartyIdentifier? LegalRegistrationId { get; init; }
}

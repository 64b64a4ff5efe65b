using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A note in an accounting document.
/// </summary>
/// <param name="Text">Arbitrary text docs.</param>
/// <param name="SubjectCode">Must be a UNTDID 4451 code</param>
public sealed record InvoiceNote(string Text, string? SubjectCode = null)
{
    /// <inheritdoc cref="Text" />
    public string Text { get; init; } = Text;
    
    /// <inheritdoc cref="SubjectCode" />
    public string? SubjectCode { get; init; } = SubjectCode;
}

/// <summary>
/// An invoice to be amended by this invoice.
/// </summary>
public sealed record PrecedingInvoice(string Number, DateOnly? IssueDate = null)
{
    /// <inheritdoc cref="Number" />
    public string Number { get; init; } = Number;

    /// <inheritdoc cref="IssueDate" />
    public DateOnly? IssueDate { get; init; } = IssueDate;

    /// <summary>
    /// Type code of the preceding invoice.
    /// </summary>
    public InvoiceTypeCode? TypeCode { get; init; }
}

/// <summary>
/// A period of time.
/// </summary>
public sealed record InvoicePeriod(DateOnly? Start, DateOnly? End);

public sealed record Party
{
    /// <summary>
    /// Callers of this constructor must set Name in an object initializer.
    /// </summary>
    public Party()
    {
    }

    /// <summary>
    /// SetsRequiredMembers allows `new Party(name)` without an object initializer setting Name.
    /// </summary>
    [SetsRequiredMembers]
    public Party(string name)
    {
        Name = name;
    }
    
    /// <summary>
    /// Records use this constructor for `with` expressions. Every property must be assigned here,
    /// or `with` silently drops it on the copy. SetsRequiredMembers lets `with` work without
    /// restating Name.
    /// </summary>
    [SetsRequiredMembers]
    private Party(Party original)
    {
        Name = original.Name;
        TradingName = original.TradingName;
        Identifier = original.Identifier;
        // The copy shares the same list instance as the original; it goes through the init
        // accessor, so the null guard still applies.
        AdditionalIdentifiers = original.AdditionalIdentifiers;
        LegalRegistrationId = original.LegalRegistrationId;
        VatId = original.VatId;
        TaxNumber = original.TaxNumber;
        AdditionalLegalInfo = original.AdditionalLegalInfo;
        ElectronicAddress = original.ElectronicAddress;
        Address = original.Address;
        Contact = original.Contact;
    }
    
    private readonly IReadOnlyList<PartyIdentifier> _additional = Array.Empty<PartyIdentifier>();

    /// <summary>
    /// Seller name
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Seller trade name.
    /// </summary>
    public string? TradingName { get; init; }

    /// <summary>
    /// Inheritable seller identifier (BT-29).
    /// </summary>
    public PartyIdentifier? Identifier { get; init; }

    /// <summary>
    /// Multiple identifiers in countries that allow this.
    /// </summary>
    public IReadOnlyList<PartyIdentifier> AdditionalIdentifiers
    {
        get => _additional;
        // Null becomes an empty array, so AdditionalIdentifiers is never null. Equals calls
        // SequenceEqual and GetHashCode reads Count on it without null checks. Equality compares
        // the items, so two parties holding different but equal lists are equal.
        init => _additional = value ?? Array.Empty<PartyIdentifier>();
    }

    /// <summary>
    /// Optional seller legal IDs like the Handelsregisternummer.
    /// </summary>
    public PartyIdentifier? LegalRegistrationId { get; init; }

    /// <summary>
    /// VATIN number.
    /// </summary>
    public string? VatId { get; init; }

    /// <summary>
    /// Optional TAXREG/FC seller number like USTNR.
    /// </summary>
    public string? TaxNumber { get; init; }

    /// <summary>
    /// Other legal text about this entity.
    /// </summary>
    public string? AdditionalLegalInfo { get; init; }

    /// <summary>
    /// CID electronic (routable) address (Mail, EDI, etc).
    /// </summary>
    public ElectronicAddress? ElectronicAddress { get; init; }

    /// <summary>
    /// Postal address.
    /// </summary>
    public PostalAddress? Address { get; init; }

    /// <summary>
    /// Contact information.
    /// </summary>
    public Contact? Contact { get; init; }

    // convenience methods
    internal IEnumerable<PartyIdentifier> AllIdentifiers
    {
        get
        {
            IEnumerable<PartyIdentifier> identifiers = AdditionalIdentifiers;
            // The primary identifier comes first. With Identifier A and additional [B, C], this
            // yields A, B, C. The sequence is lazy and rereads AdditionalIdentifiers each time it
            // is enumerated.
            if (Identifier is not null) identifiers = identifiers.Prepend(Identifier);
            return identifiers;
        }
    }

    internal IEnumerable<PartyIdentifier> WrittenIdentifiers(bool all)
    {
        // When all is false, only the primary identifier is yielded, or nothing if it is null;
        // additional identifiers are ignored.
        return all
            ? AllIdentifiers
            : Identifier is not null ? new[] { Identifier } : [];
    }

    /// <inheritdoc />
    public bool Equals(Party? other) =>
        other is not null &&
        Name == other.Name &&
        TradingName == other.TradingName &&
        Identifier == other.Identifier &&
        AdditionalIdentifiers.SequenceEqual(other.AdditionalIdentifiers) &&
        LegalRegistrationId == other.LegalRegistrationId &&
        VatId == other.VatId &&
        TaxNumber == other.TaxNumber &&
        AdditionalLegalInfo == other.AdditionalLegalInfo &&
        ElectronicAddress == other.ElectronicAddress &&
        Address == other.Address &&
        Contact == other.Contact;

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Name, Identifier, AdditionalIdentifiers.Count, LegalRegistrationId, VatId, Address);
}


/// <summary>
/// An identifier, from a certain scheme.
/// </summary>
/// <param name="Value">The identifier</param>
/// <param name="Scheme">The Scheme of the identifier</param>
public sealed record PartyIdentifier(string? Value, string? Scheme = null);

/// <summary>
/// An electronic address (am EAS/electronic address scheme code).
/// </summary>
/// <param name="Value">Electronic address identifier</param>
/// <param name="Scheme">Electronic address scheme code</param>
public sealed record ElectronicAddress(string Value, string Scheme)
{
    /// <summary>
    /// Same as new(something, "EM");
    /// </summary>
    public static ElectronicAddress Email(string email) => new(email, "EM");

    /// <summary>
    /// Same as new(Leitweg-ID, "0204");
    /// </summary>
    public static ElectronicAddress LeitwegId(string leitwegId) => new(leitwegId, "0204");

    /// <summary>
    /// Same as new(GLN, "0088");
    /// </summary>
    public static ElectronicAddress Gln(string gln) => new(gln, "0088");
}

/// <summary>
/// A cross-culture mail address.
/// </summary>
public sealed record PostalAddress
{
    /// <summary>
    /// Callers must set CountryCode in an object initializer.
    /// </summary>
    public PostalAddress()
    {
    }

    /// <summary>
    /// SetsRequiredMembers allows `new PostalAddress(code)` without also setting CountryCode.
    /// </summary>
    [SetsRequiredMembers]
    public PostalAddress(string countryCode)
    {
        CountryCode = countryCode;
    }
    
    /// <summary>
    /// Same role as the Party copy constructor: any new property must be copied here too, or `with`
    /// loses it.
    /// </summary>
    [SetsRequiredMembers]
    private PostalAddress(PostalAddress original)
    {
        CountryCode = original.CountryCode;
        Line1 = original.Line1;
        Line2 = original.Line2;
        Line3 = original.Line3;
        City = original.City;
        PostCode = original.PostCode;
        CountrySubdivision = original.CountrySubdivision;
    }
    
    /// <summary>
    /// A valid ISO-3166-alpha-3 country code.
    /// </summary>
    public required string CountryCode { get; init; }

    /// <summary>
    /// A street address line.
    /// </summary>
    public string? Line1 { get; init; }

    /// <inheritdoc cref="Line1" />
    public string? Line2 { get; init; }

    /// <inheritdoc cref="Line1" />
    public string? Line3 { get; init; }

    /// <summary>
    /// City.
    /// </summary>
    public string? City { get; init; }

    /// <summary>
    /// Postal code.
    /// </summary>
    public string? PostCode { get; init; }

    /// <summary>
    /// ISO 3166-2 2 or 3 digit country state code.
    /// </summary>
    public string? CountrySubdivision { get; init; }
}

using System.Collections.Generic;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// The explicit map from a person record's field names to the roles <see cref="Person"/> knows.
/// Any list can be replaced through an initializer or a <c>with</c> expression.
/// </summary>
/// <remarks>
/// <para>
/// Every list holds synonyms in priority order — the first one that holds a non-blank value in the
/// record decides.
/// </para>
/// <para>
/// <b>Gender</b> here is the one the <i>record</i> states — what it holds under whatever field name
/// it uses. <see cref="Person.FromRecord"/> reads it from there.
/// </para>
/// </remarks>
public sealed record PersonFields
{
    /// <summary>The default field names, shared by every caller that passes no mapping of its own.</summary>
    public static PersonFields Default { get; } = new();

    /// <summary>
    /// Priority runs left to right: a record holding both "givenName" and "firstName" takes
    /// "givenName".
    /// </summary>
    public IReadOnlyList<string> GivenName { get; init; }
        = ["givenName", "firstName", "first_name", "forename", "vorname"];

    public IReadOnlyList<string> FamilyName { get; init; }
        = ["familyName", "lastName", "last_name", "surname", "nachname"];

    /// <summary>
    /// The particle is kept apart from the family name so that SortName can move it behind the
    /// given name: "Meer, Maria van der".
    /// </summary>
    public IReadOnlyList<string> Particle { get; init; }
        = ["particle", "nameParticle", "namenszusatz", "vorsatzwort"];

    /// <summary>
    /// FullName and Surname leave this out. Only FormalName puts it in front of the name.
    /// </summary>
    public IReadOnlyList<string> Title { get; init; }
        = ["title", "academicTitle", "titel"];

    public IReadOnlyList<string> ProfessionalTitle { get; init; }
        = ["professionalTitle", "degree", "berufsbezeichnung"];

    /// <summary>The fields the record <i>states</i> its gender under; by default
    /// <see cref="StatedGender.Fields"/>.</summary>
    public IReadOnlyList<string> Gender { get; init; } = StatedGender.Fields;

    /// <summary>The fields recording whether this person is addressed formally or informally.</summary>
    public IReadOnlyList<string> Form { get; init; }
        = ["addressForm", "form", "informal", "du"];

    /// <summary>The fields holding a pronoun phrase, and where to read its gender when nothing has
    /// said one outright.</summary>
    public IReadOnlyList<string> Pronouns { get; init; } = StatedGender.PronounFields;

    /// <summary>The organisation a letter goes to, when it goes to a firm or authority rather than a person.</summary>
    public IReadOnlyList<string> Organization { get; init; }
        = ["company", "organization", "organisation", "firma"];

    /// <summary>
    /// "address" comes after "street", so a record with both keeps the street field's value.
    /// </summary>
    public IReadOnlyList<string> Street { get; init; }
        = ["street", "address", "addressLine1", "strasse", "straße"];

    public IReadOnlyList<string> Street2 { get; init; }
        = ["street2", "addressLine2", "zusatz"];

    public IReadOnlyList<string> PostalCode { get; init; }
        = ["postalCode", "postal_code", "postcode", "zip", "zipCode", "plz"];

    public IReadOnlyList<string> City { get; init; }
        = ["city", "town", "ort", "stadt"];

    public IReadOnlyList<string> Region { get; init; }
        = ["region", "state", "province", "bundesland"];

    /// <summary>
    /// Person.Address upper-cases the country value, so "de" arrives as "DE".
    /// </summary>
    public IReadOnlyList<string> Country { get; init; }
        = ["country", "countryCode", "land"];
}

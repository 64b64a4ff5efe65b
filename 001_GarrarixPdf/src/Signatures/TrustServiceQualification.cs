using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The qualification of a trust service.
/// </summary>
/// <param name="Qualifiers">
/// The qualifiers attached to its status, in the order given. Empty where none are.
/// </param>
/// <param name="Criteria">
/// The criteria under which the qualifiers apply.
/// </param>
public sealed record TrustServiceQualification(IReadOnlyList<string> Qualifiers,
	TrustServiceCriteria Criteria);

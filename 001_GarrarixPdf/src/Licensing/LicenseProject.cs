namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The open-source project an open-source licence is issued for.
/// </summary>
/// <param name="Name">The project's name.</param>
/// <param name="Repository">Where the project's source is published.</param>
/// <param name="Licence">The open-source licence the project is published under.</param>
public sealed record LicenseProject(string Name, string Repository, string Licence);

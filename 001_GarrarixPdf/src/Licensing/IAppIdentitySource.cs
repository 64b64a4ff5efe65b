namespace Garrarix.Pdf.Licensing;

/// <summary>
/// One way the running process can learn an identity it presents, such as its package family or its
/// signing certificate.
/// </summary>
internal interface IAppIdentitySource
{
    /// <summary>The identities this source finds; none when the platform gives none.</summary>
    IReadOnlyList<AppIdentity> Read();
}

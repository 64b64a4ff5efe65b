/*
 * Exercises the process-wide licence: the state with none registered, refusals for a damaged,
 * untrusted or altered certificate, and the release and coverage queries. Register and
 * License.Reset replace the licence in effect, and IsEnabled and Require read it, so every test
 * here depends on whatever the previous one left behind. That is why these tests share a
 * collection that runs them one after another. The untrusted test restores the built-in
 * environment in a finally block so that no environment licence leaks into later tests.
 */
using Garrarix.Pdf.Licensing;

namespace GarrarixPdf.Tests.Licensing;

/// <summary>The licence in effect is one per process, so these tests do not run beside each other.</summary>
[CollectionDefinition(nameof(LicenceCollection), DisableParallelization = true)]
public sealed class LicenceCollection;

/// <summary>
/// The redaction tests join this collection too, because they also depend on which licence is in
/// effect.
/// </summary>
[Collection(nameof(LicenceCollection))]
public sealed class LicenseTests
{
    /// <summary>
    /// A well-formed licence for every feature, signed by an issuing certificate that no root of the
    /// library trusts (made with openssl for this test).
    /// </summary>
    private const string UntrustedLicence = """
-----BEGIN CERTIFICATE-----
MIIBgDCCATKgAwIBAgIEEjSrzTAFBgMrZXAwGzEZMBcGA1UEAwwQVW50cnVzdGVk
IElzc3VlcjAgFw0yNjEyMTMyMzAwMDBaGA8yMTI2MTExOTIzMDAwMFowJTEUMBIG
A1UECgwLVGVzdCBIb2xkZXIxDTALBgNVBAMMBFRlc3QwKjAFBgMrZXADIQD/wugP
FiSu/7eAvVoszIW30CgDJOiPzZroZbOlnWV7s6OBizCBiDAOBgNVHQ8BAf8EBAMC
B4AwNgYUaYGE8Y7Fpt+ynee3jZb1pomqrh8EHjAcAgEBCgEAGA8yMDk5MTIzMTAw
MDAwMFowAwwBKjAdBgNVHQ4EFgQUfID8sbvXSN2XZW3MvqcdCNgMGfwwHwYDVR0j
BBgwFoAU9IGl8gEfIjifsvIcuGGK89DCUmMwBQYDK2VwA0EAuvRjo9/M2j24K9I0
3iXEPFHADoiCndqIneraKxZbSflS2CqDRIStA+/jBGLWw8wicn32DTDqba6bxZso
WNzACQ==
-----END CERTIFICATE-----
-----BEGIN CERTIFICATE-----
MIIBOzCB7qADAgECAhR+WvPrPyO0Bz2SSl3z2tolPWflQDAFBgMrZXAwGzEZMBcG
A1UEAwwQVW50cnVzdGVkIElzc3VlcjAgFw0yNjEyMTMyMzAwMDBaGA8yMTI2MTEx
OTIzMDAwMFowGzEZMBcGA1UEAwwQVW50cnVzdGVkIElzc3VlcjAqMAUGAytlcAMh
AEubqWpVWMzIj2CNI+mLAVXaICd6Vooy66Vga1wgG8O5o0IwQDAPBgNVHRMBAf8E
BTADAQH/MA4GA1UdDwEB/wQEAwICBDAdBgNVHQ4EFgQU9IGl8gEfIjifsvIcuGGK
89DCUmMwBQYDK2VwA0EAOKZ9LcH/aA0tyhp4Wz0HPhEFPfTRa/qyzxtfIFqNlbUy
98bTxwlPE6xZxUb8MlZ/bjr7Bme7e2gQW1drUjsNAg==
-----END CERTIFICATE-----
""";

    [Fact]
    public void WithoutLicence_EveryFeatureIsOff_AndRequireThrows()
    {
        // Walks every value of the enum, so adding a feature automatically extends the check.
        foreach (LicensedFeature feature in Enum.GetValues<LicensedFeature>())
        {
            Assert.False(License.IsEnabled(feature));
            var refused = Assert.Throws<LicenseRequiredException>(() => License.Require(feature));
            Assert.Equal(feature, refused.Feature);
            // The refusal carries the licence that was in effect, here an invalid one, so callers
            // can report why.
            Assert.False(refused.License.IsValid);
        }
    }

    [Fact]
    public void DamagedLicence_LeavesFeaturesOff_AndSaysWhy()
    {
        // A PEM frame around content that cannot be read as a certificate is classed Damaged, and
        // the source is recorded as code because it came through Register.
        LicenseInfo info = GarrarixLicense.Register("-----BEGIN CERTIFICATE-----\nbm90IGEgbGljZW5jZQ==\n-----END CERTIFICATE-----");

        Assert.False(info.IsValid);
        Assert.Equal(LicenseProblem.Damaged, info.ProblemKind);
        Assert.Equal(LicenseSource.Code, info.Source);
        Assert.Contains("registered in code", info.Problem);
        Assert.False(License.IsEnabled(LicensedFeature.Redaction));
        // Same instance: the info returned by Register is exactly what Require later reports, so
        // registering replaces the licence in effect.
        Assert.Same(info, Assert.Throws<LicenseRequiredException>(() => License.Require(LicensedFeature.PdfA)).License);
    }

    [Fact]
    public void UntrustedLicence_FromEnvironment_LeavesFeaturesOff_AndSaysWhy()
    {
        Environment.SetEnvironmentVariable(LicenseEnvironment.LicenseVariable, UntrustedLicence);
        try
        {
            // Reset makes the licence be read again from the environment, which picks up the
            // variable just set.
            License.Reset(LicenseEnvironment.BuiltIn);
            LicenseInfo info = License.Current;

            Assert.Equal(LicenseSource.EnvironmentVariable, info.Source);
            Assert.Equal(LicenseProblem.NotTrusted, info.ProblemKind);
            // The holder's name is still read from a certificate whose issuer is not trusted, so
            // diagnostics can name it.
            Assert.Equal("Test Holder", info.Licensee);
            Assert.Contains("root key", info.Problem);
            Assert.All(Enum.GetValues<LicensedFeature>(), feature => Assert.False(License.IsEnabled(feature)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseEnvironment.LicenseVariable, null);
            // Clearing the variable and resetting again leaves the next test without a licence.
            License.Reset(LicenseEnvironment.BuiltIn);
        }
    }

    [Fact]
    public void AlteredLicence_IsRefusedBySignature()
    {
        // Changing one letter of the holder's name leaves the certificate readable but breaks its signature.
        string[] blocks = UntrustedLicence.Split("-----END CERTIFICATE-----", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // blocks[0] still starts with the BEGIN line (the split removes only END lines), so that
        // line and the newlines are stripped before decoding the first certificate.
        byte[] licence = Convert.FromBase64String(blocks[0].Replace("-----BEGIN CERTIFICATE-----", "").Replace("\n", ""));
        // Finds the holder's name in the raw bytes and overwrites its first letter, turning "Test
        // Holder" into "Best Holder". The structure stays intact, so the certificate still parses.
        licence[System.Text.Encoding.ASCII.GetString(licence).IndexOf("Test Holder", StringComparison.Ordinal)] = (byte)'B';
        // The issuer certificate in blocks[1] is put back unchanged after the altered one, with
        // its END line restored.
        string altered = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(licence) + "\n-----END CERTIFICATE-----\n"
            + blocks[1] + "\n-----END CERTIFICATE-----\n";

        LicenseInfo info = GarrarixLicense.Register(altered);

        Assert.Equal(LicenseProblem.SignatureMismatch, info.ProblemKind);
        Assert.False(License.IsEnabled(LicensedFeature.SignatureWorkflows));
    }

    [Fact]
    public void Coverage_AndReleaseInfo_Answer()
    {
        Assert.Equal("1.0.0", License.ReleaseVersion);
        Assert.Equal(new DateOnly(2026, 12, 6), License.ReleaseLineDate);
        Assert.False(License.IsPrereleaseBuild);
        // Surrounding spaces are ignored and only the first two numbers count, so " 2.3.1 " gives
        // (2, 3).
        Assert.True(License.TryParseLine(" 2.3.1 ", out int major, out int minor));
        Assert.Equal((2, 3), (major, minor));

        // With no valid licence in effect, the version's line "1.0" is reported as not covered,
        // and a string that is not a version number throws.
        LicenseCoverage coverage = License.Covers("1.0.0");

        Assert.Equal(LicenseCoverageStatus.NotCovered, coverage.Status);
        Assert.False(coverage.IsCovered);
        Assert.Equal("1.0", coverage.Line);
        Assert.StartsWith("No valid licence covers Garrarix.PDF 1.0.", coverage.Message);
        Assert.Throws<ArgumentException>(() => License.Covers("one"));
    }
}

namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// Registers the Garrarix PDF entitlement with this process.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Call <see cref="Register(string)"/> once at startup, before any other Garrarix usage.
    /// </para>
    /// <para>
    /// The library runs unlicensed unless registration succeeds: an invalid licence, or no
    /// registration at all, does not throw.
    /// </para>
    /// </remarks>
    public static class GarrarixLicense
    {
        /// <summary>Registers a licence issued by synotra.io. It must be non-null.</summary>
        public static LicenseInfo Register(string licence)
        {
            // Null throws here, before encoding. An empty string reaches the verifier and is
            // judged there.
            ArgumentNullException.ThrowIfNull(licence);
            // The string is passed to the verifier as UTF-8 bytes.
            return Register(System.Text.Encoding.UTF8.GetBytes(licence));
        }

        /// <summary>Registers a licence issued by synotra.io given as raw UTF-8 bytes.</summary>
        public static LicenseInfo Register(ReadOnlySpan<byte> licence)
            => License.Use(LicenseVerifier.Verify(licence, LicenseSource.Code, environment: License.Environment));

        /// <summary>Registers the licence file at <paramref name="path"/>.</summary>
        public static LicenseInfo RegisterFile(string path)
        {
            // Null and empty paths throw; a path that cannot be read yields an unlicensed state,
            // not an exception.
            ArgumentException.ThrowIfNullOrEmpty(path);
            return License.Use(VerifyFile(path, LicenseSource.Code, License.Environment));
        }

        /// <summary>Registers an app's own App ID prefix for this process alone.</summary>
        public static LicenseInfo RegisterAppId(string appId)
        {
            // Null, empty and whitespace-only identifiers throw before anything is registered.
            ArgumentException.ThrowIfNullOrWhiteSpace(appId);
            return License.UseAppId(appId);
        }

        /// <summary>
        /// Imports a replacement licence from the file at <paramref name="path"/>.
        /// </summary>
        public static LicenseInfo ImportReplacement(string path)
        {
            ArgumentException.ThrowIfNullOrEmpty(path);
            // Null or empty paths throw before the file is read.
            return License.ImportReplacement(LicenseReplacements.ReadBounded(path));
        }

        /// <summary>Imports raw UTF-8 replacement bytes.</summary>
        public static LicenseInfo ImportReplacement(ReadOnlySpan<byte> licence)
            => License.ImportReplacement(licence.ToArray());

        /// <summary>Verifies a licence file, mapping an unreadable file to an unlicensed result.</summary>
        internal static LicenseState VerifyFile(string path, LicenseSource source, LicenseEnvironment environment)
        {
            // Only the listed read failures are mapped to an unlicensed state; any other exception
            // propagates to the caller.
            byte[] bytes;
            try
            {
                bytes = environment.ReadFile(path);
            }
            catch (Exception exception) when (exception is IOException
                                                  or UnauthorizedAccessException
                                                  or ArgumentException
                                                  or NotSupportedException
                                                  or System.Security.SecurityException)
            {
                // The exception message is kept in the resulting state; the path is recorded with
                // it.
                return LicenseVerifier.Unreadable(source, path, exception.Message);
            }

            return LicenseVerifier.Verify(bytes, source, path, environment);
        }
    }
}

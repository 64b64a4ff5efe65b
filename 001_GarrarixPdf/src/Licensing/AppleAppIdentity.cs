/*
 * Reads the running macOS code's own signature from the Security framework and returns its team
 * and signing identifier, or null as soon as any step fails. ReadSelf gets a handle to its own
 * code and checks it against a requirement that the system evaluates. Only then does it copy the
 * signing-information dictionary and read two string entries through AppleCoreFoundation. Every
 * object it creates or copies is released in one finally block, whichever return is taken.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garrarix.Pdf.Licensing
{
    /// <summary>The code directory's team and identifier, as macOS itself viewed them.</summary>
    internal sealed record AppleSignature(string? TeamId, string? Identifier);

    /// <summary>
    /// Reads the running macOS code's identity through Security.framework.
    /// </summary>
    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("maccatalyst")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
    internal static class AppleAppIdentity
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const int ErrSecSuccess = 0;
        private const uint DefaultFlags = 0;

        /// <summary>SecCSFlags.kSecCSSigningInformation.</summary>
        private const uint SigningInformation = 1 << 1;

        [DllImport(Security)]
        private static extern int SecCodeCopySelf(uint flags, out nint self);

        [DllImport(Security)]
        private static extern int SecRequirementCreateWithString(nint text, uint flags, out nint requirement);

        [DllImport(Security)]
        private static extern int SecCodeCheckValidity(nint code, uint flags, nint requirement);

        [DllImport(Security)]
        private static extern int SecCodeCopySigningInformation(nint code, uint flags, out nint information);

        /// <summary>The team and identifier this code is signed with; null when it will not vouch for itself.</summary>
        public static AppleSignature? ReadSelf()
        {
            // All six handles start at zero so the finally block can release whichever were
            // actually obtained, since Release skips zero handles.
            nint self = IntPtr.Zero, anchor = IntPtr.Zero, requirement = IntPtr.Zero;
            nint information = IntPtr.Zero, teamKey = IntPtr.Zero, identifierKey = IntPtr.Zero;

            try
            {
                // A failing status and a zero handle both end the read with null.
                if (SecCodeCopySelf(DefaultFlags, out self) != ErrSecSuccess || self == IntPtr.Zero)
                    return null;

                // The one requirement any Apple-anchored code satisfies, decided by the system.
                anchor = AppleCoreFoundation.CreateString("anchor apple generic\0"u8);
                // The short-circuit order matters: the requirement is built only from a valid
                // string, and validity is checked only once the requirement exists, so unsigned or
                // non-Apple-anchored code never reaches the signing information.
                if (anchor == IntPtr.Zero
                    || SecRequirementCreateWithString(anchor, DefaultFlags, out requirement) != ErrSecSuccess
                    || requirement == IntPtr.Zero
                    || SecCodeCheckValidity(self, DefaultFlags, requirement) != ErrSecSuccess)
                    return null;

                if (SecCodeCopySigningInformation(self, SigningInformation, out information) != ErrSecSuccess
                    || information == IntPtr.Zero)
                    return null;

                teamKey = AppleCoreFoundation.CreateString("teamid\0"u8);
                identifierKey = AppleCoreFoundation.CreateString("identifier\0"u8);
                if (teamKey == IntPtr.Zero || identifierKey == IntPtr.Zero)
                    return null;

                // DictionaryValue returns borrowed values, so only the keys and the dictionary are
                // released below. Either field is null when its entry is absent or not a non-empty
                // string.
                return new AppleSignature(
                    AppleCoreFoundation.ReadString(AppleCoreFoundation.DictionaryValue(information, teamKey)),
                    AppleCoreFoundation.ReadString(AppleCoreFoundation.DictionaryValue(information, identifierKey)));
            }
            finally
            {
                // Released in the reverse order of creation.
                AppleCoreFoundation.Release(identifierKey);
                AppleCoreFoundation.Release(teamKey);
                AppleCoreFoundation.Release(information);
                AppleCoreFoundation.Release(requirement);
                AppleCoreFoundation.Release(anchor);
                AppleCoreFoundation.Release(self);
            }
        }
    }
}

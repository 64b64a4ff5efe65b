using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// Proves this app's own App ID prefix by having the Keychain stamp an item with it.
    /// </summary>
    /// <remarks>
    /// The entitlements are not read out of the binary, where they could be rewritten; the
    /// access group is the one the operating system itself assigns.
    /// </remarks>
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("tvos")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
    internal static class AppleKeychain
    {
        /// <summary>
        /// The full framework path is loaded, as the macOS reader does.
        /// </summary>
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const int ErrSecSuccess = 0;
        /// <summary>
        /// Returned by SecItemAdd when a matching item already exists, for example one left by an
        /// interrupted run.
        /// </summary>
        private const int ErrSecDuplicateItem = -25299;

        [DllImport(Security)]
        private static extern int SecItemAdd(nint attributes, out nint result);

        [DllImport(Security)]
        private static extern int SecItemCopyMatching(nint query, out nint result);

        [DllImport(Security)]
        private static extern int SecItemDelete(nint query);

        /// <summary>
        /// Stamps and reads one throwaway item, then removes it. Null when the Keychain is
        /// unreachable, including when the process has no entitlements at all - the
        /// ordinary unsigned case, which must come out as "no identity", not as a crash.
        /// </summary>
        public static AppleKeychainApp? ReadSelf()
        {
            // Constant between calls, so nothing written to the Keychain varies per process.
            const string service = "io.synotra.garrarix.pdf.app-identity";
            // Service and account are placed into the plist XML unescaped, so they must not
            // contain XML markup characters.
            const string account = "probe";

            // All handles start at zero so that the finally block frees only what was created.
            nint delete = IntPtr.Zero, add = IntPtr.Zero, find = IntPtr.Zero;
            nint result = IntPtr.Zero, agrp = IntPtr.Zero;

            try
            {
                // The delete query carries no return attributes; the add and find queries ask for
                // the item's attributes as the result.
                delete = AppleCoreFoundation.CreatePropertyList(Query(service, account, string.Empty));
                add = AppleCoreFoundation.CreatePropertyList(Query(service, account,
                    "<key>pdmn</key><string>cku</string><key>r_Attributes</key><true/>"));
                find = AppleCoreFoundation.CreatePropertyList(Query(service, account, "<key>r_Attributes</key><true/>"));
                agrp = AppleCoreFoundation.CreateString("agrp\0"u8);

                // Every query must parse to a dictionary before any Keychain call is made.
                if (!AppleCoreFoundation.IsDictionary(delete)
                    || !AppleCoreFoundation.IsDictionary(add)
                    || !AppleCoreFoundation.IsDictionary(find)
                    || agrp == IntPtr.Zero)
                    return null;

                // On a duplicate, the existing item is read instead; its access group is stamped
                // the same way.
                int status = SecItemAdd(add, out result);
                if (status == ErrSecDuplicateItem)
                    status = SecItemCopyMatching(find, out result);

                // Delete before the status check, so the probe item is never left behind.
                SecItemDelete(delete);

                // The result is owned by this method and must be a dictionary before agrp is
                // looked up in it.
                if (status != ErrSecSuccess || !AppleCoreFoundation.IsDictionary(result))
                    return null;

                // No access group in the query, so the Keychain stamps the item with the app's own.
                return new AppleKeychainApp(
                    AppleCoreFoundation.ReadString(AppleCoreFoundation.DictionaryValue(result, agrp))!,
                    AppleCoreFoundation.MainBundleIdentifier());
            }
            finally
            {
                // Released in reverse order of creation; zero handles are skipped.
                AppleCoreFoundation.Release(agrp);
                AppleCoreFoundation.Release(result);
                AppleCoreFoundation.Release(find);
                AppleCoreFoundation.Release(add);
                AppleCoreFoundation.Release(delete);
            }
        }

        /// <summary>Generic password, keyed by a constant service and a fixed account.</summary>
        private static byte[] Query(string service, string account, string more)
            => System.Text.Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<plist version=\"1.0\"><dict>"
                + "<key>class</key><string>genp</string>"
                + $"<key>svce</key><string>{service}</string>"
                + $"<key>acct</key><string>{account}</string>"
                + more
                + "</dict></plist>");
    }
}

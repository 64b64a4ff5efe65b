/*
 * Wraps the CoreFoundation calls the licensing code makes: building UTF-8 strings and property
 * lists, reading dictionary entries and the main bundle's identifier, and turning CFString handles
 * back into .NET strings. Handles from CreateString and CreatePropertyList belong to the caller,
 * who passes them to Release. Values from DictionaryValue are borrowed and must not be released.
 * ReadString checks a handle's runtime type before reading it, so a missing or wrongly typed entry
 * comes back as null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// The slice of CoreFoundation the licensing code needs: strings, dictionaries,
    /// property lists and the main bundle's identifier.
    /// </summary>
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("tvos")]
    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("maccatalyst")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
    internal static class AppleCoreFoundation
    {
        public const string Library = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// CoreFoundation's encoding value for UTF-8, used for every string CreateString builds.
        /// </summary>
        private const uint Utf8 = 0x08000100;

        [DllImport(Library)]
        private static extern nint CFStringCreateWithCString(nint allocator, byte[] text, uint encoding);

        [DllImport(Library)]
        private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

        [DllImport(Library)]
        private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

        [DllImport(Library)]
        private static extern nint CFPropertyListCreateWithData(nint allocator, nint data, nuint options, nint format, nint error);

        [DllImport(Library)]
        private static extern nuint CFDictionaryGetTypeID();

        [DllImport(Library)]
        private static extern nint CFBundleGetMainBundle();

        [DllImport(Library)]
        private static extern nint CFBundleGetIdentifier(nint bundle);

        [DllImport(Library)]
        private static extern nuint CFGetTypeID(nint value);

        [DllImport(Library)]
        private static extern nuint CFStringGetTypeID();

        [DllImport(Library)]
        private static extern nint CFStringGetLength(nint text);

        [DllImport(Library)]
        private static extern void CFStringGetCharacters(nint text, CFRange range, [Out] ushort[] buffer);

        [DllImport(Library)]
        private static extern void CFRelease(nint value);

        /// <summary>A constant key or value. The bytes are nul terminated at the call site.</summary>
        public static nint CreateString(ReadOnlySpan<byte> nulTerminated)
            => CFStringCreateWithCString(nint.Zero, nulTerminated.ToArray(), Utf8);

        /// <summary>
        /// Returns null for a zero handle, a value that is not a CFString, an empty string, or one
        /// longer than 1024 UTF-16 units. Otherwise it copies exactly that many units; for example,
        /// length 5 gives a five-element buffer and the range (0, 5).
        /// </summary>
        public static string? ReadString(nint value)
        {
            if (value == nint.Zero || CFGetTypeID(value) != CFStringGetTypeID())
                return null;

            nint length = CFStringGetLength(value);
            if (length <= 0 || length > 1024)
                return null;

            var utf16 = new ushort[(int)length];
            CFStringGetCharacters(value, new CFRange(0, length), utf16);
            // The UTF-16 code units are reinterpreted as chars with no conversion, since both are
            // 16 bits wide.
            return new string(MemoryMarshal.Cast<ushort, char>(utf16.AsSpan()));
        }

        /// <summary>
        /// Ignores zero handles, so callers can release every local in a finally block, including
        /// ones never assigned.
        /// </summary>
        public static void Release(nint value)
        {
            if (value != nint.Zero)
                CFRelease(value);
        }

        /// <summary>
        /// The running bundle's identifier, or null outside one.
        /// </summary>
        public static string? MainBundleIdentifier()
        {
            nint bundle = CFBundleGetMainBundle();
            // A zero main bundle yields null, and an identifier that is missing or not a string
            // also comes back as null through ReadString.
            return bundle == nint.Zero ? null : ReadString(CFBundleGetIdentifier(bundle));
        }

        /// <summary>A borrowed value out of a dictionary; do not release it.</summary>
        public static nint DictionaryValue(nint dictionary, nint key)
            => CFDictionaryGetValue(dictionary, key);

        public static bool IsDictionary(nint value)
            => value != nint.Zero && CFGetTypeID(value) == CFDictionaryGetTypeID();

        /// <summary>A property list; the caller releases it.</summary>
        public static nint CreatePropertyList(ReadOnlySpan<byte> xml)
        {
            // A failed create returns zero; callers detect that through IsDictionary on the
            // result.
            nint data = CFDataCreate(nint.Zero, xml.ToArray(), xml.Length);
            if (data == nint.Zero)
                return nint.Zero;
            try
            {
                return CFPropertyListCreateWithData(nint.Zero, data, 0, nint.Zero, nint.Zero);
            }
            finally
            {
                // The data object is released in every case; only the property list goes back to
                // the caller.
                CFRelease(data);
            }
        }

        /// <summary>
        /// Two pointer-sized fields in declaration order, passed by value to CFStringGetCharacters.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
        private readonly struct CFRange
        {
            public readonly nint Location;
            public readonly nint Length;

            public CFRange(nint location, nint length)
            {
                Location = location;
                Length = length;
            }
        }
    }
}

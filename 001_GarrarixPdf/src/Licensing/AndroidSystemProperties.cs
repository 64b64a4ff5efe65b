/*
 * Reads the Android SDK level through Bionic's native property getter and parses it, returning
 * null when the property is absent, too long or not a positive integer.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Reads an Android system property from Bionic directly.
/// </summary>
[SupportedOSPlatform("android")]
[ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
internal static class AndroidSystemProperties
{
    private const int ValueMax = 92; //PROP_VALUE_MAX in "bionic/libc/include/sys/system_properties.h".

    [DllImport("libc", EntryPoint = "__system_property_get", ExactSpelling = true)]
    private static extern int SystemPropertyGet(byte[] name, [Out] byte[] value);

    public static int? ReadSdkVersion()
    {
        byte[] value = new byte[ValueMax];
        // The name carries its own NUL terminator because the native call reads a C string and the
        // array copy of a UTF-8 literal has none.
        int length = SystemPropertyGet("ro.build.version.sdk\0"u8.ToArray(), value);
        // A length of 0 means the property is unset; NumberStyles.None accepts digits only, so
        // "33" gives 33 while " 33" or "-1" gives null.
        return length is > 0 and < ValueMax &&
            int.TryParse(value.AsSpan(0, length), NumberStyles.None, CultureInfo.InvariantCulture, out int sdkVersion) && sdkVersion > 0
                ? sdkVersion
                : null;
    }
}

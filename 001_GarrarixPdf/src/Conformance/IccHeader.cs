using System.Text;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Fixed 128-byte ICC profile header, reduced to the fields PDF/X-4 conformance cares
/// about. The magic 0x61637370 (<c>acsp</c>) at offset 36 confirms we were actually
/// handed an ICC profile and not just some stream someone labelled as one.
/// <see href="https://www.color.org/specification/ICC.1-2022-05.pdf">ICC.1:2022-05</see>
/// </summary>
internal readonly record struct IccHeader(string DeviceClass, string ColorSpace, double Version)
{
    /// <summary>
    /// Number of colorants for this profile's data color space.
    /// <para>
    /// ICC.1:2022 defines this, not PDF: the data color signature at offset 16.
    /// It implies N for <c>/DeviceN</c> and for the <c>/Separation</c> alternate space.
    /// </para>
    /// </summary>
    public int Components => ColorSpace switch
    {
        "GRAY"                   => 1,
        "RGB "
        or "Lab "
        or "XYZ "                => 3,
        "CMYK"                   => 4,
        _                        => 0,
    };

    /// <param name="profile">
    /// The complete profile, not just the prefix we used to identify it - channel data and tag counts live past offset 128.
    /// </param>
    public static IccHeader? TryRead(ReadOnlySpan<byte> profile)
    {
        // Anything shorter than the fixed header, or without the profile signature at offset 36,
        // returns null rather than a header with garbage fields.
        if (profile.Length < 128 || !profile.Slice(36, 4).SequenceEqual("acsp"u8))
            return null;

        // Version is BCD-coded: byte 8 is major and the top nibble of byte 9 is
        // minor, each holding 0..9, so 4.3.0.0 is stored as 4300.
        double version = profile[8] + (profile[9] >> 4) / 10.0;
        // Signatures keep their ASCII padding, so "RGB " must not be trimmed or Components stops
        // matching it. Bytes 0x04, 0x30 at offsets 8 and 9 give 4.3; the low nibble of byte 9 is
        // ignored.
        return new IccHeader(
            DeviceClass: Encoding.ASCII.GetString(profile.Slice(12, 4)),
            ColorSpace:  Encoding.ASCII.GetString(profile.Slice(16, 4)),
            Version:     version);
    }
}

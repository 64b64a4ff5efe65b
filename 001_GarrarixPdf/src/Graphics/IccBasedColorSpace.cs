namespace Garrarix.Pdf.Graphics;

using System.Buffers.Binary;
using System.Text;
using Garrarix.Pdf.Objects;

/// <summary>A colour space whose values an ICC profile interprets.</summary>
public sealed class IccBasedColorSpace : PdfColorSpace
{
    /// <summary>The fixed size of an ICC profile header.</summary>
    private const int HeaderLength = 128;
    private readonly bool _isLab;

    /// <summary>
    /// A colour space backed by an ICC profile.
    /// </summary>
    /// <param name="profile">
    /// A complete profile: its own 128-byte header says which colour space it describes,
    /// and the rest of the bytes are handed to the writer untouched.
    /// </param>
    /// <param name="alternate">
    /// The space to fall back on when the profile cannot be used. Defaults to
    /// <see cref="DeviceColorSpace.Gray"/>, <see cref="Graphics.DeviceColorSpace.Rgb"/> or
    /// <see cref="Graphics.DeviceColorSpace.Cmyk"/> depending on the number of components,
    /// except for a Lab profile, which defaults to a <see cref="LabColorSpace"/>.
    /// </param>
    public IccBasedColorSpace(ReadOnlyMemory<byte> profile, PdfColorSpace? alternate = null)
    {
        // The length test comes first so the signature slice never reads past a short buffer.
        ReadOnlySpan<byte> header = profile.Span;

        // Bytes 36 to 39 (0-based) of the header must spell "acsp".
        if (header.Length < HeaderLength ||
            !header.Slice(36, 4).SequenceEqual("acsp"u8))
        {
            throw new ArgumentException(
                "The data is not an ICC profile: it lacks the 'acsp' signature at byte 36.", nameof(profile));
        }

        // The data colour space signature sits at bytes 16 to 19. Lab is remembered because its
        // component ranges differ from 0 to 1.
        ReadOnlySpan<byte> space = header.Slice(16, 4);
        ComponentCount = ComponentsOf(space, nameof(profile));
        _isLab = space.SequenceEqual("Lab "u8);

        Profile = profile;
        if (alternate is not null)
        {
            RequireAlternate(alternate, nameof(alternate));
            // A given alternate must have as many components as the profile, so an RGB profile
            // with DeviceCMYK is rejected.
            if (alternate.ComponentCount != ComponentCount)
            {
                throw new ArgumentException(
                    $"The profile has {ComponentCount} component(s) but the alternate {alternate.Family} has {alternate.ComponentCount}.",
                    nameof(alternate));
            }
        }

        // Profiles with 2 or 5 to 15 components have no default and must come with an explicit
        // alternate.
        Alternate = alternate ?? DefaultAlternate(ComponentCount, _isLab, nameof(alternate));
    }

    /// <summary>The complete profile, header included.</summary>
    public ReadOnlyMemory<byte> Profile { get; }

    /// <summary>The space a reader without the profile falls back on.</summary>
    public PdfColorSpace Alternate { get; }

    /// <summary>The number of components of the profile's colour space.</summary>
    public override int ComponentCount { get; }

    public override PdfName Family => GraphicsNames.ICCBased;

    /// <summary>
    /// Four-component profiles count as subtractive, like CMYK.
    /// </summary>
    internal override bool IsSubtractive => ComponentCount == 4;

    /// <summary>The CIE range for Lab, and 0–1 for everything else.</summary>
    public override (double Minimum, double Maximum) GetRange(int component)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(component);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(component, ComponentCount);

        (int low, int high) = _isLab
            ? (component == 0 ? (0, 100) : (-128, 127))
            : (0, 1);
        // L* runs 0 to 100 and a*, b* run −128 to 127, matching the /Range written for a Lab
        // profile.
        return (low, high);
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var dictionary = new PdfDictionary
        {
            { PdfName.N, PdfInteger.Of(ComponentCount) },
            { GraphicsNames.Alternate, writer.WriteColorSpace(Alternate) },
        };
        // Only Lab needs /Range; other profiles use the 0 to 1 default for every component.
        if (_isLab)
            dictionary.Add(GraphicsNames.Range, PdfValues.Numbers(0, 100, -128, 127, -128, 127));

        // The profile bytes go out unchanged as the stream's data, behind the /N, /Alternate and
        // optional /Range dictionary.
        return new PdfArray(
        [
            GraphicsNames.ICCBased,
            writer.Write(new RawStream(dictionary, Profile)),
        ]);
    }

    /// <summary>Reads the data space signature at bytes 16 to 19 (0-based).</summary>
    /// <remarks>
    /// The occurring signatures are GRAY, RGB, CMYK, Lab, plus the multi-channel
    /// 'nCLR' family for 2 through 15 components. Any other signature names a space
    /// with no defined number of components.
    /// </remarks>
    private static int ComponentsOf(ReadOnlySpan<byte> signature, string parameterName)
    {
        if (signature.SequenceEqual("GRAY"u8)) return 1;
        if (signature.SequenceEqual("RGB "u8) || signature.SequenceEqual("Lab "u8)) return 3;
        if (signature.SequenceEqual("CMYK"u8)) return 4;

        // 'nCLR' with n in 2..9 or in the letter range A..F for 10..15 components, so
        // skip the count byte and look at the rest of the signature.
        if (signature[1..].SequenceEqual("CLR"u8))
        {
            // '5CLR' gives 5, 'ACLR' 10 and 'FCLR' 15. '0', '1' or any other first byte gives 0
            // and falls through to the error.
            byte n = signature[0];
            int value = n is >= (byte)'2' and <= (byte)'9' ? n - (byte)'0'
                : n is >= (byte)'A' and <= (byte)'F' ? 10 + (n - (byte)'A')
                : 0;
            if (value >= 2) return value;
        }

        throw new ArgumentException(
            $"ICC colour space '{Encoding.ASCII.GetString(signature)}' is not supported; use a GRAY, RGB, CMYK, Lab or n-colour profile.",
            parameterName);
    }

    /// <summary>
    /// Gray, RGB and CMYK map onto the device space of the same size; a three-component Lab profile
    /// falls back on a LabColorSpace.
    /// </summary>
    private static PdfColorSpace DefaultAlternate(int components, bool isLab, string parameterName)
        => components switch
        {
            1 => DeviceColorSpace.Gray,
            3 when isLab => new LabColorSpace(),
            3 => DeviceColorSpace.Rgb,
            4 => DeviceColorSpace.Cmyk,
            _ => throw new ArgumentException(
                $"A profile with {components} components needs an explicit alternate space.", parameterName),
        };

    /// <summary>Raw bytes behind their dictionary, written as one stream.</summary>
    private sealed class RawStream : PdfGraphicsObject
    {
        private readonly PdfDictionary _dictionary;
        private readonly ReadOnlyMemory<byte> _data;

        public RawStream(PdfDictionary dictionary, ReadOnlyMemory<byte> data)
        {
            _dictionary = dictionary;
            _data = data;
        }

        protected internal override PdfObject CreateObject(PdfResourceWriter writer)
            => writer.CreateStream(_dictionary, _data.Span);
    }
}

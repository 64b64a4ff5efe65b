namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Decides, from the first bytes of a stream, how many bytes a check needs: null while the bytes read so
/// far do not yet tell, else the number of bytes it needs.
/// </summary>
internal delegate int? PrefixLength(ReadOnlySpan<byte> prefix);

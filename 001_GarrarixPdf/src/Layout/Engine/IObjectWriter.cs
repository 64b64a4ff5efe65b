using System.Buffers;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Writes an object of the file from a state of its own when the object is written out.</summary>
internal interface IObjectWriter
{
    /// <summary>Writes the object's body for <paramref name="state"/>.</summary>
    void WriteObject(IBufferWriter<byte> output, object? state);
}

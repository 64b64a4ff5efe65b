using System.Buffers;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Security.Cryptography;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Layout.Engine;

internal partial class ObjectTable
{
    /// <summary>One pass over an <see cref="ObjectTable"/> into a file.</summary>
    internal sealed class FileWrite : IDisposable
    {
        private bool _started;

        internal FileWrite(bool objectStreams, byte[]? identifier)
        {
            ObjectStreams = objectStreams;
            Identifier = identifier;
            // Output is hashed only when no identifier is given, so one can be made from the
            // bytes.
            Output = new SegmentedBufferWriter(identifier is null);
        }

        internal List<int> Packed { get; } = new();

        internal List<(int Number, int Offset)> Direct { get; } = new();

        public bool ObjectStreams { get; }
        public byte[]? Identifier { get; }

        /// <summary>Number of objects <see cref="ObjectTable.WriteReady"/> wrote to the file ahead of the rest.</summary>
        public int WrittenEarly => Direct.Count;

        internal SegmentedBufferWriter Output { get; }
        /// <summary>
        /// Zero-based index of the next entry WriteReady looks at; its object number is Next + 1.
        /// </summary>
        internal int Next { get; set; }

        public void Dispose() => Output.Dispose();

        /// <summary>
        /// Appends the file header on first use; later calls do nothing.
        /// </summary>
        internal void Start(int count)
        {
            if (_started) return;
            _started = true;
            Output.Write(Header);
            // Packed is filled only when object streams are used.
            Packed.EnsureCapacity(ObjectStreams ? count : 0);
        }
    }
}

/*
 * A layout node with no data of its own that describes itself as Appendix.
 */
using Garrarix.Pdf.Layout.Engine;
using Engine = Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout.Engine
{
    internal sealed class AppendixNode : Node
    {
        public override string Describe() => "Appendix";
    }
}

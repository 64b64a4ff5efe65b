/*
 * Stores a connector between two element references as a RelativeSpec, to be resolved against
 * their drawn geometry after layout. It only holds the settings given to its constructor and draws
 * nothing itself.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Drawing relative to targets, after their drawn geometry is known.</summary>
internal sealed class ConnectSpec : RelativeSpec
{
    public ConnectSpec(ElementRef from, ElementRef to, AnchorPoint? fromAnchor, AnchorPoint? toAnchor,
        PdfPen pen, ConnectorArrow arrow, ConnectorRouting routing, AnchorBox box, ZOrder zOrder)
    { From = from; To = to; FromAnchor = fromAnchor; ToAnchor = toAnchor;
      Pen = pen; Arrow = arrow; Routing = routing; Box = box; ZOrder = zOrder; }

    public ElementRef From { get; }
    public ElementRef To { get; }
    /// <summary>
    /// Either anchor may be null. Only the pen, arrow, routing, box and z-order are taken as plain
    /// values.
    /// </summary>
    public AnchorPoint? FromAnchor { get; }
    public AnchorPoint? ToAnchor { get; }
    public PdfPen Pen { get; }
    public ConnectorArrow Arrow { get; }
    public ConnectorRouting Routing { get; }
    public AnchorBox Box { get; }
    public ZOrder ZOrder { get; }
    /// <summary>How much of each endpoint the connector draws.</summary>
    public TargetFragment Fragment { get; init; }

    /// <summary>
    /// Only the two references appear, so targets whose ToString gives A and B describe as
    /// Connect(from: A, to: B).
    /// </summary>
    public override string Describe() => $"Connect(from: {From}, to: {To})";
}

namespace Garrarix.Pdf.Charts;

/// <summary>One link of a flow diagram: <paramref name="Value"/> units flow from the
/// <paramref name="From"/> node to the <paramref name="To"/> node.</summary>
/// <param name="From">Source node id.</param>
/// <param name="To">Destination node id.</param>
/// <param name="Value">Flow volume.</param>
public sealed record ChartLink(string From, string To, double Value);

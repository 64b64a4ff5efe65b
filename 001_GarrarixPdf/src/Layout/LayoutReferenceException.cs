namespace Garrarix.Pdf.Layout;

/// <summary>An element reference that cannot be resolved</summary>
public sealed class LayoutReferenceException(string message, Exception? innerException)
	: InvalidOperationException(message, innerException)
{
	/// <summary>
	/// The shorter constructors leave the inner exception null and Elements empty unless set at
	/// creation.
	/// </summary>
	public LayoutReferenceException() : this("An element reference cannot be resolved.", null) { }

	public LayoutReferenceException(string message) : this(message, null) { }

	/// <summary>The elements the failing reference involves</summary>
	public IReadOnlyList<ElementRef> Elements { get; init; } = Array.Empty<ElementRef>();
}

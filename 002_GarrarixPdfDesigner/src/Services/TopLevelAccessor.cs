using Avalonia.Controls;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// A simple property holder implementation of <see cref="ITopLevelAccessor"/>.
/// </summary>
public sealed class TopLevelAccessor : ITopLevelAccessor
{
    /// <inheritdoc />
    public TopLevel? TopLevel { get; set; }
}

/*
 * Gives access to the Avalonia TopLevel, the root of a window or view.
 */
namespace Garrarix.Pdf.Designer.Services {
    using Avalonia.Controls;

    public interface ITopLevelAccessor {
        TopLevel TopLevel { get; }
    }
}

/*
 * Renders a preview request to a result or exports it as PDF bytes; both calls are asynchronous
 * and take a cancellation token.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System.Threading;
    using System.Threading.Tasks;

    public interface ITemplatePreview {
        Task<PreviewResult> RenderAsync(PreviewRequest request, CancellationToken cancellationToken);

        Task<byte[]> ExportPdfAsync(PreviewRequest request, CancellationToken cancellationToken);
    }
}

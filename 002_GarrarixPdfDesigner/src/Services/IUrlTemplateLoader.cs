/*
 * Loads a template from a URI asynchronously and returns it as an opened file.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IUrlTemplateLoader {
        Task<OpenedFile> LoadAsync(Uri address, CancellationToken cancellationToken = default);
    }
}

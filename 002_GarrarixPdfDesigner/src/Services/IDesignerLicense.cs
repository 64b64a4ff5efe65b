/*
 * Exposes the current license status, raises StatusChanged, and loads license content from raw
 * bytes.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System;

    public interface IDesignerLicense {
        DesignerLicenseStatus Status { get; }

        event EventHandler StatusChanged;

        DesignerLicenseStatus Load(byte[] content);
    }
}

/*
 * Whether images are embedded in the template or kept in an assets folder.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum ImageStorage {
        Embed,
        AssetsFolder,
    }
}

/*
 * Holds two constant data URIs, one PNG and one SVG, whose base64 image bytes are carried inline,
 * so showing them needs no file or network fetch.
 */
namespace Garrarix.Pdf.Designer.Editing {
    /// <summary>Small stand-in images used where a template has no picture yet.</summary>
    public static class Placeholders {
        /// <summary>
        /// As a const, this string is copied into each referencing assembly at compile time, so
        /// changing it means rebuilding those assemblies.
        /// </summary>
        public const string ImageDataUri = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAADAAAAAgCAIAAADbtmxLAAAAiklEQVR42u3OsQ2AIBCFYfYfwQkcwMLaCZyCxsoNJCExkSAcx8mdyUv+V7zuc9O8msqF+eM0EkAAAQQQQAC1tGy7FVCgxPRBN0UflFA0QVmKDqhAGQ2qUsaBiJQHKB5dSgYkyGJQXkGdLDalAmKwOikkEJElQmkAFViClGZQwhKnMEFfB9BfQaa6AHwRMcYlwDlgAAAAAElFTkSuQmCC";
        /// <summary>
        /// The media type in the prefix tells a consumer to read the payload as SVG rather than
        /// PNG.
        /// </summary>
        public const string SvgDataUri = "data:image/svg+xml;base64,PHN2ZyB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciIHZpZXdCb3g9IjAgMCA0OCAzMiI+PHJlY3Qgd2lkdGg9IjQ4IiBoZWlnaHQ9IjMyIiBmaWxsPSIjZGRlM2VhIi8+PHBhdGggZD0iTTQgMjggTDE4IDEyIEwyOCAyMiBMMzQgMTYgTDQ0IDI4IFoiIGZpbGw9IiM5YWE4YjgiLz48Y2lyY2xlIGN4PSIzNiIgY3k9IjkiIHI9IjQiIGZpbGw9IiNjNGNjZDYiLz48L3N2Zz4=";
    }
}

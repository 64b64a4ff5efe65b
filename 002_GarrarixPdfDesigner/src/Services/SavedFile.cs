namespace Garrarix.Pdf.Designer.Services;

/// <summary>An already saved file: a path that was opened or chosen.</summary>
/// <remarks>
/// <para>
/// The save side of a file's path. Opening hands the platform's picker back a
/// result and saving has to turn that result back into something that can be
/// written, so the designer carries the path with it rather than reconstructing it.
/// </para>
/// <para>
/// <paramref name="Bookmark"/> is the platform's way of letting a sandboxed file
/// name that one file again: on iOS a security scoped bookmark the application must
/// resolve before it may read or write. <see langword="null"/> on platforms that
/// hand over a plain path.
/// </para>
/// </remarks>
public sealed record SavedFile(string Name, string? Folder, string? Bookmark)
{
}

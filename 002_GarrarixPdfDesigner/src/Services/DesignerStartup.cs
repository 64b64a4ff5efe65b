namespace Garrarix.Pdf.Designer.Services;

/// <summary>A document named at launch: a template from the library, or the address of a file.</summary>
/// <param name="TemplateId">The id of a library template to start a document from; null for none.</param>
/// <param name="TemplateUrl">The address of a document to open (http, https or a local file); null for none.</param>
public sealed record DesignerStartup(string? TemplateId, Uri? TemplateUrl)
{
    /// <summary>Nothing named: the designer starts on its start page.</summary>
    public static DesignerStartup None { get; } = new(null, null);

    /// <summary>Reads the command line: its first argument is a library template's id, an
    /// address, or the path of a file.</summary>
    public static DesignerStartup FromArguments(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
        {
            return None;
        }
        var named = args[0];
        if (TemplateLibrary.Find(named) is { } template)
        {
            return new DesignerStartup(template.Id, null);
        }
        // An absolute address stays as it is; anything else is a path, relative to the working folder.
        return Uri.TryCreate(named, UriKind.Absolute, out var address) && address.Scheme is "http" or "https" or "file"
            ? new DesignerStartup(null, address)
            : new DesignerStartup(null, new Uri(Path.GetFullPath(named)));
    }
}

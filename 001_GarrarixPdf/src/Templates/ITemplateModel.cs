namespace Garrarix.Pdf.Templates;

/// <summary>
/// Data a template reads by member name, for an application that hands its own objects to a template instead of JSON,
/// dictionaries or lists.
/// </summary>
public interface ITemplateModel
{
    /// <summary>Reads the member <paramref name="name"/>; false when the model has none of that name.</summary>
    bool TryGetMember(string name, out object? value);
}

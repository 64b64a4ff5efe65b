namespace Garrarix.Pdf.Templates;

/// <summary>
/// A <see cref="ITemplateModel"/> whose members also stand at fixed positions, so a template that reads the same member
/// of many objects of one type looks the name up once and then reads by position.
/// </summary>
public interface IIndexedTemplateModel : ITemplateModel
{
    /// <summary>The position of the member <paramref name="name"/> for every object of this type, or a negative number
    /// when the type has no such member.</summary>
    int MemberIndex(string name);

    /// <summary>Reads the member at <paramref name="index"/>; false when this object has no value there.</summary>
    bool TryGetMember(int index, out object? value);
}

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     One of the fields the designer owns on a page, and the token written when
///     it is used.
/// </summary>
public sealed record PageField(string Key, string Name, string Token, string Detail);

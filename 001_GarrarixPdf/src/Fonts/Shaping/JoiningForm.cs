namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>The positional form a joining letter takes, each selecting one joining feature.</summary>
public enum JoiningForm : byte
{
    None,
    Isolated,
    Initial,
    Medial,
    Final,
    Medial2,
    Final2,
    Final3,
}

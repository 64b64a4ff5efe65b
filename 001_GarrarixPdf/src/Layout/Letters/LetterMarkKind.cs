namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The kind of a letter mark.</summary>
public enum LetterMarkKind
{
    /// <summary>Fold.</summary>
    Fold,
    /// <summary>Punch.</summary>
    Punch,
}

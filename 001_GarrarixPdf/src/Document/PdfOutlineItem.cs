using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A bookmark - a node of <see cref="PdfOutline"/>, with its title, its destination or action,
/// and the bookmarks it contains.
/// </summary>
public sealed class PdfOutlineItem : PdfOutlineNode
{
    internal PdfOutlineItem(PdfOutline outline, PdfDictionary dictionary, PdfReference? reference)
        : base(outline)
    {
        Dictionary = dictionary;
        Reference = reference;
    }

    /// <summary>The dictionary behind the bookmark.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>The reference to the bookmark dictionary, when it is an indirect object.</summary>
    public PdfReference? Reference { get; }

    /// <summary>The text shown for the bookmark in the reader.</summary>
    public string Title
    {
        // A missing or unreadable title reads as an empty string.
        get => Cos.Text(Dictionary.Get(AnnotationNames.Title)) ?? string.Empty;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Dictionary[AnnotationNames.Title] = new PdfString(value);
        }
    }

    /// <summary>How deep the bookmark is in the tree - <c>0</c> at the root's children.</summary>
    public int Level
    {
        get
        {
            var level = 0;
            // Depth is counted as the number of Parent steps until the catalog's Outlines
            // dictionary is reached, compared by identity.
            var outlines = OutlineRoot.Document.File.Catalog.GetDictionary(AnnotationNames.Outlines);
            var cursor = Dictionary.GetDictionary(PdfName.Parent);
            // The 256 cap stops the walk on a Parent chain that loops back on itself or never
            // reaches the outline root.
            while (cursor is not null && !ReferenceEquals(cursor, outlines) && level < 256)
            {
                level++;
                cursor = cursor.GetDictionary(PdfName.Parent);
            }

            return level;
        }
    }

    /// <summary>The bookmark this one is nested in, or <see langword="null"/> at the top level.</summary>
    public PdfOutlineItem? Parent
    {
        get
        {
            var parent = Dictionary.GetDictionary(PdfName.Parent);
            var outlines = OutlineRoot.Document.File.Catalog.GetDictionary(AnnotationNames.Outlines);
            // The parent's reference comes from the raw Parent entry, so it is null when the
            // parent is stored directly.
            return parent is not null && !ReferenceEquals(parent, outlines)
                ? new PdfOutlineItem(OutlineRoot, parent, Dictionary[PdfName.Parent] as PdfReference)
                : null;
        }
    }

    /// <summary>
    /// The page the bookmark leads to when chosen, or <see langword="null"/> for an action that is
    /// not a <c>GoTo</c>. Setting it replaces whatever the bookmark did.
    /// </summary>
    public PdfDestination? Destination
    {
        get
        {
            // A direct Dest entry wins over a GoTo action when both are present.
            if (Dictionary.Get(DocumentNames.Dest) is { } direct)
            {
                return PdfDestination.Read(OutlineRoot.Document, direct);
            }

            var action = Dictionary.GetDictionary(DocumentNames.A);
            return action is not null && DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S))
                ? PdfDestination.Read(OutlineRoot.Document, action.Get(DocumentNames.D))
                : null;
        }
        set
        {
            // The new destination is built before anything is removed, so a throwing ToPdfObject
            // leaves the bookmark unchanged.
            var destination = value?.ToPdfObject(OutlineRoot.Document);
            // An outline item carries either Dest or A, not both, so any action is dropped
            // whenever a destination is set or cleared.
            Dictionary.Remove(DocumentNames.A);
            if (destination is null)
            {
                Dictionary.Remove(DocumentNames.Dest);
            }
            else
            {
                Dictionary[DocumentNames.Dest] = destination;
            }

            TouchRoot();
        }
    }

    /// <summary>
    /// The web address the bookmark opens, when it is a URI action, and <see langword="null"/>
    /// otherwise. Setting it writes that action, replacing a destination if there was one.
    /// </summary>
    public string? Uri
    {
        get
        {
            var action = Dictionary.GetDictionary(DocumentNames.A);
            return action is not null && AnnotationNames.URI.Equals(action.GetName(DocumentNames.S))
                ? Cos.Text(action.Get(AnnotationNames.URI))
                : null;
        }
        set
        {
            // Clearing removes the action only when it is a URI action; a GoTo or other action is
            // kept, and the root is touched only if something changed.
            if (value is null)
            {
                if (Uri is not null)
                {
                    Dictionary.Remove(DocumentNames.A);
                    TouchRoot();
                }

                return;
            }

            // A URI action replaces any Dest entry, keeping Dest and A exclusive.
            Dictionary.Remove(DocumentNames.Dest);
            Dictionary[DocumentNames.A] = new PdfDictionary
            {
                [DocumentNames.S] = AnnotationNames.URI,
                [AnnotationNames.URI] = new PdfString(value),
            };
            TouchRoot();
        }
    }

    /// <summary>
    /// The action the bookmark performs - the dictionary <see cref="Destination"/> reads a
    /// <c>GoTo</c> from. It is the outline's own copy of that action, so editing it edits the
    /// document.
    /// </summary>
    public PdfDictionary? Action => Dictionary.GetDictionary(DocumentNames.A);

    /// <summary>
    /// The colour the reader draws the bookmark's title in - <see langword="null"/> when it is not
    /// set. The values are an RGB triple in the DeviceRGB space; a gray is expanded to one.
    /// </summary>
    public PdfColor? Color
    {
        get
        {
            var color = PdfAnnotation.ReadColor(Dictionary.Get(AnnotationNames.C));
            // Anything other than three components reads as unset.
            return color is { ComponentCount: 3 } value ? value : null;
        }
        set
        {
            if (value is not { } color)
            {
                Dictionary.Remove(AnnotationNames.C);
                return;
            }

            // A one-component gray becomes the equal RGB triple, e.g. 0.5 gives (0.5, 0.5, 0.5).
            if (color.ColorSpace is DeviceColorSpace && color.ComponentCount == 1)
            {
                color = DeviceRgb.Of(color[0], color[0], color[0]);
            }

            if (color.ColorSpace is not DeviceColorSpace || color.ComponentCount != 3)
            {
                throw new ArgumentException("A bookmark colour must be a DeviceRGB or DeviceGray colour.", nameof(value));
            }

            Dictionary[AnnotationNames.C] = PdfAnnotation.ColorArray(color, nameof(value));
        }
    }

    /// <summary>Whether the reader shows the title in bold.</summary>
    public bool IsBold
    {
        get => (Dictionary.GetInt(PdfName.F) & 2) != 0;
        set => SetFlag(2, value);
    }

    /// <summary>Whether the reader shows the title in italics.</summary>
    public bool IsItalic
    {
        get => (Dictionary.GetInt(PdfName.F) & 1) != 0;
        set => SetFlag(1, value);
    }

    /// <summary>Whether the bookmark's own children are listed, when it has any.</summary>
    public bool IsOpen
    {
        get => OutlineRoot.IsOpen(Dictionary);
        set => OutlineRoot.SetOpen(Dictionary, value);
    }

    private protected override PdfDictionary NodeDictionary => Dictionary;

    /// <summary>The title, so a bookmark prints as itself.</summary>
    public override string ToString() => Title;

    private protected override (PdfDictionary Dictionary, PdfReference Reference) EnsureNode()
        => (Dictionary, Reference ?? OutlineRoot.ReferenceOf(Dictionary));

    /// <summary>
    /// Marks the outline root dictionary of the catalog as changed, so that edits made on the
    /// item dictionaries are picked up when the document is saved.
    /// </summary>
    private void TouchRoot() => OutlineRoot.Document.File.Catalog.GetDictionary(AnnotationNames.Outlines)?.Touch();

    private void SetFlag(int bit, bool value)
    {
        var flags = Dictionary.GetInt(PdfName.F);
        // In the F flags, bit 1 is italic and bit 2 is bold; e.g. flags 3 with bold cleared gives
        // 1.
        flags = value ? flags | bit : flags & ~bit;
        // Zero is the default, so the entry is removed rather than written as 0.
        if (flags == 0)
        {
            Dictionary.Remove(PdfName.F);
        }
        else
        {
            Dictionary[PdfName.F] = PdfInteger.Of(flags);
        }
    }
}

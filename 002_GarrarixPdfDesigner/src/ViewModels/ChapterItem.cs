using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>One heading in the document's table of contents.</summary>
public sealed partial class ChapterItem : ObservableObject
{
    /// <summary>Builds a heading.</summary>
    public ChapterItem(string title, int level, SourcePosition position, int pageNumber)
    {
        // Only the title is checked; level, position and page number are stored as given.
        ArgumentNullException.ThrowIfNull(title);

        Title = title;
        Level = level;
        Position = position;
        // A page number of zero or less reads as no page in both Description and PageText.
        PageNumber = pageNumber;
    }

    /// <summary>The headings that come under this one, in document order.</summary>
    public ObservableCollection<ChapterItem> Children { get; } = [];

    /// <summary>Whether the row is shown unfolded.</summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; } = true;

    /// <summary>The heading's words.</summary>
    public string Title { get; }

    /// <summary>The heading level, where one is the chapter.</summary>
    public int Level { get; }

    /// <summary>Where the heading stands in the source text.</summary>
    public SourcePosition Position { get; }

    /// <summary>The heading's page, where one, or <c>0</c>.</summary>
    public int PageNumber { get; }

    /// <summary>The heading, its level and its page, in one line.</summary>
    public string Description => PageNumber > 0
        ? $"Heading {Level}, page {PageNumber}: {Title}"
        : $"Heading {Level}, on no page: {Title}";

    /// <summary>The page number as it reads in the row, or nothing.</summary>
    public string PageText => PageNumber > 0 ? PageNumber.ToString(CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>Whether this is a top-level chapter.</summary>
    public bool IsChapter => Level == 1;

    /// <summary>The entry standing at a source place, looking through every level.</summary>
    public static ChapterItem? Find(IEnumerable<ChapterItem> items, SourcePosition position)
    {
        ArgumentNullException.ThrowIfNull(items);

        foreach (ChapterItem item in items)
        {
            // The search is depth-first, testing each heading before its children, so when
            // positions repeat the first match in document order wins.
            if (item.Position == position)
            {
                return item;
            }

            // Recursion goes as deep as the headings nest.
            ChapterItem? nested = Find(item.Children, position);
            if (nested is not null)
            {
                return nested;
            }
        }

        // An empty list also gives null.
        return null;
    }
}

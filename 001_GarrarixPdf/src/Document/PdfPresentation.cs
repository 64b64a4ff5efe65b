/*
 * Records presentation settings through chained calls and writes them into a document only when
 * Apply runs. FullScreen and Windowed set a three-state flag, where null leaves the viewer
 * preferences alone. Transition and AutoAdvance record either a value or, when given null, a
 * request to clear it, which is kept apart from never having been called. Apply resolves the page
 * range first, then updates the viewer preferences and finally the pages in that range.
 */
namespace Garrarix.Pdf.Document;

/// <summary>The presentation of a delivered document: full screen, transition and timing.</summary>
public sealed class PdfPresentation
{
    internal PdfPresentation()
    {
    }

    internal Boolean? IsFullScreen { get; private set; }

    internal PdfPageMode ExitMode { get; private set; }

    internal PdfPageTransition PageTransition { get; private set; }

    internal Boolean ClearsTransition { get; private set; }

    internal Double? AdvanceSeconds { get; private set; }

    internal Boolean ClearsAdvance { get; private set; }

    internal Range? PageRange { get; private set; }

    /// <summary>The reader opens in full-screen mode, restoring <paramref name="exitTo"/> when it leaves.</summary>
    public PdfPresentation FullScreen(PdfPageMode exitTo = PdfPageMode.None)
    {
        // Only these four exit modes are accepted; any other throws before any state changes.
        if (exitTo is not (PdfPageMode.None or PdfPageMode.Outlines or PdfPageMode.Thumbnails or PdfPageMode.Layers))
            throw new ArgumentOutOfRangeException(nameof(exitTo), exitTo,
                "After full-screen mode a reader shows no panel, bookmarks, thumbnails or layers.");

        this.IsFullScreen = true;
        this.ExitMode = exitTo;

        return this;
    }

    public PdfPresentation Windowed()
    {
        this.IsFullScreen = false;
        return this;
    }

    public PdfPresentation Transition(PdfTransitionStyle style, Double seconds = 1)
        => this.Transition(new PdfPageTransition(style) { Seconds = seconds });

    public PdfPresentation Transition(PdfPageTransition transition)
    {
        // The result is discarded, so whatever building the dictionary throws surfaces here rather
        // than later in Apply.
        transition?.ToDictionary();

        this.PageTransition = transition;
        // Null means clear, so Apply still writes null to the pages instead of skipping them.
        this.ClearsTransition = transition is null;

        return this;
    }

    /// <summary>Turns pages on its own; <c>null</c> cancels the timing.</summary>
    public PdfPresentation AutoAdvance(Double? seconds)
    {
        // The negated test also rejects NaN: 0, -1 and NaN fail s > 0, and infinity fails
        // IsFinite.
        if (seconds is { } s && !(s > 0 && Double.IsFinite(s)))
            throw new ArgumentOutOfRangeException(nameof(seconds), seconds, "The display time must be positive.");

        this.AdvanceSeconds = seconds;
        this.ClearsAdvance = seconds is null;

        return this;
    }

    public PdfPresentation Pages(Range pages)
    {
        this.PageRange = pages;
        return this;
    }

    /// <summary>
    /// The range resolves against the current page count; ^2.. on 10 pages gives start 8, count 2,
    /// and a range past the end throws.
    /// </summary>
    internal void Apply(PdfDocument document)
    {
        (Int32 start, Int32 count) = (this.PageRange ?? Range.All).GetOffsetAndLength(document.Pages.Count);

        if (this.IsFullScreen is { } fullScreen)
        {
            PdfViewerPreferences preferences = document.ViewerPreferences;

            if (fullScreen)
            {
                preferences.PageMode = PdfPageMode.FullScreen;
                preferences.NonFullScreenPageMode = this.ExitMode;
            }
            else if (preferences.PageMode == PdfPageMode.FullScreen)
            {
                // Restores the mode saved when full screen was set; if the document is not in full
                // screen, Windowed changes nothing.
                preferences.PageMode = preferences.NonFullScreenPageMode;
                preferences.NonFullScreenPageMode = PdfPageMode.None;
            }
        }

        // Skips the page loop when no transition or timing was set or cleared.
        if (this.PageTransition is null && !this.ClearsTransition && this.AdvanceSeconds is null && !this.ClearsAdvance)
            return;

        for (Int32 index = start; index < start + count; index++)
        {
            PdfPage page = document.Pages[index];

            if (this.PageTransition is not null || this.ClearsTransition)
                page.Transition = this.PageTransition;

            if (this.AdvanceSeconds is not null || this.ClearsAdvance)
                page.AutoAdvanceSeconds = this.AdvanceSeconds;
        }
    }
}

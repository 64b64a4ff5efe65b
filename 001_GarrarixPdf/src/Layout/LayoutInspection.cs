/*
 * Turns a finished layout run into a list of measured pages, one for each page of the run and in
 * the same order, each built with the same optional trace.
 */
namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Layout.Engine;

/// <summary>The measured pages of a laid-out layout stream.</summary>
public sealed class LayoutInspection
{
  internal LayoutInspection(IReadOnlyList<InspectedPage> pages) => Pages = pages;

  /// <summary>Gets the measured pages.</summary>
  public IReadOnlyList<InspectedPage> Pages { get; }

  internal static LayoutInspection From(LayoutRun run, Garrarix.Pdf.Layout.Engine.LayoutTrace? trace = null)
  {
    InspectedPage[] pages = new InspectedPage[run.Pages.Count];
    for (int i = 0; i < pages.Length; i++)
    {
      // Passes a count starting at 1, so the run's first page gets 1 and the last gets the page
      // count.
      pages[i] = InspectedPage.From(run.Pages[i], i + 1, trace);
    }
    return new LayoutInspection(pages);
  }
}

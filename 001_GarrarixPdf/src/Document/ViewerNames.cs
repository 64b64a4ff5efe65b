/*
 * Holds shared, read-only PdfName instances that are built once when the class is first used, so
 * other document code can key dictionaries and compare names without calling PdfName.Of each time.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Names used by the viewer-facing entries of a document: viewer preferences
/// (ISO 32000-1, 12.2), optional content usage, the open action, destinations and
/// page transitions.
/// </summary>
internal static class ViewerNames
{
    /// <summary>
    /// Each field wraps the PDF name spelled the same as the field. Renaming a field affects only
    /// the C# callers, while changing the string changes the key that is read or written in the
    /// file.
    /// </summary>
    public static readonly PdfName AS = PdfName.Of("AS");
    public static readonly PdfName Category = PdfName.Of("Category");
    public static readonly PdfName Event = PdfName.Of("Event");
    public static readonly PdfName Intent = PdfName.Of("Intent");
    public static readonly PdfName Locked = PdfName.Of("Locked");
    public static readonly PdfName Print = PdfName.Of("Print");
    public static readonly PdfName PrintState = PdfName.Of("PrintState");
    public static readonly PdfName Usage = PdfName.Of("Usage");
    public static readonly PdfName View = PdfName.Of("View");
    public static readonly PdfName ViewState = PdfName.Of("ViewState");
    /// <summary>
    /// The fields from here on are viewer preference keys. The grouping is only by position, since
    /// every field sits in one flat static class and no member records which dictionary a name
    /// belongs to.
    /// </summary>
    public static readonly PdfName CenterWindow = PdfName.Of("CenterWindow");
    public static readonly PdfName Direction = PdfName.Of("Direction");
    public static readonly PdfName DisplayDocTitle = PdfName.Of("DisplayDocTitle");
    public static readonly PdfName Duplex = PdfName.Of("Duplex");
    public static readonly PdfName Enforce = PdfName.Of("Enforce");
    public static readonly PdfName FitWindow = PdfName.Of("FitWindow");
    public static readonly PdfName HideMenubar = PdfName.Of("HideMenubar");
    public static readonly PdfName HideToolbar = PdfName.Of("HideToolbar");
    public static readonly PdfName HideWindowUI = PdfName.Of("HideWindowUI");
    public static readonly PdfName NonFullScreenPageMode = PdfName.Of("NonFullScreenPageMode");
    public static readonly PdfName NumCopies = PdfName.Of("NumCopies");
    public static readonly PdfName OpenAction = PdfName.Of("OpenAction");
    public static readonly PdfName PageLayout = PdfName.Of("PageLayout");
    public static readonly PdfName PageMode = PdfName.Of("PageMode");
    public static readonly PdfName PickTrayByPDFSize = PdfName.Of("PickTrayByPDFSize");
    public static readonly PdfName PrintPageRange = PdfName.Of("PrintPageRange");
    public static readonly PdfName PrintScaling = PdfName.Of("PrintScaling");
    public static readonly PdfName ViewerPreferences = PdfName.Of("ViewerPreferences");

    // Destination names.
    public static readonly PdfName Fit = PdfName.Of("Fit");
    public static readonly PdfName FitH = PdfName.Of("FitH");
    public static readonly PdfName FitV = PdfName.Of("FitV");
    public static readonly PdfName XYZ = PdfName.Of("XYZ");

    // Page transition entries.
    public static readonly PdfName B = PdfName.Of("B");
    /// <summary>
    /// The transition names keep their short PDF spelling as field names. None is placed among the
    /// transition entries, but as a plain name value it compares equal wherever that name appears.
    /// </summary>
    public static readonly PdfName Di = PdfName.Of("Di");
    public static readonly PdfName Dm = PdfName.Of("Dm");
    public static readonly PdfName Dur = PdfName.Of("Dur");
    public static readonly PdfName M = PdfName.Of("M");
    public static readonly PdfName None = PdfName.Of("None");
    public static readonly PdfName SS = PdfName.Of("SS");
    public static readonly PdfName Trans = PdfName.Of("Trans");
}

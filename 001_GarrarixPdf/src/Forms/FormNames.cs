/*
 * Each field holds one PDF name built once and reused by the form and widget code for dictionary
 * lookups and comparisons, so those paths do not construct names again.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>Cached names used by form and widget dictionaries.</summary>
internal static class FormNames
{
    /// <summary>
    /// Annotation entries from the PDF standard: annotation type, the page's annotation array,
    /// additional actions, appearance dictionary and appearance state.
    /// </summary>
    public static readonly PdfName Annot = PdfName.Of("Annot");
    public static readonly PdfName Annots = PdfName.Of("Annots");
    public static readonly PdfName AA = PdfName.Of("AA");
    public static readonly PdfName AP = PdfName.Of("AP");
    public static readonly PdfName AS = PdfName.Of("AS");
    /// <summary>
    /// Ascent, Descent, FirstChar, Widths and MissingWidth are font and font descriptor keys;
    /// BaseEncoding and Differences belong to a font encoding dictionary.
    /// </summary>
    public static readonly PdfName Ascent = PdfName.Of("Ascent");
    public static readonly PdfName BaseEncoding = PdfName.Of("BaseEncoding");
    public static readonly PdfName BaseFont = PdfName.Of("BaseFont");
    public static readonly PdfName D = PdfName.Of("D");
    /// <summary>
    /// Bounding box of a form XObject, such as a widget appearance stream.
    /// </summary>
    public static readonly PdfName BBox = PdfName.Of("BBox");
    /// <summary>
    /// Border and background colour entries of the widget appearance characteristics dictionary
    /// stored under MK.
    /// </summary>
    public static readonly PdfName BC = PdfName.Of("BC");
    public static readonly PdfName BG = PdfName.Of("BG");
    public static readonly PdfName Border = PdfName.Of("Border");
    public static readonly PdfName BS = PdfName.Of("BS");
    public static readonly PdfName C = PdfName.Of("C");
    public static readonly PdfName CA = PdfName.Of("CA");
    public static readonly PdfName CO = PdfName.Of("CO");
    /// <summary>
    /// Default appearance string, default resources and default value of a field or form.
    /// </summary>
    public static readonly PdfName DA = PdfName.Of("DA");
    public static readonly PdfName DR = PdfName.Of("DR");
    public static readonly PdfName DV = PdfName.Of("DV");
    public static readonly PdfName Descent = PdfName.Of("Descent");
    public static readonly PdfName Differences = PdfName.Of("Differences");
    public static readonly PdfName Encoding = PdfName.Of("Encoding");
    public static readonly PdfName FirstChar = PdfName.Of("FirstChar");
    public static readonly PdfName FontDescriptor = PdfName.Of("FontDescriptor");
    /// <summary>
    /// Values of the FT field type entry: button, choice, signature and text.
    /// </summary>
    public static readonly PdfName Btn = PdfName.Of("Btn");
    public static readonly PdfName Ch = PdfName.Of("Ch");
    public static readonly PdfName Sig = PdfName.Of("Sig");
    public static readonly PdfName Tx = PdfName.Of("Tx");
    /// <summary>
    /// Field flags bit set, read through inheritance like FT.
    /// </summary>
    public static readonly PdfName Ff = PdfName.Of("Ff");
    public static readonly PdfName Fields = PdfName.Of("Fields");
    public static readonly PdfName Flags = PdfName.Of("Flags");
    public static readonly PdfName FS = PdfName.Of("FS");
    public static readonly PdfName FT = PdfName.Of("FT");
    public static readonly PdfName H = PdfName.Of("H");
    /// <summary>
    /// Resource names commonly used for Helvetica and ZapfDingbats in default resources.
    /// </summary>
    public static readonly PdfName Helv = PdfName.Of("Helv");
    public static readonly PdfName I = PdfName.Of("I");
    /// <summary>
    /// JavaScript is an action type under S, and JS holds the script text that FormScriptCall
    /// parses.
    /// </summary>
    public static readonly PdfName JavaScript = PdfName.Of("JavaScript");
    public static readonly PdfName JS = PdfName.Of("JS");
    public static readonly PdfName K = PdfName.Of("K");
    public static readonly PdfName Matrix = PdfName.Of("Matrix");
    public static readonly PdfName MaxLen = PdfName.Of("MaxLen");
    public static readonly PdfName MissingWidth = PdfName.Of("MissingWidth");
    public static readonly PdfName MK = PdfName.Of("MK");
    /// <summary>
    /// AcroForm dictionary and catalog entries that govern appearance regeneration, XFA content and
    /// signature flags.
    /// </summary>
    public static readonly PdfName NeedAppearances = PdfName.Of("NeedAppearances");
    public static readonly PdfName AcroForm = PdfName.Of("AcroForm");
    public static readonly PdfName FDF = PdfName.Of("FDF");
    public static readonly PdfName XFA = PdfName.Of("XFA");
    public static readonly PdfName NeedsRendering = PdfName.Of("NeedsRendering");
    public static readonly PdfName SigFlags = PdfName.Of("SigFlags");
    /// <summary>
    /// Appearance state name used for a button that is not selected.
    /// </summary>
    public static readonly PdfName Off = PdfName.Of("Off");
    public static readonly PdfName Next = PdfName.Of("Next");
    public static readonly PdfName Form = PdfName.Of("Form");
    public static readonly PdfName Opt = PdfName.Of("Opt");
    public static readonly PdfName P = PdfName.Of("P");
    public static readonly PdfName Q = PdfName.Of("Q");
    public static readonly PdfName R = PdfName.Of("R");
    public static readonly PdfName Rect = PdfName.Of("Rect");
    /// <summary>
    /// ResetForm and SubmitForm are action types named under S.
    /// </summary>
    public static readonly PdfName ResetForm = PdfName.Of("ResetForm");
    public static readonly PdfName RV = PdfName.Of("RV");
    public static readonly PdfName S = PdfName.Of("S");
    public static readonly PdfName SubmitForm = PdfName.Of("SubmitForm");
    /// <summary>
    /// Field naming entries: partial name, alternate user name and mapping name; TI is a choice
    /// list's top index.
    /// </summary>
    public static readonly PdfName T = PdfName.Of("T");
    public static readonly PdfName TI = PdfName.Of("TI");
    public static readonly PdfName TM = PdfName.Of("TM");
    public static readonly PdfName TU = PdfName.Of("TU");
    public static readonly PdfName URL = PdfName.Of("URL");
    public static readonly PdfName V = PdfName.Of("V");
    public static readonly PdfName W = PdfName.Of("W");
    public static readonly PdfName Widget = PdfName.Of("Widget");
    public static readonly PdfName Widths = PdfName.Of("Widths");
    public static readonly PdfName ZaDb = PdfName.Of("ZaDb");
}

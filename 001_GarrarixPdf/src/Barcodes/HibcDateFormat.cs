namespace Garrarix.Pdf.Barcodes;

/// <summary>The formats an HIBC secondary code may write its expiry date in.</summary>
public enum HibcDateFormat
{
    /// <summary>MMYY, with no format digit.</summary>
    MonthYear,

    /// <summary>MMDDYY, format digit 2.</summary>
    MonthDayYear,

    /// <summary>YYMMDD, format digit 3.</summary>
    YearMonthDay,

    /// <summary>YYMMDDHH, format digit 4.</summary>
    YearMonthDayHour,

    /// <summary>YYJJJ, format digit 5.</summary>
    YearJulianDay,

    /// <summary>YYJJJHH, format digit 6.</summary>
    YearJulianDayHour,
}

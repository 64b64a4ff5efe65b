using System;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Checks the data of GS1 coupon codes: their fixed fields, and the optional
/// coupon fields that follow them in ascending order.
///
/// A problem is reported as a short phrase; no problem is reported as null.
/// </summary>
internal static class Gs1Coupons
{
    /// <summary>A coupon code – its fixed fields, then its optional coupon fields.</summary>
    public static string CheckCouponCode(ReadOnlySpan<char> data)
    {
        var reader = new Reader(data);
        // Later reads rely on this: with digits only, every Next() - '0' is 0 to 9. Empty data
        // passes this check and is reported as missing the company prefix.
        if (reader.NotDigits())
            return "is a coupon code of digits only";

        // Prefixed(min, max, offset) reads an indicator, then indicator + offset digits. The
        // company prefix is 6 to 12 digits, and a save value or a requirement is 1 to 5.
        if (!reader.Prefixed(0, 6, 6, out var problem, "company prefix")
            || !reader.Fixed(6, "offer code", out problem)
            || !reader.Prefixed(1, 5, 0, out problem, "save value")
            || !reader.Prefixed(1, 5, 0, out problem, "primary purchase requirement")
            || !reader.OneOf("01234 9", "primary purchase requirement code", out problem)
            || !reader.Fixed(3, "primary purchase family code", out problem))
            return problem;

        // Starting at 0 means field numbers must climb from 1. A field 0 or a repeated field is
        // reported as out of order, not as unknown.
        var lastField = 0;
        string expiration = null;
        while (!reader.AtEnd)
        {
            var field = reader.Next() - '0';
            // The position after the field number, where the field's own data starts.
            var dataPosition = reader.Position;
            if (field <= lastField)
                return $"has the optional coupon field {field} out of order";
            lastField = field;

            var valid = field switch
            {
                // The additional purchase requirements: rules code, second
                // purchase requirement, second purchase family code, second
                // company prefix.
                1 => reader.OneOf("0123", "additional purchase rules code", out problem)
                    && reader.Prefixed(1, 5, 0, out problem, "second purchase requirement")
                    && reader.OneOf("01234 9", "second purchase requirement code", out problem)
                    && reader.Fixed(3, "second purchase family code", out problem)
                    && reader.CompanyPrefix("second company prefix", out problem),
                // The third purchase requirement, its family code and company
                // prefix.
                2 => reader.Prefixed(1, 5, 0, out problem, "third purchase requirement")
                    && reader.OneOf("01234 9", "third purchase requirement code", out problem)
                    && reader.Fixed(3, "third purchase family code", out problem)
                    && reader.CompanyPrefix("third company prefix", out problem),
                3 => reader.Date("expiration date", out problem),
                4 => reader.Date("start date", out problem),
                5 => reader.Prefixed(0, 9, 6, out problem, "serial number"),
                6 => reader.Prefixed(1, 7, 6, out problem, "retailer identification"),
                // The save value: its code, the item it applies to, and the
                // store coupon and do not multiply flags.
                9 => reader.OneOf("012 56", "save value code", out problem)
                    && reader.OneOf("012", "save value applies to item", out problem)
                    && reader.Fixed(1, "store coupon flag", out problem)
                    && reader.OneOf("01", "do not multiply flag", out problem),
                _ => Fail($"has the unknown optional coupon field {field}", out problem),
            };
            if (!valid)
                return problem;

            // Ascending order puts any expiration date before the start date, so it is already
            // known when field 4 is read.
            if (field == 3)
            {
                // Date has just consumed six digits from dataPosition. YYMMDD digit strings
                // compare ordinally in date order, so equal dates pass.
                expiration = data.Slice(dataPosition, 6).ToString();
            }
            else if (field == 4 && expiration != null
                && string.CompareOrdinal(expiration, data.Slice(dataPosition, 6).ToString()) < 0)
            {
                return "has an expiration date before its start date";
            }
        }

        return null;
    }

    /// <summary>
    /// A positive offer – the coupon format, the funder, the offer code and the
    /// serial number, and nothing after it.
    /// </summary>
    public static string CheckPositiveOffer(ReadOnlySpan<char> data)
    {
        var reader = new Reader(data);
        if (reader.NotDigits())
            return "is a coupon code of digits only";

        if (!reader.OneOf("01", "coupon format", out var problem)
            || !reader.Prefixed(0, 6, 6, out problem, "coupon funder identification")
            || !reader.Fixed(6, "offer code", out problem)
            || !reader.Prefixed(0, 9, 6, out problem, "serial number"))
            return problem;
        // A positive offer ends at its serial number, and any leftover digit is a problem.
        if (!reader.AtEnd)
            return "has data after the serial number of the coupon";

        return null;
    }

    /// <summary>
    /// Sets the problem and returns false, so a failed read can end an &amp;&amp; or || chain with
    /// its message.
    /// </summary>
    private static bool Fail(string message, out string problem)
    {
        problem = message;
        return false;
    }

    /// <summary>
    /// Reads the fields of a coupon code one after the other. Each read moves
    /// the position past what was read.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<char> _data;
        private int _position;

        public Reader(ReadOnlySpan<char> data)
        {
            _position = 0;
            _data = data;
        }

        public readonly bool AtEnd => _position >= _data.Length;
        public readonly int Position => _position;

        public readonly bool NotDigits() =>
            _data.ContainsAnyExceptInRange('0', '9');

        /// <summary>
        /// The span indexer throws past the end, so callers check AtEnd first.
        /// </summary>
        public char Next() => _data[_position++];

        /// <summary>
        /// A one digit length indicator between a minimum and a maximum, and a
        /// field of that length plus an offset.
        /// </summary>
        public bool Prefixed(int min, int max, int offset, out string problem, string name)
        {
            if (AtEnd)
                return Fail("is missing the " + name, out problem);
            var length = Next() - '0';
            // Example: Prefixed(1, 7, 6) takes a retailer identification of 7 to 13 digits, and an
            // indicator of 0 or 8 fails here.
            if (length < min || length > max)
                return Fail($"has an invalid length indicator {length} for the {name}", out problem);
            return Fixed(length + offset, name, out problem);
        }

        public bool Fixed(int length, string name, out string problem)
        {
            // Only the length is checked, since the digits were checked up front.
            if (_position + length > _data.Length)
                return Fail("is too short for the " + name, out problem);
            _position += length;
            problem = null;
            return true;
        }

        public bool OneOf(string allowed, string name, out string problem)
        {
            if (AtEnd)
                return Fail("is missing the " + name, out problem);
            var value = Next();
            // The space in an allowed list only separates codes and never matches. With "01234 9",
            // the codes 5 to 8 fail.
            if (value == ' ' || !allowed.Contains(value))
                return Fail($"has an invalid {name} {value}", out problem);
            problem = null;
            return true;
        }

        /// <summary>
        /// A company prefix, or a single 9 that stands in for it.
        /// </summary>
        public bool CompanyPrefix(string name, out string problem)
        {
            // A leading 9 is taken as the whole field. A prefix indicator is at most 6, so a 9
            // cannot start one.
            if (!AtEnd && _data[_position] == '9')
            {
                _position++;
                problem = null;
                return true;
            }
            return Prefixed(0, 6, 6, out problem, name);
        }

        /// <summary>A YYMMDD date.</summary>
        public bool Date(string name, out string problem)
        {
            // Kept before Fixed moves the position past the six digits.
            var start = _position;
            if (!Fixed(6, name, out problem))
                return false;
            var date = _data.Slice(start, 6);
            var month = (date[2] - '0') * 10 + (date[3] - '0');
            var day = (date[4] - '0') * 10 + (date[5] - '0');
            // Years are read as 2000 to 2099, which matters only for 29 February: 240229 passes
            // and 230229 fails.
            var year = 2000 + (date[0] - '0') * 10 + (date[1] - '0');
            // && short-circuits, so DaysInMonth, which throws for a month outside 1 to 12, only
            // sees a valid month.
            if (month is >= 1 and <= 12 && day is >= 1 && day <= DateTime.DaysInMonth(year, month))
                return true;
            return Fail("has an invalid " + name, out problem);
        }
    }
}

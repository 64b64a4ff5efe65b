using System.Globalization;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Licensing;


namespace Garrarix.Pdf.Barcodes;

/// <summary>A problem found while <b>checking</b> a value to be encoded, for instance one pharmacy data profile's rule on a
/// <see cref="MedicinePack"/> field: which <paramref name="Field"/> is at fault, and a <paramref name="Message"/> that says how.
/// Checking reports every problem there is; <see cref="ProfileException"/> is what building with one raises.</summary>
public sealed record ProfileProblem(string Field, string Message);

/// <summary>Raised when the values of a pack break the rules of a pharmacy data profile: <see cref="MedicinePack.ToIfa"/>,
/// <see cref="MedicinePack.ToGs1"/> and <see cref="MedicinePack.ToDataMatrix"/> throw it, while <see cref="MedicinePack.Validate"/>
/// gives those problems back as data. Its parameter name is the first problem's field, and <see cref="Problems"/> are them all.</summary>
public sealed class ProfileException : ArgumentException
{
    /// <summary>Lists the problems, which it must not be without.</summary>
    public ProfileException(IReadOnlyList<ProfileProblem> problems)
        : base(string.Join(" ", problems.Select(p => p.Field + ": " + p.Message)), problems.Count > 0 ? problems[0].Field : null) => Problems = problems;

    /// <summary>Every problem found; the exception's message and parameter name are built from the first of them.</summary>
    public IReadOnlyList<ProfileProblem> Problems { get; }
}

/// <summary>The labels a code's fields print as when read out, one per field, so a profile's can be set without reworking the rest.</summary>
public sealed record HumanReadableLabels
{
    /// <summary>The shared casing most profiles print, and the convention to keep unless a profile says it is something else.</summary>
    public static HumanReadableLabels Default { get; } = new HumanReadableLabels();

    /// <summary>The label of the product code.</summary>
    public string ProductCode { get; init; } = "PC";

    /// <summary>The label of the batch.</summary>
    public string Batch { get; init; } = "Lot";

    /// <summary>The label of the expiry.</summary>
    public string Expiry { get; init; } = "EXP";

    /// <summary>The label of the serial number.</summary>
    public string SerialNumber { get; init; } = "SN";
}

/// <summary>The pharmacy product number of German pharmacy coding, which builds a <see cref="Pzn">PZN</see> into a twelve-character
/// number with two check digits.</summary>
public static class Ppn
{
    /// <summary>Builds the twelve-character PPN: '11', the <see cref="Pzn">PZN</see> and two check digits computed over both;
    /// <paramref name="pzn"/> must be eight ASCII digits with a valid check digit.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="pzn"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="pzn"/> is not eight ASCII digits with a valid check digit.</exception>
    public static string FromPzn(string pzn)
    {
        // Validating first makes the result always '11', eight digits and two check digits, twelve
        // characters in all. That is exactly the shape IsIfa recognises as a PPN.
        CheckPzn(pzn);
        string record = "11" + pzn;
        return record + CheckDigits(record.AsSpan());
    }

    /// <summary>Builds the fourteen-digit NTIN: 04150, the PZN and a GS1 check character; <paramref name="pzn"/> must be eight ASCII
    /// digits with a valid check digit.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="pzn"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="pzn"/> is not eight ASCII digits with a valid check digit.</exception>
    public static string NtinOf(string pzn)
    {
        CheckPzn(pzn);
        // Five digits and the eight PZN digits make thirteen, and the check character computed
        // over them is appended.
        string nine = "04150" + pzn;
        return nine + Gs1Checks.CheckCharacter(nine.AsSpan());
    }

    /// <summary>Whether <paramref name="ppn"/> is 4 to 22 ASCII digits and upper-case letters, the last two being digits that match the
    /// check digits of the rest.</summary>
    public static bool IsValid(string ppn)
    {
        if (ppn is null)
        {
            return false;
        }
        int length = ppn.Length;
        // The least, four, leaves a body of at least two characters before the two check digits.
        if (length < 4 || length > 22)
        {
            return false;
        }
        if (!ppn.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c)))
        {
            return false;
        }
        // Length is at least four here, so both trailing indices are in range.
        if (!char.IsAsciiDigit(ppn[ppn.Length - 1]) || !char.IsAsciiDigit(ppn[ppn.Length - 2]))
        {
            return false;
        }
        // The two trailing characters must equal the computed pair exactly, leading zero included.
        return CheckDigits(ppn.AsSpan(0, ppn.Length - 2)) == ppn.Substring(ppn.Length - 2);
    }

    internal static string CheckDigits(ReadOnlySpan<char> body)
    {
        int sum = 0;
        for (int i = 0; i < body.Length; i++)
        {
            // Each character adds its character code, not its digit value, weighted by its
            // position plus two. So letters count too, and the body "11" sums 49×2 + 49×3 = 245.
            sum += body[i] * (i + 2);
        }
        // The remainder is 0 to 96, padded to two digits. A sum of 245 gives "51", and a sum of
        // 100 gives "03".
        return (sum % 97).ToString("00", CultureInfo.InvariantCulture);
    }

    private static void CheckPzn(string pzn)
    {
        ArgumentNullException.ThrowIfNull(pzn);
        // The length and digit tests short-circuit before pzn[7] and the seven-character slice are
        // read. Without them, a short PZN would index out of range.
        if (pzn.Length != 8 || !pzn.All(char.IsAsciiDigit) || Pzn.CheckDigit(pzn.AsSpan(0, 7)) != pzn[7] - '0')
        {
            throw new ArgumentException("A PZN has eight digits with a valid check digit, not '" + pzn + "'.", nameof(pzn));
        }
    }
}

/// <summary>The contents of one medicine pack, checking each text before <see cref="ToIfa"/>, <see cref="ToGs1"/> and
/// <see cref="ToDataMatrix"/> build a barcode with one.</summary>
/// <remarks>
/// The product code decides the encoding: twelve characters starting with '11' is an IFA PPN, encoded as ISO/IEC 15434 format 06
/// with the data identifiers <c>9N</c> (product code), <c>1T</c> (batch), <c>D</c> (expiry) and <c>S</c> (serial number), while a
/// fourteen-digit GTIN goes in a GS1 element string with AI 01 (product code), 17 (expiry), 10 (batch) and 21 (serial number).
/// </remarks>
public sealed record MedicinePack
{
    /// <summary>The most characters a batch or serial number may have.</summary>
    public const int MaxFieldLength = 20;

    /// <summary>PPN for German medicines, GTIN otherwise (<see cref="Ppn.IsValid"/>, <see cref="Gs1Checks.IsKey"/> with 14).</summary>
    public required string ProductCode { get; init; }

    /// <summary>The batch, '1T' in format 06 and AI 10 in GS1, one to <see cref="MaxFieldLength"/> characters of the GS1 character set 82 (<see cref="Gs1Checks.IsCset82"/>).</summary>
    public required string Batch { get; init; }

    /// <summary>The expiry date, written out by <see cref="ExpiryText"/>.</summary>
    public required DateOnly Expiry { get; init; }

    /// <summary>Whether only month and year are known, the day then being written as '00'.</summary>
    public bool ExpiryDayUnknown { get; init; }

    /// <summary>The serial number, letters included and one to <see cref="MaxFieldLength"/> characters of the GS1 character set 82 (<see cref="Gs1Checks.IsCset82"/>).</summary>
    public required string SerialNumber { get; init; }

    /// <summary>Whether the product code has twelve characters beginning with '11', as an IFA PPN does, rather than being a GTIN.</summary>
    public bool IsIfa
    {
        get
        {
            string? code = ProductCode;
            // An ordinal comparison keeps the prefix test independent of culture. A null
            // ProductCode, possible despite required, counts as not IFA.
            return code is not null && code.Length == 12 && code.StartsWith("11", StringComparison.Ordinal);
        }
    }

    /// <summary>The expiry as the six digits <c>yyMMdd</c> the data identifiers carry, the day being '00' when <see cref="ExpiryDayUnknown"/> is set.</summary>
    public string ExpiryText => Expiry.ToString(ExpiryDayUnknown ? "yyMM'00'" : "yyMMdd", CultureInfo.InvariantCulture);

    /// <summary>Checks the product code, batch and serial number, reporting every problem <c>ToIfa</c>, <c>ToGs1</c> and <c>ToDataMatrix</c> would throw a
    /// <see cref="ProfileException"/> over.</summary>
    public IReadOnlyList<ProfileProblem> Validate()
    {
        List<ProfileProblem> problems = new List<ProfileProblem>();
        // The null test short-circuits before either checker sees the code. A twelve-character
        // code starting with '11' is judged only as a PPN, and any other code only as a 14-digit
        // GTIN.
        if (ProductCode is null || (IsIfa ? !Ppn.IsValid(ProductCode) : !Gs1Checks.IsKey(ProductCode, 14)))
        {
            problems.Add(new ProfileProblem(nameof(ProductCode), "The product code is a PPN of twelve characters ('11', the PZN and two check digits) or a GTIN of 14 digits, each with valid check digits, not '" + ProductCode + "'."));
        }
        // Every field is checked even after a problem is found, so the caller gets all problems at
        // once.
        Field(problems, nameof(Batch), Batch);
        Field(problems, nameof(SerialNumber), SerialNumber);
        return problems;
    }

    /// <summary>Builds the ISO/IEC 15434 format 06 message of a pack with a PPN.</summary>
    /// <exception cref="ProfileException">A value breaks the profile's rules, or the product code is not a PPN.</exception>
    [LicensedFeatureAttribute(LicensedFeature.BarcodesPremium)]
    public Iso15434Message ToIfa()
    {
        // This check comes before the license check. An unsupported build reports the feature as
        // unavailable rather than as a license problem.
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);
        // Validation runs before the PPN test, so a product code that fails Validate is reported
        // with every other problem, not with the format message below.
        Checked();
        if (!IsIfa)
        {
            throw new ProfileException(new[] { new ProfileProblem(nameof(ProductCode), "A GTIN goes in a GS1 code; only a PPN goes in ISO/IEC 15434 format 06.") });
        }
        return Iso15434Message.Of(new[] { Iso15434Format.DataIdentifiers([("9N", ProductCode), ("1T", Batch), ("D", ExpiryText), ("S", SerialNumber)]) });
    }

    /// <summary>Builds the GS1 element string of a pack with a GTIN.</summary>
    /// <exception cref="ProfileException">A value breaks the profile's rules, or the product code is a PPN.</exception>
    [LicensedFeatureAttribute(LicensedFeature.BarcodesPremium)]
    public Gs1ElementString ToGs1()
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);
        Checked();
        if (IsIfa)
        {
            throw new ProfileException(new[] { new ProfileProblem(nameof(ProductCode), "A PPN goes in ISO/IEC 15434 format 06; give a GTIN or NTIN of 14 digits for a GS1 code.") });
        }
        // AIs 01 and 17 carry fixed lengths of fourteen and six digits and lead. The
        // variable-length 10 and 21 follow.
        return Gs1ElementString.Of([("01", ProductCode), ("17", ExpiryText), ("10", Batch), ("21", SerialNumber)]);
    }

    /// <summary>Builds the Data Matrix of the pack: from <see cref="ToIfa"/> for a PPN, as a GS1 Data Matrix from <see cref="ToGs1"/> otherwise.</summary>
    /// <exception cref="ProfileException">A value breaks the profile's rules.</exception>
    [LicensedFeatureAttribute(LicensedFeature.BarcodesPremium)]
    public Barcode ToDataMatrix(DataMatrixOptions? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);
        // The dispatch follows IsIfa, so the format mismatch errors of ToIfa and ToGs1 cannot
        // arise from here. Invalid values still throw from whichever one is called.
        if (!IsIfa)
        {
            return Barcode.Gs1DataMatrix(ToGs1(), options);
        }
        return Barcode.DataMatrix(ToIfa(), options);
    }

    /// <summary>The four lines printed beside the code, product code, batch, expiry (<c>yyyy-MM-dd</c>, or <c>yyyy-MM</c> when the day is unknown)
    /// and serial number, each after its label; <paramref name="labels"/> defaults to <see cref="HumanReadableLabels.Default"/>.</summary>
    public IReadOnlyList<string> HumanReadable(HumanReadableLabels? labels = null)
    {
        labels ??= HumanReadableLabels.Default;
        // This uses a four-digit year for reading, unlike the six-digit ExpiryText. For 2027-03-31
        // with the day unknown it prints "2027-03", where ExpiryText gives "270300". Values are
        // printed as given, without validation.
        string expiry = Expiry.ToString(ExpiryDayUnknown ? "yyyy-MM" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new[] { labels.ProductCode + ": " + ProductCode, labels.Batch + ": " + Batch, labels.Expiry + ": " + expiry, labels.SerialNumber + ": " + SerialNumber };
    }

    private void Checked()
    {
        IReadOnlyList<ProfileProblem> problems = Validate();
        if (problems is not null && problems.Count > 0)
        {
            throw new ProfileException(problems);
        }
    }

    internal static void Field(List<ProfileProblem> problems, string field, string value, int maxLength = MaxFieldLength)
    {
        // Null is tested first so Length is never read on null. With the default limit, a
        // 21-character batch or a single character outside the set fails.
        if (value is null || value.Length == 0 || value.Length > maxLength || !value.All(Gs1Checks.IsCset82))
        {
            problems.Add(new ProfileProblem(field, $"The value has 1 to {maxLength} characters of the GS1 character set 82 (letters, digits and !\"%&'()*+,-./:;<=>?_), not '{value}'."));
        }
    }
}

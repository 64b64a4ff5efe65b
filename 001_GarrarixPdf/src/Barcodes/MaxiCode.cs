using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A two-dimensional parcel label symbol: 33 rows of 30 hexagonal modules, alternate rows offset by half a module,
/// around a bullseye finder.
/// </summary>
/// <remarks>
/// The data goes through five code sets with shift and latch characters between them, and gets Reed-Solomon check
/// characters over GF(64) with the field polynomial x⁶ + x + 1: ten for the primary message, and for the secondary
/// message two interleaved blocks of twenty or twenty-eight.
/// </remarks>
internal sealed class MaxiCode
{
    /// <summary>The quiet zone around the symbol.</summary>
    public const int QuietZone = 1;

    /// <summary>The face of a hexagon, in millimetres.</summary>
    public const double ModuleMillimetres = 0.88;

    /// <summary>The distance between rows of hexagon centres, in module widths.</summary>
    public const double RowPitch = 0.8661;

    /// <summary>The distance from a hexagon's centre to its top and bottom corners, in module widths.</summary>
    public const double HexagonRadius = 0.5774;

    /// <summary>The width of the symbol, in module widths.</summary>
    public const double Width = 30.5;

    /// <summary>The height of the symbol, in module widths.</summary>
    public const double Height = 28.87;

    /// <summary>
    /// Control codes are negative so they never clash with the character values 0 to 255 that are
    /// keys in Values.
    /// </summary>
    internal const int Eci = -1, Pad = -2, Ns = -3, La = -4, Lb = -5, Sa = -6, Sb = -7, Sc = -8, Sd = -9, Se = -10,
        Sa2 = -11, Sa3 = -12, Lkc = -13, Lkd = -14, Lke = -15, Pd2 = -16, Pd3 = -17;
    /// <summary>
    /// Indexes into CodeSets and Values.
    /// </summary>
    internal const int A = 0, B = 1, C = 2, D = 3, E = 4;

    private MaxiCode(int mode, ModuleMatrix modules, int[] codewords)
    {
        Mode = mode;
        Modules = modules;
        Codewords = codewords;
    }

    /// <summary>The mode, 2 to 6.</summary>
    public int Mode { get; }

    /// <summary>True where a module is dark.</summary>
    public ModuleMatrix Modules { get; }

    /// <summary>The primary message and its check characters, then the secondary message and its.</summary>
    public int[] Codewords { get; }

    /// <summary>Where the centre of a module is, with odd rows set half a module to the right.</summary>
    internal static (double X, double Y) Centre(int column, int row)
        => (column + 0.5 + (row % 2 == 1 ? 0.5 : 0), HexagonRadius + row * RowPitch);

    /// <summary>True where a point, taken from a hexagon's centre, lies on or inside the hexagon.</summary>
    internal static bool InsideHexagon(double dx, double dy)
    {
        dx = Math.Abs(dx);
        dy = Math.Abs(dy);
        // 0.47 is half the hexagon's width and 0.54 its top corner. The slanted edges fall to 0.27
        // at dx = 0.47, matching Corners.
        return dx <= 0.47 && dy <= 0.54 - dx * 0.27 / 0.47;
    }

    /// <summary>True where a point lies on one of the bullseye's dark rings.</summary>
    internal static bool OnRing(double x, double y)
    {
        // Distances are in module widths, and both edges of a ring count as dark.
        var distance = Math.Sqrt((x - BullseyeCentre.X) * (x - BullseyeCentre.X) + (y - BullseyeCentre.Y) * (y - BullseyeCentre.Y));
        foreach (var (inner, outer) in Rings)
        {
            if (distance >= inner && distance <= outer)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This is the centre of the module at column 14, row 16: x = 14 + 0.5, y = 0.5774 + 16 ×
    /// 0.8661 = 14.435.
    /// </summary>
    public static readonly (double X, double Y) BullseyeCentre = (14.5, 14.435);

    // The bullseye's dark rings, as distances from its centre.
    public static readonly (double Inner, double Outer)[] Rings = [(0.5774, 1.3359), (2.1058, 2.8644), (3.6229, 4.3814)];

    /// <summary>
    /// Module indexes are row × 30 + column, as Build reads them.
    /// </summary>
    private static readonly int[] FixedDark = [28, 29, 280, 281, 311, 457, 488, 500, 530, 670, 700, 677, 707];
    /// <summary>
    /// One module index per bit of the 144 codewords, at entry c × 6 + bit, in the same row × 30 +
    /// column numbering.
    /// </summary>
    internal static readonly short[] ModuleOfBit = ParseNumbers("469 529 286 316 347 346 673 672 703 702 647 676 283 282 313 312 370 610 618 379 378 409 408 439 705 704 559 589 588 619 458 518 640 701 675 674 285 284 315 314 310 340 531 289 288 319 349 348 456 486 517 516 471 470 369 368 399 398 429 428 549 548 579 578 609 608 649 648 679 678 709 708 639 638 669 668 699 698 279 278 309 308 339 338 381 380 411 410 441 440 561 560 591 590 621 620 547 546 577 576 607 606 367 366 397 396 427 426 291 290 321 320 351 350 651 650 681 680 711 710 1 0 31 30 61 60 3 2 33 32 63 62 5 4 35 34 65 64 7 6 37 36 67 66 9 8 39 38 69 68 11 10 41 40 71 70 13 12 43 42 73 72 15 14 45 44 75 74 17 16 47 46 77 76 19 18 49 48 79 78 21 20 51 50 81 80 23 22 53 52 83 82 25 24 55 54 85 84 27 26 57 56 87 86 117 116 147 146 177 176 115 114 145 144 175 174 113 112 143 142 173 172 111 110 141 140 171 170 109 108 139 138 169 168 107 106 137 136 167 166 105 104 135 134 165 164 103 102 133 132 163 162 101 100 131 130 161 160 99 98 129 128 159 158 97 96 127 126 157 156 95 94 125 124 155 154 93 92 123 122 153 152 91 90 121 120 151 150 181 180 211 210 241 240 183 182 213 212 243 242 185 184 215 214 245 244 187 186 217 216 247 246 189 188 219 218 249 248 191 190 221 220 251 250 193 192 223 222 253 252 195 194 225 224 255 254 197 196 227 226 257 256 199 198 229 228 259 258 201 200 231 230 261 260 203 202 233 232 263 262 205 204 235 234 265 264 207 206 237 236 267 266 297 296 327 326 357 356 295 294 325 324 355 354 293 292 323 322 353 352 277 276 307 306 337 336 275 274 305 304 335 334 273 272 303 302 333 332 271 270 301 300 331 330 361 360 391 390 421 420 363 362 393 392 423 422 365 364 395 394 425 424 383 382 413 412 443 442 385 384 415 414 445 444 387 386 417 416 447 446 477 476 507 506 537 536 475 474 505 504 535 534 473 472 503 502 533 532 455 454 485 484 515 514 453 452 483 482 513 512 451 450 481 480 511 510 541 540 571 570 601 600 543 542 573 572 603 602 545 544 575 574 605 604 563 562 593 592 623 622 565 564 595 594 625 624 567 566 597 596 627 626 657 656 687 686 717 716 655 654 685 684 715 714 653 652 683 682 713 712 637 636 667 666 697 696 635 634 665 664 695 694 633 632 663 662 693 692 631 630 661 660 691 690 721 720 751 750 781 780 723 722 753 752 783 782 725 724 755 754 785 784 727 726 757 756 787 786 729 728 759 758 789 788 731 730 761 760 791 790 733 732 763 762 793 792 735 734 765 764 795 794 737 736 767 766 797 796 739 738 769 768 799 798 741 740 771 770 801 800 743 742 773 772 803 802 745 744 775 774 805 804 747 746 777 776 807 806 837 836 867 866 897 896 835 834 865 864 895 894 833 832 863 862 893 892 831 830 861 860 891 890 829 828 859 858 889 888 827 826 857 856 887 886 825 824 855 854 885 884 823 822 853 852 883 882 821 820 851 850 881 880 819 818 849 848 879 878 817 816 847 846 877 876 815 814 845 844 875 874 813 812 843 842 873 872 811 810 841 840 871 870 901 900 931 930 961 960 903 902 933 932 963 962 905 904 935 934 965 964 907 906 937 936 967 966 909 908 939 938 969 968 911 910 941 940 971 970 913 912 943 942 973 972 915 914 945 944 975 974 917 916 947 946 977 976 919 918 949 948 979 978 921 920 951 950 981 980 923 922 953 952 983 982 925 924 955 954 985 984 927 926 957 956 987 986 58 89 88 118 149 148 178 209 208 238 269 268 298 329 328 358 389 388 418 449 448 478 509 508 538 569 568 598 629 628 658 689 688 718 749 748 778 809 808 838 869 868 898 929 928 958 989 988");

    /// <summary>
    /// Static fields initialise in text order, so CodeSets must stay above Values, which inverts
    /// it.
    /// </summary>
    internal static readonly int[][] CodeSets = BuildCodeSets();
    internal static readonly Dictionary<int, int>[] Values = CodeSets.Select(Invert).ToArray();
    /// <summary>
    /// This must come before Log, because BuildLog writes into this array while Log is initialised.
    /// </summary>
    private static readonly byte[] Exp = new byte[128];
    private static readonly byte[] Log = BuildLog();

    // The corners of a module's hexagon as drawn, taken from its centre.
    internal static readonly (double X, double Y)[] Corners =
        [(0, -0.54), (0.47, -0.27), (0.47, 0.27), (0, 0.54), (-0.47, 0.27), (-0.47, -0.27)];

    /// <summary>Builds a mode 4, 5 or 6 symbol from text.</summary>
    public static MaxiCode Encode(string text, MaxiCodeMode mode = MaxiCodeMode.Standard)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "A MaxiCode symbol without a carrier message has mode 4, 5 or 6.");
        }

        // The first word holds the mode, and the message follows it.
        var capacity = mode == MaxiCodeMode.EnhancedErrorCorrection ? 77 : 93;
        // EncodeText pads to exactly the capacity, so the copy fills every slot after the mode
        // word.
        var words = EncodeText(Message(text), capacity, nameof(text));
        var codewords = new int[mode == MaxiCodeMode.EnhancedErrorCorrection ? 78 : 94];
        codewords[0] = (int)mode;
        words.CopyTo(codewords, 1);
        // The first ten words are the primary message. The secondary gets 84 words in modes 4 and
        // 6 or 68 in mode 5, and its length sets its check count in Build.
        return Build((int)mode, codewords[..10], codewords[10..]);
    }

    /// <summary>
    /// Builds a mode 2 or 3 symbol, whose primary message says where the parcel is going: a postal code, a country and
    /// a class of service. Mode 2's postal code is up to nine digits, and mode 3's up to six characters, capital letters
    /// among them.
    /// </summary>
    public static MaxiCode EncodeCarrier(string postalCode, int countryCode, int serviceClass, string data)
    {
        ArgumentNullException.ThrowIfNull(postalCode);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegative(countryCode);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(countryCode, 999);
        ArgumentOutOfRangeException.ThrowIfNegative(serviceClass);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(serviceClass, 999);
        if (postalCode.Length == 0)
        {
            throw new ArgumentException("A MaxiCode carrier message needs a postal code.", nameof(postalCode));
        }
        // Ten or more digits fall to mode 3 and then fail its six-character limit.
        var numeric = postalCode.Length <= 9 && postalCode.All(char.IsAsciiDigit);
        var mode = numeric ? 2 : 3;
        if (!numeric)
        {
            // The allowed characters are space, '"' to ':' and 'A' to 'Z', all of which set A
            // holds, so the lookup below never misses.
            if (postalCode.Length > 6 || postalCode.Any(c => c != ' ' && (c is < '"' or > ':') && c is < 'A' or > 'Z'))
            {
                throw new ArgumentException("A MaxiCode postal code is up to 9 digits, or up to 6 capital letters, digits, space and \"#$%&'()*+,-./:.", nameof(postalCode));
            }
        }

        // The sixty bits of the primary message: the mode, the postal code, the country and the service class.
        var head = new char[60];
        // The mode takes head bits 2 to 5, which become the low four bits of the first codeword.
        Put(head, 2, mode, 4);
        char[] carrier;
        if (numeric)
        {
            // A United States postal code that is five digits is filled to nine with four zeroes after it, so it can be
            // told from postal code plus four.
            var digits = countryCode == 840 && postalCode.Length == 5 ? postalCode + "0000" : postalCode;
            // The length field keeps leading zeros: "01234" is length 5, value 1234. Nine digits
            // stay below 2^30 = 1,073,741,824.
            Put(carrier = new char[36], 0, digits.Length, 6);
            Put(carrier, 6, int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture), 30);
        }
        else
        {
            // Otherwise every character is six bits, padded on the right with spaces to six.
            var padded = postalCode.PadRight(6);
            carrier = new char[36];
            for (var i = 0; i < 6; i++)
            {
                Put(carrier, i * 6, Values[0][padded[i]], 6);
            }
        }

        // Ten bits each for the country and the service class.
        var country = new char[10];
        // Ten bits hold up to 1023, so 999 always fits.
        Put(country, 0, countryCode, 10);
        var service = new char[10];
        Put(service, 0, serviceClass, 10);

        // Together these copies write each of the sixty head bits exactly once. The fields are
        // split and placed out of order, so moving any range changes the symbol.
        Copy(carrier, 0, 4, head, 38);
        Copy(carrier, 4, 6, head, 30);
        Copy(carrier, 10, 6, head, 24);
        Copy(carrier, 16, 6, head, 18);
        Copy(carrier, 22, 6, head, 12);
        Copy(carrier, 28, 6, head, 6);
        Copy(carrier, 34, 2, head, 0);
        Copy(country, 0, 2, head, 52);
        Copy(country, 2, 6, head, 42);
        Copy(country, 8, 2, head, 36);
        Copy(service, 0, 6, head, 54);
        Copy(service, 6, 4, head, 48);

        var primary = new int[10];
        for (var i = 0; i < 60; i++)
        {
            // Six bits to a codeword, the most significant first.
            primary[i / 6] += (head[i] - '0') << 5 - i % 6;
        }

        // Carrier symbols always have the 84-word secondary message, so Build gives them 20 check
        // characters per block.
        var rest = new int[84];
        EncodeText(Message(data), 84, nameof(data)).CopyTo(rest, 0);
        return Build(mode, primary, rest);
    }

    /// <summary>
    /// Builds the symbol from the primary and secondary messages: adds their check characters, then sets the modules
    /// of every bit that is one and the modules that are always dark.
    /// </summary>
    private static MaxiCode Build(int mode, int[] primary, int[] secondary)
    {
        // The secondary message's check characters come in two blocks, over its even and its odd codewords.
        var ring = secondary.Length == 84 ? 20 : 28;
        // Even-indexed codewords form one block and odd ones the other. 84 words make two blocks
        // of 42, and 68 make two of 34.
        var teeth = ReedSolomon(secondary.Where((_, i) => i % 2 == 0).ToArray(), ring);
        var over = ReedSolomon(secondary.Where((_, i) => i % 2 == 1).ToArray(), ring);
        var codewords = new List<int>(144);
        codewords.AddRange(primary);
        codewords.AddRange(ReedSolomon(primary, 10));
        codewords.AddRange(secondary);
        // Check characters are interleaved, even block first. Either way the total is 144: 10 + 10
        // + 84 + 40, or 10 + 10 + 68 + 56.
        for (var i = 0; i < ring; i++)
        {
            codewords.Add(teeth[i]);
            codewords.Add(over[i]);
        }

        var modules = new ModuleMatrix(30, 33);
        for (var c = 0; c < 144; c++)
        {
            for (var bit = 0; bit < 6; bit++)
            {
                // Most significant bit first: (codewords[c] >> (5 - bit)) & 1.
                if ((codewords[c] >> 5 - bit & 1) == 0)
                {
                    continue;
                }
                var module = ModuleOfBit[c * 6 + bit];
                modules[module % 30, module / 30] = true;
            }
        }

        // The orientation modules that are always dark.
        foreach (var module in FixedDark)
        {
            modules[module % 30, module / 30] = true;
        }

        return new MaxiCode(mode, modules, codewords.ToArray());
    }

    /// <summary>
    /// Text whose characters are all 0 to 255 goes character by character. Anything else becomes
    /// the Eci marker followed by the UTF-8 bytes.
    /// </summary>
    private static int[] Message(string text) => text.All(c => c <= 255)
        ? text.Select(c => (int)c).ToArray()
        : [Eci, .. System.Text.Encoding.UTF8.GetBytes(text).Select(b => (int)b)];

    // A message is walked left to right, each character taken in the current set where the set holds it, and
    // otherwise reached by a shift or a latch to the set that holds it. The rest is filled with pad characters.
    private static int[] EncodeText(int[] message, int capacity, string parameter)
    {
        var codewords = new List<int>(capacity);
        var current = A;
        var i = 0;
        while (i < message.Length)
        {
            var character = message[i];
            if (character == Eci)
            {
                // Eci is value 27 in every set, so this lookup never misses. The marker only comes
                // first, while the set is still A.
                codewords.Add(Values[current][Eci]);
                codewords.Add(26);
                i++;
            }
            else if (DigitRun(message, i) >= 9)
            {
                // Nine digits go as the NS character and thirty bits in five codewords.
                codewords.Add(Values[current][Ns]);
                // Ns is 31 in every set. Nine digits are at most 999,999,999, below 2^30, so five
                // six-bit groups, most significant first, hold them; "000000063" gives 0, 0, 0, 0,
                // 63.
                var value = int.Parse(new string([.. message.Skip(i).Take(9).Select(d => (char)d)]), NumberStyles.None, CultureInfo.InvariantCulture);
                for (var group = 4; group >= 0; group--)
                {
                    codewords.Add(value >> 6 * group & 63);
                }
                i += 9;
            }
            else if (Values[current].TryGetValue(character, out var here))
            {
                codewords.Add(here);
                i++;
            }
            else
            {
                // Find the set the character is in, and how many characters in a row that set holds.
                var target = Enumerable.Range(0, CodeSets.Length).First(set => Values[set].ContainsKey(character));
                // The run is at least one, since this character is in target and not in current.
                var run = Run(message, i, target, current);
                if (current is A or B && target is A or B)
                {
                    if (current is A)
                    {
                        if (run >= 2)
                        {
                            // A latch consumes no character; the next pass takes the character in
                            // the new set.
                            codewords.Add(Values[A][Lb]);
                            current = B;
                        }
                        else
                        {
                            codewords.Add(Values[A][Sb]);
                            codewords.Add(Values[B][character]);
                            i++;
                        }
                    }
                    else if (run >= 4)
                    {
                        // Four or more go to A by a latch.
                        codewords.Add(Values[B][La]);
                        current = A;
                    }
                    else
                    {
                        // Fewer are shifted, up to three at once.
                        codewords.Add(Values[B][run switch { 1 => Sa, 2 => Sa2, _ => Sa3 }]);
                        // Run counts only characters set A holds, so each shifted lookup succeeds.
                        for (var n = 0; n < run; n++)
                        {
                            codewords.Add(Values[A][message[i++]]);
                        }
                    }
                }
                else if (target is C or D or E)
                {
                    // Two shifts to the same set lock it; one shift takes a single character.
                    var originator = target switch { C => Sc, D => Sd, _ => Se };
                    if (run >= 2)
                    {
                        // 60, 61 and 62 are the shifts to C, D and E in A and B, and sit at the
                        // same values in C, D and E, so 60 + target - 2 works from any current
                        // set.
                        codewords.Add(60 + target - 2);
                        codewords.Add(60 + target - 2);
                        current = target;
                    }
                    else
                    {
                        codewords.Add(Values[current][originator]);
                        codewords.Add(Values[target][character]);
                        i++;
                    }
                }
                else
                {
                    // 58 is the latch to A in C, D and E, and 63 is the latch to B in every set.
                    codewords.Add(target == A ? 58 : 63);
                    current = target;
                }
            }
        }

        // A message that ends in set C, D or E latches back to A where there is room.
        if (current is C or D or E && codewords.Count < capacity)
        {
            // With no room left, the message ends in the current set.
            codewords.Add(58);
            current = A;
        }

        // This is checked after the closing latch, which is only added when there is room, so the
        // latch never pushes a fitting message over.
        if (codewords.Count > capacity)
        {
            throw new ArgumentException($"The data does not fit in a MaxiCode symbol: it needs {codewords.Count} codewords, and this mode holds {capacity}.", parameter);
        }
        while (codewords.Count < capacity)
        {
            // 33 is the pad character in A and B, and 28 is the pad in E.
            codewords.Add(current == E ? 28 : 33);
        }

        return codewords.ToArray();
    }

    // The number of digits in a row from start.
    private static int DigitRun(int[] text, int start)
    {
        var run = 0;
        // Only ASCII digits count; negative control codes end the run.
        while (start + run < text.Length && text[start + run] is >= '0' and <= '9')
        {
            run++;
        }
        return run;
    }

    // How many characters in a row from start the target set holds and the current one does not, at least one.
    private static int Run(int[] text, int start, int target, int current)
    {
        var run = 0;
        // Negative controls such as Eci stop the run, and so does a run of nine digits, which the
        // NS branch takes instead.
        while (start + run < text.Length && text[start + run] >= 0 && Values[target].ContainsKey(text[start + run])
            && !Values[current].ContainsKey(text[start + run]) && DigitRun(text, start + run) < 9)
        {
            run++;
        }
        return Math.Max(run, 1);
    }

    /// <summary>
    /// The Reed-Solomon check characters over GF(64) for the data: the remainder of its division by the generator
    /// polynomial whose roots are the first <paramref name="count"/> powers of the primitive element.
    /// </summary>
    private static int[] ReedSolomon(int[] data, int count)
    {
        var generator = new int[count + 1];
        generator[0] = 1;
        for (var factor = 1; factor <= count; factor++)
        {
            // Each step multiplies by (x + α^factor). generator[i] is the coefficient of x^i, and
            // the leading coefficient stays 1.
            generator[factor] = generator[factor - 1];
            var root = Exp[factor];
            for (var degree = factor - 1; degree >= 1; degree--)
            {
                generator[degree] = Multiply(generator[degree], root) ^ generator[degree - 1];
            }
            generator[0] = Multiply(generator[0], root);
        }

        // Long division, one codeword at a time.
        var check = new int[count];
        foreach (var codeword in data)
        {
            // Addition in GF(64) is XOR. check[0] is the highest-degree remainder term, and the
            // result keeps that order.
            var shifted = codeword ^ check[0];
            for (var i = 0; i < count - 1; i++)
            {
                check[i] = check[i + 1] ^ Multiply(generator[count - 1 - i], shifted);
            }
            check[count - 1] = Multiply(generator[0], shifted);
        }
        return check;
    }

    /// <summary>
    /// Log of 0 is undefined, hence the zero test. The sum of two logs is at most 124 and is taken
    /// modulo 63.
    /// </summary>
    private static int Multiply(int a, int b) => a == 0 || b == 0 ? 0 : Exp[(Log[a] + Log[b]) % 63];

    private static byte[] BuildLog()
    {
        var logs = new byte[64];
        var value = 1;
        for (var power = 0; power < 63; power++)
        {
            Exp[power] = (byte)value;
            logs[value] = (byte)power;
            value <<= 1;
            if (value >= 64)
            {
                // 0b1000011 is x⁶ + x + 1, so a product that reaches x⁶ is reduced back into six
                // bits.
                value ^= 0b1000011;
            }
        }
        for (var power = 63; power < 128; power++)
        {
            // Exp repeats after 63 powers, so any index up to 127 reads a valid power.
            Exp[power] = Exp[power - 63];
        }
        return logs;
    }

    private static void Put(char[] bits, int start, int value, int length)
    {
        for (var i = 0; i < length; i++)
        {
            // Most significant bit first. Bits above length are dropped, so value must stay below
            // 2^length.
            bits[start + i] = (char)('0' + (value >> length - 1 - i & 1));
        }
    }

    private static void Copy(char[] source, int from, int length, char[] target, int to)
        => Array.Copy(source, from, target, to, length);

    private static short[] ParseNumbers(string text)
        => text.Split(' ').Select(n => short.Parse(n, CultureInfo.InvariantCulture)).ToArray();

    private static Dictionary<int, int> Invert(int[] set)
    {
        var values = new Dictionary<int, int>();
        // Walking down from 63 lets the lowest value win where a set holds a character twice.
        for (var value = 63; value >= 0; value--)
        {
            values[set[value]] = value;
        }
        return values;
    }

    /// <summary>
    /// The five code sets, A to E: for each symbol character value from 0 to 63, the character it stands for or the
    /// control code it is.
    /// </summary>
    private static int[][] BuildCodeSets()
    {
        var a = new int[64];
        var b = new int[64];
        var c = new int[64];
        var d = new int[64];
        var e = new int[64];

        // A holds the capital letters, B the small ones.
        a[0] = 13;
        b[0] = 96;
        for (var row = 1; row <= 26; row++)
        {
            a[row] = 65 + row - 1;
            b[row] = 97 + row - 1;
        }

        for (var row = 0; row <= 26; row++)
        {
            c[row] = 192 + row;
            d[row] = 224 + row;
            e[row] = row;
        }

        foreach (var set in new[] { a, b, c, d, e })
        {
            // Eci (27) and Ns (31) have the same value in every set, so EncodeText can look them
            // up in whichever set is current.
            set[27] = -1;
            set[31] = -3;
        }
        foreach (var set in new[] { a, b, c, d })
        {
            // In A to D these values stand for themselves.
            set[28] = 28;
            set[29] = 29;
            set[30] = 30;
        }
        e[28] = Pad;
        e[29] = Pd2;
        e[30] = 27;

        // Each Fill must write exactly values 32 to 63; one item too many throws while the type
        // initialises.
        Fill(a, 32, " ", Pad, "\"#$%&'()*+,-./0123456789:", Sb, Sc, Sd, Se, Lb);
        Fill(b, 32, "{", Pad, "}~", 127, ";<=>?[", '\\', "]^_ ,./:@!|", Pd2, Sa2, Sa3, Pd3, Sa, Sc, Sd, Se, La);
        Fill(c, 32, 219, 220, 221, 222, 223, 170, 172, 177, 178, 179, 181, 185, 186, 188, 189, 190,
            128, 129, 130, 131, 132, 133, 134, 135, 136, 137, La, ' ', Lkc, Sd, Se, Lb);
        Fill(d, 32, 251, 252, 253, 254, 255, 161, 168, 171, 175, 176, 180, 183, 184, 187, 191,
            138, 139, 140, 141, 142, 143, 144, 145, 146, 147, 148, La, ' ', Sc, Lkd, Se, Lb);
        Fill(e, 32, 28, 29, 30, 31, 159, 160, 162, 163, 164, 165, 166, 167, 169, 173, 174, 182,
            149, 150, 151, 152, 153, 154, 155, 156, 157, 158, La, ' ', Sc, Sd, Lke, Lb);
        return [a, b, c, d, e];
    }

    private static void Fill(int[] set, int start, params object[] items)
    {
        var at = start;
        foreach (var item in items)
        {
            if (item is string text)
            {
                foreach (var character in text)
                {
                    set[at++] = character;
                }
            }
            else
            {
                // Casting a boxed char straight to int throws InvalidCastException, so chars are
                // matched first.
                set[at++] = item is char character ? character : (int)item;
            }
        }
    }
}

/// <summary>The mode a symbol without a carrier message is coded in.</summary>
public enum MaxiCodeMode
{
    /// <summary>Mode 4: the standard error correction.</summary>
    Standard = 4,

    /// <summary>Mode 5: the enhanced error correction.</summary>
    EnhancedErrorCorrection,

    /// <summary>Mode 6: the standard error correction as well.</summary>
    Usps,
}

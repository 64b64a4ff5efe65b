using System.Runtime.InteropServices;

namespace Garrarix.Pdf.Text;

/// <summary>The paragraph-level algorithm of Unicode® Standard Annex #9: the explicit levels of
/// rules 1 to 8, the isolating run sequences of BD13, and on those runs the rules W1 to W7,
/// N0 to N2 and I1/I2. Bracket pairs are resolved with canonical equivalence, as rule N0
/// requires.</summary>
sealed class BidiParagraph
{
    /// <summary>
    /// BD16: the stack of opening brackets holds at most 63 entries, and the bracket search of a
    /// sequence stops at the opening bracket that would be the 64th.
    /// </summary>
    const int MaxBracketStack = 63;

    readonly int[] _codePoints;

    /// <summary>
    /// The classes as the character data gives them, set only in the constructor, so X9 removal,
    /// isolate matching and P2/P3 always see the originals.
    /// </summary>
    readonly BidiClass[] _initial;

    // The classes of the algorithm: the explicit embedding characters are BN there as well.
    readonly BidiClass[] _types;

    /// <summary>
    /// First the explicit levels of X1 to X8; ResolveSequence then overwrites them with the levels
    /// of I1/I2.
    /// </summary>
    readonly byte[] _levels;

    // the isolate initiators and their matching PDIs (rule BD9), -1 where unmatched
    readonly int[] _matchingPdi;

    /// <summary>
    /// The reverse of _matchingPdi: for a matched PDI, the index of its initiator.
    /// </summary>
    readonly int[] _matchingInitiator;

    // the direction after HL1: a paragraph level supplied by the caller wins over rule P2/P3
    readonly TextDirection _direction;

    readonly int _length;

    byte _paragraphLevel;

    // the X5a-X5c levels of every character, used by rules L1, N1 and N2 as rule X9 requires
    byte[] _explicitLevels = [];

    public BidiParagraph (ReadOnlySpan<int> codePoints, TextDirection direction)
    {
        _length = codePoints.Length;
        // ToArray copies, so the paragraph keeps no reference to the caller's span.
        _codePoints = codePoints.ToArray();
        _initial = new BidiClass[_length];
        for (var i = 0; i < _length; i++)
            _initial[i] = UnicodeProperties.GetBidiClass(_codePoints[i]);
        // Starts equal to _initial and takes the override classes of X6, so the two arrays differ
        // only where an override applies.
        _types = (BidiClass[])_initial.Clone();
        _levels = new byte[_length];
        _matchingPdi = new int[_length];
        _matchingInitiator = new int[_length];
        _direction = direction;
    }

    /// <summary>Resolves the levels of the paragraph and returns its paragraph level.</summary>
    public int Resolve (Span<byte> output)
    {
        // The isolate pairs must be known before P2/P3 and X5c can skip what an isolate encloses.
        FindMatchingIsolates();
        _paragraphLevel = _direction switch
        {
            TextDirection.LeftToRight => 0,
            TextDirection.RightToLeft => 1,
            _ => (byte)FirstStrongLevel(0, _length, fallback: 0),
        };
        ExplicitLevels();
        // ResolveSequence overwrites _levels sequence by sequence, but later sequences still need
        // the explicit levels of their neighbours for sos and eos, so a copy is taken here.
        _explicitLevels = (byte[])_levels.Clone();
        foreach (var sequence in IsolatingRunSequences())
            ResolveSequence(sequence);

        for (var i = 0; i < _length; i++)
            output[i] = IsRemoved(i) ? (i > 0 ? output[i - 1] : _paragraphLevel) : _levels[i];
        return _paragraphLevel;
    }

    /// <summary>X9: the explicit embedding and override characters, the PDFs and the BNs take
    /// on no level of their own.</summary>
    bool IsRemoved (int i) => _initial[i] is BidiClass.BN or >= BidiClass.LRE and <= BidiClass.PDF;

    /// <summary>
    /// Relies on LRI, RLI and FSI being adjacent in BidiClass, as IsRemoved and IsNeutral rely on
    /// their own ranges; reordering the enum changes all three.
    /// </summary>
    static bool IsIsolateInitiator (BidiClass type) => type is >= BidiClass.LRI and <= BidiClass.FSI;

    /// <summary>
    /// BD9: each PDI closes the nearest open initiator; a PDI with none open stays unmatched, and a
    /// paragraph separator leaves every open initiator unmatched.
    /// </summary>
    void FindMatchingIsolates ()
    {
        Array.Fill(_matchingPdi, -1);
        Array.Fill(_matchingInitiator, -1);
        var stack = new Stack<int>();
        for (var i = 0; i < _length; i++)
        {
            var type = _initial[i];
            if (IsIsolateInitiator(type))
                stack.Push(i);
            else if (type == BidiClass.PDI)
            {
                if (stack.Count > 0)
                {
                    var initiator = stack.Pop();
                    _matchingPdi[initiator] = i;
                    _matchingInitiator[i] = initiator;
                }
            }
            else if (type == BidiClass.B)
                stack.Clear();
        }
    }

    // P2/P3, shared by rule X5c: the L/R of the first strong character, skipping
    // what an isolate encloses whole; without a strong character the fallback applies
    int FirstStrongLevel (int start, int end, int fallback)
    {
        for (var i = start; i < end; i++)
        {
            switch (_initial[i])
            {
                case BidiClass.L: return 0;
                case BidiClass.R or BidiClass.AL: return 1;
                case BidiClass.LRI or BidiClass.RLI or BidiClass.FSI:
                    // Jumping to the matching PDI lets the loop increment step past it. An
                    // initiator without one encloses the rest of the paragraph, so no strong
                    // character remains.
                    if (_matchingPdi[i] >= 0)
                        i = _matchingPdi[i];
                    else
                        return fallback;
                    break;
                case BidiClass.B: return fallback;
            }
        }
        return fallback;
    }

    /// <summary>Rules X1 to X8, with the overflow counters of rule X1.</summary>
    void ExplicitLevels ()
    {
        // Rule X1 sets the depth at 125. Each push raises the level by at least one, so the stack
        // holds the paragraph entry plus at most 125 pushed ones.
        const int MaxDepth = 125;
        const int stackSize = MaxDepth + 2;

        var levelStack = new byte[stackSize];
        var overrideStack = new BidiClass[stackSize];
        var isolateStack = new bool[stackSize];

        var stackTop = 0;
        levelStack[0] = _paragraphLevel;
        overrideStack[0] = BidiClass.ON;

        var overflowIsolates = 0;
        var overflowEmbeddings = 0;
        var validIsolates = 0;

        for (var i = 0; i < _length; i++)
        {
            switch (_initial[i])
            {
                case BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO:
                {
                    var next = NextLevel(levelStack[stackTop], rtl: _initial[i] is BidiClass.RLE or BidiClass.RLO);
                    // A push is valid only under the depth limit with no earlier overflow; an
                    // embedding past the limit is counted only while no isolate has overflowed.
                    if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                    {
                        stackTop++;
                        levelStack[stackTop] = next;
                        overrideStack[stackTop] = _initial[i] switch
                        {
                            BidiClass.LRO => BidiClass.L,
                            BidiClass.RLO => BidiClass.R,
                            _ => BidiClass.ON,
                        };
                        isolateStack[stackTop] = false;
                    }
                    else if (overflowIsolates == 0)
                        overflowEmbeddings++;
                    _levels[i] = levelStack[stackTop]; // X9
                    break;
                }
                case BidiClass.RLI or BidiClass.LRI or BidiClass.FSI:
                {
                    // The initiator takes the level outside its isolate, so it is set before the
                    // push.
                    _levels[i] = levelStack[stackTop]; // X5a/X5b
                    if (overrideStack[stackTop] != BidiClass.ON)
                        _types[i] = overrideStack[stackTop]; // X6a
                    // An unmatched FSI looks for its direction up to the end of the paragraph;
                    // without a strong character it is left to right.
                    var end = _matchingPdi[i] < 0 ? _length : _matchingPdi[i];
                    var rtl = _initial[i] == BidiClass.RLI
                        || _initial[i] == BidiClass.FSI && FirstStrongLevel(i + 1, end, fallback: 0) == 1; // P2/P3
                    var next = NextLevel(levelStack[stackTop], rtl);
                    if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                    {
                        // Counts the isolates actually pushed, so that a PDI pops only when one of
                        // them is open.
                        validIsolates++;
                        stackTop++;
                        levelStack[stackTop] = next;
                        overrideStack[stackTop] = BidiClass.ON;
                        isolateStack[stackTop] = true;
                    }
                    else
                        overflowIsolates++;
                    break;
                }
                case BidiClass.PDI:
                {
                    // The PDI of an overflowed isolate only takes back its count; otherwise a PDI
                    // with a valid isolate open pops every embedding above that isolate and then
                    // the isolate entry.
                    if (overflowIsolates > 0)
                        overflowIsolates--;
                    else if (validIsolates > 0)
                    {
                        // Embeddings that overflowed inside the isolate end with it.
                        overflowEmbeddings = 0;
                        while (!isolateStack[stackTop]) // X6a
                            stackTop--;
                        stackTop--; // X6a
                        validIsolates--;
                    }
                    // After the pop the PDI has the same level as its initiator.
                    _levels[i] = levelStack[stackTop]; // X6a
                    if (overrideStack[stackTop] != BidiClass.ON)
                        _types[i] = overrideStack[stackTop];
                    break;
                }
                case BidiClass.PDF:
                {
                    // A PDF inside an overflowed isolate does nothing. One matching an overflowed
                    // embedding only takes back the count. Otherwise it pops an embedding, never
                    // an isolate entry or the base entry.
                    if (overflowIsolates == 0)
                    {
                        if (overflowEmbeddings > 0)
                            overflowEmbeddings--;
                        else if (!isolateStack[stackTop] && stackTop >= 1)
                            stackTop--; // X7
                    }
                    _levels[i] = levelStack[stackTop]; // X7
                    break;
                }
                case BidiClass.B:
                    _levels[i] = _paragraphLevel; // X8
                    break;
                case BidiClass.BN:
                    _levels[i] = levelStack[stackTop];
                    break;
                default:
                    _levels[i] = levelStack[stackTop];
                    if (overrideStack[stackTop] != BidiClass.ON)
                        _types[i] = overrideStack[stackTop]; // X6
                    break;
            }
        }
    }

    // X2 to X5: the least odd or least even level above the current one
    static byte NextLevel (byte level, bool rtl) => (byte)(rtl ? (level + 1) | 1 : (level + 2) & ~1);

    /// <summary>Rule BD13: the isolating run sequences of the explicit levels, in the order the
    /// sequences are seen in.</summary>
    List<int[]> IsolatingRunSequences ()
    {
        // A run is a maximal stretch of kept characters at one level: a removed character between
        // two characters of the same level does not split it.
        var runs = new List<(int First, int Last, List<int> Indices)>();
        var byInitial = new Dictionary<int, int>();
        List<int>? current = null;
        var level = -1;
        for (var i = 0; i < _length; i++)
        {
            if (IsRemoved(i))
                continue; // X9: out of the run sequences
            if (current is null || _levels[i] != level)
            {
                current = [];
                level = _levels[i];
                // Keyed by the first index of a run, so that a matched PDI finds the run it
                // starts.
                byInitial[i] = runs.Count;
                runs.Add((i, i, current));
            }
            current.Add(i);
            runs[^1] = (runs[^1].First, i, current);
        }

        var sequences = new List<int[]>();
        foreach (var run in runs)
        {
            // a run that starts at an isolating PDI matching an initiator in some other run is
            // not the start of a sequence: the one that runs into it is
            var first = run.Indices[0];
            if (_initial[first] == BidiClass.PDI && _matchingInitiator[first] >= 0 && EndsRun(runs, _matchingInitiator[first]))
                continue;

            var sequence = new List<int>(run.Indices);
            var last = run.Indices[^1];
            // Follows initiator to matching PDI for as long as each joined run again ends in a
            // matched initiator; a PDI that starts no run ends the chain.
            while (IsIsolateInitiator(_initial[last]) && _matchingPdi[last] >= 0 && byInitial.TryGetValue(_matchingPdi[last], out var next))
            {
                sequence.AddRange(runs[next].Indices);
                last = runs[next].Indices[^1];
            }
            sequences.Add([.. sequence]);
        }
        return sequences;
    }

    static bool EndsRun (List<(int First, int Last, List<int> Indices)> runs, int index)
    {
        foreach (var run in runs)
            if (run.Last == index) return true;
        return false;
    }

    /// <summary>Rules W1 to N2 and I1/I2: the weak, bracket and neutral resolution of one
    /// sequence.</summary>
    void ResolveSequence (int[] sequence)
    {
        // By BD13 every character of a sequence has the same level.
        var level = _levels[sequence[0]];

        // X10: sos and eos compare this sequence with the one on either side of it
        var previous = PreviousKept(sequence[0]);
        // sos is the direction of the higher of the two levels: a sequence at level 2 after one at
        // level 1 gives max 2, so L.
        var sos = Direction(Math.Max(level, previous < 0 ? _paragraphLevel : _explicitLevels[previous]));
        var last = sequence[^1];
        // When the sequence ends at an isolate initiator, what follows lies inside the isolate, so
        // eos compares with the paragraph level.
        var next = IsIsolateInitiator(_initial[last]) ? _paragraphLevel : (NextKept(last) is var n && n >= 0 ? _explicitLevels[n] : _paragraphLevel);
        var eos = Direction(Math.Max(level, next));

        // The rules work on a copy in sequence order, so a sequence that spans an isolate is
        // contiguous for them.
        var types = new BidiClass[sequence.Length];
        for (var i = 0; i < sequence.Length; i++)
            types[i] = _types[sequence[i]];

        // The order matters: N0 reads the classes left by W1 to W7, and N1/N2 see the brackets N0
        // has set.
        Weak(types, sos);
        Brackets(sequence, types, sos, level);
        Neutral(types, sos, eos, level);

        for (var i = 0; i < sequence.Length; i++)
        {
            var index = sequence[i];
            // At level 0, R goes to 1 and EN or AN to 2; at level 1, L, EN and AN go to 2.
            _levels[index] = (level & 1) == 0
                ? types[i] switch { BidiClass.R => (byte)(level + 1), BidiClass.EN or BidiClass.AN => (byte)(level + 2), _ => level } // I1
                : types[i] is BidiClass.L or BidiClass.EN or BidiClass.AN ? (byte)(level + 1) : level; // I2
        }
    }

    int PreviousKept (int i)
    {
        for (i--; i >= 0; i--)
            if (!IsRemoved(i)) return i;
        return -1;
    }

    int NextKept (int i)
    {
        for (i++; i < _length; i++)
            if (!IsRemoved(i)) return i;
        return -1;
    }

    static BidiClass Direction (int level) => (level & 1) == 0 ? BidiClass.L : BidiClass.R;

    // W1 to W7
    static void Weak (BidiClass[] types, BidiClass sos)
    {
        var n = types.Length;
        for (var i = 0; i < n; i++)
        {
            // types[i - 1] is already resolved, so a run of NSMs all take the class of the
            // character before the run.
            if (types[i] != BidiClass.NSM) continue;
            // W1: an NSM after an isolate initiator or a PDI takes ON, one after anything
            // else takes the class of that character
            types[i] = i == 0
                ? sos
                : types[i - 1] is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI
                    ? BidiClass.ON
                    : types[i - 1];
        }
        // W2 and W3 share one pass: strong keeps AL after W3 rewrites it to R, so a later EN still
        // sees AL.
        var strong = sos; // W2
        for (var i = 0; i < n; i++)
        {
            switch (types[i])
            {
                case BidiClass.L or BidiClass.R:
                    strong = types[i];
                    break;
                case BidiClass.AL:
                    strong = BidiClass.AL;
                    types[i] = BidiClass.R; // W3
                    break;
                case BidiClass.EN when strong == BidiClass.AL:
                    types[i] = BidiClass.AN; // W2
                    break;
            }
        }
        // The first and last positions lack a neighbour on one side, so W4 never applies to them.
        for (var i = 1; i < n - 1; i++) // W4
        {
            if (types[i] == BidiClass.ES && types[i - 1] == BidiClass.EN && types[i + 1] == BidiClass.EN)
                types[i] = BidiClass.EN;
            else if (types[i] == BidiClass.CS && types[i - 1] == BidiClass.EN && types[i + 1] == BidiClass.EN)
                types[i] = BidiClass.EN;
            else if (types[i] == BidiClass.CS && types[i - 1] == BidiClass.AN && types[i + 1] == BidiClass.AN)
                types[i] = BidiClass.AN;
        }
        // A whole run of ET becomes EN when an EN touches it on either side: ET ET EN gives EN EN
        // EN. The i-- leaves i at the run's last ET for the loop increment.
        for (var i = 0; i < n; i++) // W5
        {
            if (types[i] != BidiClass.ET) continue;
            var start = i;
            while (i < n && types[i] is BidiClass.ET) i++;
            if ((start > 0 && types[start - 1] == BidiClass.EN) || (i < n && types[i] == BidiClass.EN))
                types.AsSpan(start, i - start).Fill(BidiClass.EN);
            i--;
        }
        for (var i = 0; i < n; i++) // W6: the remaining separators and terminators are ON
        {
            if (types[i] is BidiClass.ES or BidiClass.ET or BidiClass.CS)
                types[i] = BidiClass.ON;
        }
        // W3 has already turned every AL into R, so only L and R set the context here.
        strong = sos; // W7
        for (var i = 0; i < n; i++)
        {
            switch (types[i])
            {
                case BidiClass.L or BidiClass.R:
                    strong = types[i];
                    break;
                case BidiClass.EN:
                    if (strong == BidiClass.L) types[i] = BidiClass.L;
                    break;
            }
        }
    }

    // N0
    void Brackets (int[] sequence, BidiClass[] types, BidiClass sos, int level)
    {
        var pairs = new List<(int Open, int Close)>();
        var stack = new List<(int Canonical, int Position)>(); // in document order
        for (var i = 0; i < sequence.Length; i++)
        {
            // Only characters still ON after the weak rules can pair, which leaves out brackets
            // under an override.
            if (types[i] != BidiClass.ON) continue;
            var (paired, opening) = UnicodeProperties.GetBracket(_codePoints[sequence[i]]);
            if (paired < 0) continue;
            if (opening)
            {
                if (stack.Count == MaxBracketStack) break; // BD16
                // The canonical form of the expected closing bracket is stored, so a closing
                // bracket matches by its own canonical form.
                stack.Add((Canonical(paired), i));
                continue;
            }
            var canonical = Canonical(_codePoints[sequence[i]]);
            // The search goes down from the top; a match drops the openings above it, which stay
            // unpaired.
            for (var s = stack.Count - 1; s >= 0; s--)
            {
                if (stack[s].Canonical != canonical) continue;
                pairs.Add((stack[s].Position, i));
                stack.RemoveRange(s, stack.Count - s);
                break;
            }
        }
        if (pairs.Count == 0)
            return;
        // Pairs are found in order of their closing bracket, but N0 takes them in order of their
        // opening bracket, so an outer pair is resolved before the pairs inside it.
        pairs.Sort(static (x, y) => x.Open.CompareTo(y.Open));

        var embedding = Direction(level);
        foreach (var (open, close) in pairs)
        {
            // N0 b: a strong type inside the pair that matches the embedding direction
            var found = BidiClass.ON;
            // Through Strong, EN and AN count as R here.
            for (var i = open + 1; i < close; i++)
            {
                var strong = Strong(types[i]);
                if (strong == embedding) { found = embedding; break; }
                if (strong != BidiClass.ON) found = strong; // the opposite one
            }

            // d: without a strong type inside, the brackets stay neutral
            if (found == BidiClass.ON)
                continue;

            // c: the opposite direction inside the pair holds only where the context before
            // the pair has it too
            var resolved = embedding;
            if (found != embedding)
            {
                var previous = sos;
                // The look back sees brackets already set by earlier pairs; with no strong type
                // before the pair, sos applies.
                for (var i = open - 1; i >= 0; i--)
                {
                    var strong = Strong(types[i]);
                    if (strong != BidiClass.ON) { previous = strong; break; }
                }
                resolved = previous == found ? found : embedding;
            }
            SetBracket(sequence, types, open, resolved);
            SetBracket(sequence, types, close, resolved);
        }
    }

    /// <summary>
    /// NSMs after a bracket take its new type. _initial is read because W1 has already changed
    /// their class in types.
    /// </summary>
    void SetBracket (int[] sequence, BidiClass[] types, int k, BidiClass type)
    {
        types[k] = type;
        for (var i = k + 1; i < sequence.Length && _initial[sequence[i]] == BidiClass.NSM; i++)
            types[i] = type;
    }

    /// <summary>
    /// N0 compares brackets under canonical equivalence, so both sides of a comparison go through
    /// this mapping.
    /// </summary>
    static int Canonical (int codePoint) => codePoint switch
    {
        0x2329 => 0x3008, // a deprecated pair of angle brackets is its canonical equivalent
        0x232A => 0x3009,
        _ => codePoint,
    };

    static BidiClass Strong (BidiClass type) => type switch
    {
        BidiClass.L => BidiClass.L,
        BidiClass.R or BidiClass.AL or BidiClass.EN or BidiClass.AN => BidiClass.R,
        _ => BidiClass.ON,
    };

    // N1 and N2
    static void Neutral (BidiClass[] types, BidiClass sos, BidiClass eos, int level)
    {
        // A run of neutrals and isolate marks resolves as a whole: R ON ON AN gives R R R AN, and
        // L WS R at level 0 gives L L R.
        var n = types.Length;
        var embedding = Direction(level);
        for (var i = 0; i < n; i++)
        {
            if (!IsNeutral(types[i])) continue;
            var start = i;
            while (i < n && IsNeutral(types[i])) i++;

            // the strong neighbours of the run, with the numbers counted as R
            var before = start == 0 ? sos : Strong(types[start - 1]);
            var after = i == n ? eos : Strong(types[i]);
            var resolved = before == after && before != BidiClass.ON
                ? before // N1
                : embedding; // N2
            types.AsSpan(start, i - start).Fill(resolved);
            // Leaves i at the run's last neutral for the loop increment.
            i--;
        }
    }

    static bool IsNeutral (BidiClass type) => type is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON
        || type is >= BidiClass.LRI and <= BidiClass.PDI;
}

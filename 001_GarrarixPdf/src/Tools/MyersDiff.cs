namespace Garrarix.Pdf.Tools;

/// <summary>
/// Comparison result with zero-based positions and grouped regions.
/// DeleteCount and InsertCount describe the replaced span, not individual
/// intra-line edits.
/// </summary>
readonly record struct DiffHunk(int OldStart, int DeleteCount, int NewStart, int InsertCount);

/// <summary>
/// Linear Myers comparison over precomputed stable identifiers.
/// Common ends are trimmed before searching.
/// </summary>
static class MyersDiff
{
  /// <summary>
  /// Largest edit distance searched with a full trace in hybrid mode.
  /// </summary>
  internal const int TraceLimit = 256;

  /// <summary>
  /// Hybrid runs the trace search first and uses Linear only when maxEdits exceeds TraceLimit.
  /// </summary>
  enum Strategy { Hybrid, Trace, Linear }

  /// <summary>
  /// Default exact mode: full trace through its memory limit, then linear
  /// space only if a larger explicitly requested edit distance remains.
  /// </summary>
  public static List<DiffHunk> Diff(ReadOnlySpan<int> a,
    ReadOnlySpan<int> b, int maxEdits)
    => Diff(a, b, maxEdits, Strategy.Hybrid);

  /// <summary>
  /// Full Myers frontier traversal. Allocation and comparison work are
  /// O((N+M)D), where D is the edit distance.
  /// </summary>
  internal static List<DiffHunk> DiffWithTrace(ReadOnlySpan<int> a,
    ReadOnlySpan<int> b, int maxEdits) => Diff(a, b, maxEdits, Strategy.Trace);
  internal static List<DiffHunk> DiffLinear(ReadOnlySpan<int> a,
    ReadOnlySpan<int> b, int maxEdits) => Diff(a, b, maxEdits, Strategy.Linear);

  static List<DiffHunk> Diff(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
    int maxEdits, Strategy strategy)
  {
    var hunks = new List<DiffHunk>();
    var (head, tail) = Trim(a, b);
    // With a [1,2,3] and b [1,3], head and tail are both 1, leaving [2] and [], which yields the
    // hunk (1,1,1,0).
    a = a[head..^tail]; b = b[head..^tail];
    if (a.IsEmpty && b.IsEmpty) return hunks;

    // When one side is empty, the single replacement hunk below is already exact.
    var solved = a.Length > 0 && b.Length > 0;
    if (solved)
    {
      // The hybrid keeps exact small traces and only resolves larger explicit
      // thresholds after the complete frontier walk has stopped early.
      solved = strategy switch
      {
        Strategy.Trace => TryEditScript(a, b, maxEdits, head, hunks),
        Strategy.Linear => TryLinear(a, b, maxEdits, head, hunks),
        _ => TryEditScript(a, b, Math.Min(maxEdits, TraceLimit), head, hunks) ||
          (maxEdits > TraceLimit &&
            TryLinear(a, b, maxEdits, head, hunks))
      };
    }
    if (!solved)
    {
      // One hunk covering the whole trimmed span is what callers get when the distance exceeds
      // maxEdits.
      hunks.Clear();
      hunks.Add(new(head, a.Length, head, b.Length));
    }
    return hunks;
  }

  /// <summary>
  /// Unchanged ends necessarily belong to every shortest edit script.
  /// They are removed for efficiency.
  /// </summary>
  static (int Head, int Tail) Trim(ReadOnlySpan<int> a, ReadOnlySpan<int> b)
  {
    // Tail is capped at each length minus head, so the suffix never overlaps the prefix when one
    // sequence contains the other.
    var head = a.CommonPrefixLength(b);
    var tail = 0;
    while (tail < a.Length - head && tail < b.Length - head &&
      a[^(tail+1)] == b[^(tail+1)]) tail++;
    return (head, tail);
  }

  /// <summary>
  /// Myers's forward edit script recurrence with a trace copied per distance.
  /// Each distance keeps only its active diagonals, so O((N+M)D) time
  /// also has O(D^2) extra memory.
  /// </summary>
  static bool TryEditScript(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
    int maxEdits, int offset, List<DiffHunk> hunks)
  {
    var endIndex = a.Length;
    var endValue = b.Length;
    // A negative maxEdits searches distance 0 only, which fails for the trimmed inputs Diff
    // passes.
    var maximum = Math.Min(endIndex + endValue, Math.Max(0, maxEdits));
    // Indexed by diagonal+maximum. The extra slot lets distance 0 read diagonal +1 (holding 0)
    // even when maximum is 0.
    var values = new int[2*maximum + 2];
    var trace = new List<int[]>();
    var edits = -1;
    for (var distance = 0; distance <= maximum && edits < 0; distance++)
    {
      for (var diagonal = -distance; diagonal <= distance; diagonal += 2)
      {
        int index;
        // Moves down (an insertion) from diagonal+1 at the lower edge or when that neighbour
        // reached further. Otherwise it moves right (a deletion) from diagonal-1.
        if (diagonal == -distance ||
          diagonal != distance && values[diagonal-1+maximum] <
            values[diagonal+1+maximum])
          index = values[diagonal+1+maximum];
        else
          index = values[diagonal-1+maximum]+1;
        var value = index - diagonal;
        while (index < endIndex && value < endValue &&
          a[index] == b[value]) { index++; value++; }
        values[diagonal+maximum] = index;
        if (index >= endIndex && value >= endValue)
        {
          edits = distance;
          break;
        }
      }
      // The row for distance d holds diagonals -d..d, so diagonal k sits at k+d; the backtrack
      // reads this layout.
      trace.Add(values.AsSpan(maximum-distance, 2*distance+1).ToArray());
    }
    if (edits < 0) return false;

    var reversed = new List<(int OldIndex, int NewIndex, bool Insert)>(edits);
    int currentIndex = endIndex, currentValue = endValue;
    // Each parent is the snake end on the previous distance. The edit starts there, deleting
    // a[parentIndex] or inserting b[parentValue].
    for (var distance = edits; distance > 0; distance--)
    {
      var previous = trace[distance-1];
      int At(int diagonal) => previous[diagonal+(distance-1)];
      var diagonal = currentIndex - currentValue;
      // This must repeat the forward choice exactly, or the path would leave the traced diagonals.
      var insert = diagonal == -distance ||
        diagonal != distance && At(diagonal-1) < At(diagonal+1);
      var parentDiagonal = insert ? diagonal+1 : diagonal-1;
      var parentIndex = At(parentDiagonal);
      var parentValue = parentIndex - parentDiagonal;
      reversed.Add((parentIndex, parentValue, insert));
      currentIndex = parentIndex; currentValue = parentValue;
    }
    // Edits must reach Add in increasing order, because only the last hunk is checked for merging.
    reversed.Reverse();
    foreach (var (old, @new, insert) in reversed)
      Add(hunks, offset+old, insert ? 0 : 1, offset+@new, insert ? 1 : 0);
    return true;
  }

  /// <summary>
  /// Myers's middle-snake search keeps forward and reverse frontiers rather
  /// than trace rows. Its recursive subproblems have linear total storage.
  /// </summary>
  static bool TryLinear(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
    int maxEdits, int offset, List<DiffHunk> hunks)
  {
    // Each frontier covers about half the edit distance, so D/2+1 steps suffice.
    var search = new LinearSearch(Math.Min((a.Length+b.Length)/2+1,
      Math.Max(0, maxEdits)/2+1));
    if (!search.TryMiddleSnake(a, b, maxEdits, out var snake)) return false;
    search.Emit(a, b, offset, offset, snake, hunks);
    return true;
  }

  static void Add(List<DiffHunk> hunks, int oldIndex, int deleted,
    int newIndex, int inserted)
  {
    if (deleted == 0 && inserted == 0) return;
    // An edit that continues the previous hunk in both sequences extends it.
    if (hunks.Count > 0)
    {
      var previous = hunks[^1];
      // A deletion (2,1,2,0) followed by an insertion at old 3, new 2 becomes the replacement
      // (2,1,2,1).
      if (previous.OldStart+previous.DeleteCount == oldIndex &&
        previous.NewStart+previous.InsertCount == newIndex)
      {
        hunks[^1] = previous with
        {
          DeleteCount = previous.DeleteCount+deleted,
          InsertCount = previous.InsertCount+inserted
        };
        return;
      }
    }
    hunks.Add(new(oldIndex, deleted, newIndex, inserted));
  }

  /// <summary>
  /// Edit marks the point before one deletion or insertion. Next is the point after it and after
  /// any common run that follows, which needs no hunk.
  /// </summary>
  readonly record struct Snake(int EditX, int EditY, bool Insert,
    int NextX, int NextY);

  /// <summary>
  /// Forward and reverse frontier arrays for the middle-snake search,
  /// reused by the recursive subproblems.
  /// </summary>
  sealed class LinearSearch
  {
    readonly int _offset;
    readonly int[] _forward;
    readonly int[] _backward;
    public LinearSearch(int steps)
    {
      // The offset leaves room for diagonals -steps-1 and steps+1, which are read as neighbours of
      // the outermost diagonals.
      _offset = steps+1;
      _forward = new int[2*steps+3];
      _backward = new int[2*steps+3];
    }

    /// <summary>Descend around the original middle edit and its snake.</summary>
    public void Emit(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
      int oldOffset, int newOffset, Snake snake, List<DiffHunk> hunks)
    {
      Solve(a[..snake.EditX], b[..snake.EditY], oldOffset, newOffset, hunks);
      MyersDiff.Add(hunks, oldOffset+snake.EditX, snake.Insert ? 0 : 1,
        newOffset+snake.EditY, snake.Insert ? 1 : 0);
      Solve(a[snake.NextX..], b[snake.NextY..], oldOffset+snake.NextX,
        newOffset+snake.NextY, hunks);
    }

    /// <summary>
    /// Search toward the middle from both ends. An odd delta checks
    /// for forward-reverse endpoint overlap after each forward step.
    /// An even delta checks overlap after each reverse step instead, matching
    /// Myers's D parity condition.
    /// </summary>
    public bool TryMiddleSnake(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
      int maxEdits, out Snake snake)
    {
      var n = a.Length;
      var m = b.Length;
      var delta = n - m;
      var oddDelta = (delta & 1) != 0;
      var center = _offset;
      var forward = _forward;
      var backward = _backward;
      // Seeds diagonal 1 so the first step, taking the lower-edge branch, starts at x 0 on
      // diagonal 0.
      forward[center+1] = 0;
      backward[center+1] = 0;
      // The second condition keeps center+diagonal-1 inside the arrays when they were sized below
      // the full distance.
      for (var d = 0;
        d <= (n + m + 1) / 2 && center-d-1 >= 0; d++)
      {
        // Forward step d meeting reverse step d-1 makes a path of 2d-1 edits.
        if (2*d-1 > maxEdits) break;
        for (var diagonal = -d; diagonal <= d; diagonal += 2)
        {
          bool decrement = diagonal == -d || diagonal != d &&
            forward[center+diagonal-1] < forward[center+diagonal+1];
          var previousX = decrement ? forward[center+diagonal+1] :
            forward[center+diagonal-1];
          var previousY = previousX - (decrement ? diagonal+1 : diagonal-1);
          var x = decrement ? previousX : previousX + 1;
          var y = x - diagonal;
          while (x < n && y < m && a[x] == b[y])
          {
            x++;
            y++;
          }
          forward[center+diagonal] = x;
          // Forward diagonal k lines up with reverse diagonal delta-k in the flipped coordinates.
          var reverseDiagonal = delta - diagonal;
          // Overlap means forward progress and reverse progress from the end together span all of
          // a.
          if (oddDelta && d > 0 && reverseDiagonal >= -(d-1) &&
            reverseDiagonal <= d-1 &&
            x + backward[center+reverseDiagonal] >= n)
          {
            snake = new(previousX, previousY, decrement, x, y);
            return true;
          }
        }
        // Reverse step d meeting forward step d makes a path of 2d edits.
        if (2*d > maxEdits) break;
        for (var diagonal = -d; diagonal <= d; diagonal += 2)
        {
          bool decrement = diagonal == -d || diagonal != d &&
            backward[center+diagonal-1] < backward[center+diagonal+1];
          var previousX = decrement ? backward[center+diagonal+1] :
            backward[center+diagonal-1];
          var x = decrement ? previousX : previousX + 1;
          var y = x - diagonal;
          var previousEditX = x;
          var previousEditY = y;
          // Reverse coordinates count from the ends of a and b.
          while (x < n && y < m && a[n-1-x] == b[m-1-y])
          {
            x++;
            y++;
          }
          backward[center+diagonal] = x;
          var forwardDiagonal = delta - diagonal;
          if (!oddDelta && d > 0 && forwardDiagonal >= -d && forwardDiagonal <= d &&
            x + forward[center+forwardDiagonal] >= n)
          {
            // Converts the reverse point before its run to forward coordinates. The reverse edit
            // consumed b[editY] when decrement, otherwise a[editX].
            var editX = n - previousEditX;
            var editY = m - previousEditY;
            snake = new(editX, editY, decrement,
              decrement ? editX : editX+1,
              decrement ? editY+1 : editY);
            return true;
          }
        }
      }
      snake = default;
      return false;
    }

    /// <summary>
    /// Myers's divide step; an unbounded search that still fails is
    /// treated as an invalid state.
    /// </summary>
    void Solve(ReadOnlySpan<int> a, ReadOnlySpan<int> b,
      int oldOffset, int newOffset, List<DiffHunk> hunks)
    {
      // Subproblems are trimmed again so snake runs inside each half do not become hunks.
      var (head, tail) = Trim(a, b);
      a = a[head..^tail]; b = b[head..^tail];
      oldOffset += head;
      newOffset += head;
      // With one side empty, the rest is a plain insertion or deletion.
      if (a.IsEmpty || b.IsEmpty)
      {
        Add(hunks, oldOffset, a.Length, newOffset, b.Length);
      }
      else if (TryMiddleSnake(a, b, int.MaxValue, out var snake))
      {
        Emit(a, b, oldOffset, newOffset, snake, hunks);
      }
      else
        throw new InvalidOperationException("The diff search ran out of room.");
    }
  }
}

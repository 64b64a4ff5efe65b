namespace Garrarix.Pdf.Signatures;

/// <summary>A shared allowance on how much of a document may be validated.</summary>
/// <remarks>
/// <para>Validation reads more than the saver ever wrote. The saver emits one revision holding
/// a handful of objects; a hostile writer need not. A file that chains many revisions through
/// its cross-reference sections, or that walks a page tree of millions of entries, can
/// multiply the work a check does by the size of its input.</para>
/// <para>The budget lets that cost be bounded once, for everything. A validator that keeps one
/// across the whole report can answer "the validation was capped" instead of exhausting memory
/// or time on a file nobody chose in order to burn cycles — while the normal case, a signature
/// over the document as it is, spends almost nothing of it.</para>
/// </remarks>
internal sealed class ValidationBudget
{
    /// <summary>
    /// Both limits count distinct work: revisions by their identifier, objects as a running total;
    /// a refused request records nothing but the Exceeded flag.
    /// </summary>
    private readonly int _maxRevisions;
    private readonly long _maxObjects;
    private readonly HashSet<long> _revisions;
    private long _objects;

    public ValidationBudget(int maxRevisions, long maxObjects)
    {
        _maxRevisions = maxRevisions;
        _maxObjects = maxObjects;
        _revisions = new HashSet<long>();
    }

    /// <summary>A budget with no limit — for a caller that trusts its input.</summary>
    public static ValidationBudget Unlimited => new(int.MaxValue, long.MaxValue);

    /// <summary>Whether a check was cut short by the limit rather than by finding all of it.</summary>
    public bool Exceeded { get; private set; }

    /// <summary>Allows a revision to be walked, once; a revision already counted is free.</summary>
    public bool AdmitRevision(long revision)
    {
        // A revision already admitted stays free even once the limit is reached, so walking the
        // same revision again never sets Exceeded.
        if (_revisions.Contains(revision))
        {
            return true;
        }

        if (_revisions.Count >= _maxRevisions)
        {
            Exceeded = true;
            return false;
        }

        _revisions.Add(revision);
        return true;
    }

    /// <summary>Allows a number of objects to be parsed.</summary>
    public bool AdmitObjects(long count)
    {
        // Written as a subtraction so that Unlimited, with long.MaxValue, cannot overflow the way
        // _objects + count could.
        if (count > _maxObjects - _objects)
        {
            Exceeded = true;
            return false;
        }

        _objects += count;
        return true;
    }
}

/*
 * Indexes an object stream and parses its objects on demand. Load rejects a missing /N or /First,
 * decodes the stream, and reads header pairs of object number and relative offset into parallel
 * arrays. Get parses one object at /First plus its offset. The index it is given is only a hint:
 * if the number there differs, a lookup by number finds the object and a repair is recorded.
 * TryGetBody wraps Get in the context's Speculate scope and turns a parse exception into false.
 */
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.FileStructure;

/// <summary>The objects of one object stream: a decoded copy, with each object parsed on demand.</summary>
internal sealed class ObjectStreamIndex
{
    private readonly int[] _numbers;
    private readonly int[] _offsets;
    private readonly int _first;
    private readonly int _dataLength;
    private readonly ObjectParser _parser;
    private readonly long _sourceOffset;
    /// <summary>
    /// Built the first time an index hint misses, then reused.
    /// </summary>
    private Dictionary<int, int>? _indexByNumber;

    private ObjectStreamIndex(int[] numbers, int[] offsets, int first, int dataLength, ObjectParser parser, long sourceOffset)
    {
        _numbers = numbers;
        _offsets = offsets;
        _first = first;
        _dataLength = dataLength;
        _parser = parser;
        _sourceOffset = sourceOffset;
    }

    public int Count => _numbers.Length;

    public static ObjectStreamIndex Load(PdfStream stream, ParseContext context, IPdfObjectResolver resolver)
    {
        var sourceOffset = stream.SourceOffset;
        var dictionary = stream.Dictionary;
        // A missing /N or /First becomes -1, which the check below rejects.
        var count = dictionary.TryGetInteger(PdfName.N, out var n) ? n : -1;
        var first = dictionary.TryGetInteger(PdfName.First, out var f) ? f : -1;
        if (count < 0 || first < 0)
        {
            throw new PdfParseException("Object stream lacks a valid /N or /First.", PdfErrorCode.InvalidObjectStream, sourceOffset);
        }

        // Checked before the stream is decoded, so an oversized declaration costs no decoding.
        if (count > context.Limits.MaxObjects)
        {
            throw new PdfLimitExceededException($"An object stream declares more than {context.Limits.MaxObjects} objects.", "MaxObjects", context.Limits.MaxObjects, sourceOffset);
        }

        var data = stream.ReadDecoded();
        // /First equal to the data length passes: the header fills all of the data.
        if (first > data.Length)
        {
            throw new PdfParseException("Object stream /First points past its data.", PdfErrorCode.InvalidObjectStream, sourceOffset);
        }

        // A declared count that the header cannot hold is repaired down to what it can.
        if (count > first / 4 + 1)
        {
            context.Repair(PdfErrorCode.InvalidObjectStream, $"Object stream /N {count} does not fit in /First {first}.", sourceOffset);
            // With /First 20, an /N of 100 becomes 6. The capped count also bounds the list
            // capacities allocated below.
            count = first / 4 + 1;
        }

        var numbers = new List<int>((int)count);
        var offsets = new List<int>((int)count);
        // The lexer sees only the first /First bytes, so header tokens never run into object
        // bodies.
        var lexer = new PdfLexer(data.AsSpan(0, (int)first));
        for (var index = 0; index < count; index++)
        {
            // A pair that stops early or is out of range ends the header. Pairs read so far are
            // kept, so Count can be below /N.
            if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue is < 0 or > int.MaxValue)
            {
                context.Repair(PdfErrorCode.InvalidObjectStream, $"Object stream header ends after {index} of {count} objects.", sourceOffset);
                break;
            }

            var number = (int)lexer.IntegerValue;
            if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue is < 0 or > int.MaxValue)
            {
                context.Repair(PdfErrorCode.InvalidObjectStream, $"Object stream header ends after {index} of {count} objects.", sourceOffset);
                break;
            }

            numbers.Add(number);
            // Offsets are relative to /First, not to the start of the decoded data.
            offsets.Add((int)lexer.IntegerValue);
        }

        // A negative source offset is passed to the parser as 0.
        var parser = new ObjectParser(data, context, resolver, sourceOffset >= 0 ? sourceOffset : 0);
        return new ObjectStreamIndex(numbers.ToArray(), offsets.ToArray(), (int)first, data.Length, parser, sourceOffset);
    }

    /// <summary>
    /// Yields objects in header order, pairing each number with the index Get expects.
    /// </summary>
    public IEnumerable<(int Number, int Index)> Objects()
    {
        for (var i = 0; i < _numbers.Length; i++)
        {
            yield return (_numbers[i], i);
        }
    }

    private Dictionary<int, int> IndexByNumber()
    {
        if (_indexByNumber is not null)
        {
            return _indexByNumber;
        }

        var map = new Dictionary<int, int>(_numbers.Length);
        for (var i = 0; i < _numbers.Length; i++)
        {
            // If a number is listed twice, TryAdd keeps its first index.
            map.TryAdd(_numbers[i], i);
        }

        return _indexByNumber = map;
    }

    /// <summary>The decoded data; every object this index materialises points into it.</summary>
    public ReadOnlyMemory<byte> Data => _parser.Data;

    /// <summary>Parses the object that the header lists at index <paramref name="index"/>.</summary>
    public PdfObject? Get(int number, int index) => Get(number, index, out _);

    /// <summary>Parses the object and reports the exact bytes it was read from.</summary>
    public PdfObject? Get(int number, int index, out ReadOnlyMemory<byte> body)
    {
        // Stays empty on every path that returns null.
        body = ReadOnlyMemory<byte>.Empty;
        var i = index;
        // The uint casts make a negative index fail the range test as well.
        if ((uint)i >= (uint)_numbers.Length || _numbers[i] != number)
        {
            if (!IndexByNumber().TryGetValue(number, out i))
            {
                // A number absent from the header returns null without recording a repair.
                return null;
            }

            _parser.Context.Repair(PdfErrorCode.InvalidObjectStream, $"Object {number} is at index {i} of its object stream, not {index}.", _sourceOffset);
        }

        // Long arithmetic keeps /First plus an offset, each up to int.MaxValue, from overflowing.
        var position = _first + (long)_offsets[i];
        if (position >= _dataLength)
        {
            _parser.Context.Repair(PdfErrorCode.InvalidObjectStream, $"Object {number} lies outside its object stream.", _sourceOffset);
            return null;
        }

        // The body starts at the value's first token, after any leading whitespace.
        var start = ObjectParser.SkipWhitespace(_parser.Data.Span, (int)position);
        var lexer = new PdfLexer(_parser.Data.Span, (int)position);
        var value = _parser.ParseValue(ref lexer);
        // Math.Min keeps the slice length from going negative if the lexer stops before the
        // skipped whitespace ends.
        var s = Math.Min(start, lexer.Position);
        body = _parser.Data.Slice(s, lexer.Position - s);
        return value;
    }

    /// <summary>Reports an object's exact bytes, or <c>false</c> when it does not parse.</summary>
    public bool TryGetBody(int number, int index, out ReadOnlyMemory<byte> body)
    {
        using var silent = _parser.Context.Speculate();
        try
        {
            // Also false when Get returns null, for example for an unknown number or an offset
            // past the data.
            return Get(number, index, out body) is not null;
        }
        catch (PdfParseException)
        {
            // A value that will not parse says nothing about what those bytes are bounded by.
            body = ReadOnlyMemory<byte>.Empty;
            return false;
        }
    }
}

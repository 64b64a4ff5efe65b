using System.Buffers;

using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Edits a form XObject's content stream so its artwork reads as artifacts to assistive technology rather than
/// as tagged content of its own.</summary>
internal static class MarkedContentStripper
{
    /// <summary>Returns a copy of <paramref name="content"/> in which each <c>BDC</c> whose property list carries an
    /// <c>/MCID</c> becomes a plain <c>BMC</c> with the same tag, an <c>EMC</c> with no open sequence to close is dropped,
    /// and sequences left open are closed at the end. With <paramref name="wrap"/>, the whole stream is enclosed in one
    /// <c>/Artifact BMC … EMC</c> sequence. Inline images are skipped over unread.</summary>
    public static byte[] Strip(ReadOnlySpan<byte> content, PdfDictionary resources, bool wrap)
    {
        // Sized for the input plus the few bytes the wrapper and closing EMCs add. The writer
        // grows if more is needed.
        var output = new ArrayBufferWriter<byte>(content.Length + 32);
        if (wrap) output.Write("/Artifact BMC\n"u8);
        var lexer = new PdfLexer(content);
        var copiedTo = 0; // first input byte not yet in the output
        var opStart = -1; // first byte of the operands for the operator being gathered (−1 while between ops)
        var depth = 0;    // inside a dictionary or array operand
        var propertyListStart = -1; // the inline property list of a BDC
        var propertyListEnd = -1;
        int tagStart = -1, tagLength = 0, propertyStart = -1, propertyLength = 0; // a BDC's two name operands
        var sequences = 0;                // BMC/BDC without their EMC (left over in the source), closed at the end
        while (true)
        {
            var kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput) break;
            // A keyword never starts an operand run, so an operator with no operands leaves
            // opStart at −1. The first token after the reset at the end of the last operator marks
            // where this operator's text begins.
            if (opStart < 0 && kind != PdfTokenKind.Keyword) opStart = lexer.TokenStart; // the first operand starts the operator's operands
            switch (kind)
            {
                case PdfTokenKind.Name:
                    if (depth == 0)
                    {
                        // The first name at the top level is the tag and the second is a named
                        // property list. For "/Span /P1 BDC" the tag is /Span and the property is
                        // /P1.
                        if (tagStart < 0) { tagStart = lexer.TokenStart; tagLength = lexer.TokenLength; }
                        else { propertyStart = lexer.TokenStart; propertyLength = lexer.TokenLength; }
                    }
                    break;
                case PdfTokenKind.DictionaryStart:
                    // Only the outermost dictionary records its start, so a nested dictionary
                    // inside a property list doesn't move it.
                    if (depth++ == 0) propertyListStart = lexer.TokenStart;
                    break;
                case PdfTokenKind.DictionaryEnd:
                    // The depth check keeps an unmatched ">>" from driving depth below zero.
                    if (depth > 0 && --depth == 0) propertyListEnd = lexer.TokenStart + lexer.TokenLength;
                    break;
                case PdfTokenKind.ArrayStart: depth++; break;
                case PdfTokenKind.ArrayEnd: depth = Math.Max(0, depth - 1); break;
                case PdfTokenKind.Keyword:
                    // Keywords inside a dictionary or array are operand values, not operators, so
                    // they must not end the operator being gathered.
                    if (depth != 0) break;
                    var op = lexer.TokenBytes;
                    var opEnd = lexer.TokenStart + lexer.TokenLength;
                    // The lexer comes back positioned past EI. The reset below then discards
                    // anything gathered before BI.
                    if (op.SequenceEqual("BI"u8)) SkipInlineImage(ref lexer);
                    else if (op.SequenceEqual("BDC"u8))
                    {
                        // Every BDC counts as open, rewritten or not, because the BMC that
                        // replaces it still needs its EMC.
                        sequences++;
                        // This replaces everything from the tag operand through the keyword, which
                        // drops the property list. For example, "/Span <</MCID 3>> BDC" becomes
                        // "/Span BMC".
                        if (tagStart >= 0 && opStart >= 0 && HasMcid(content, propertyListStart, propertyListEnd, propertyStart, propertyLength, resources))
                        { output.Write(content[copiedTo..opStart]); output.Write(content.Slice(tagStart, tagLength)); output.Write(" BMC"u8); copiedTo = opEnd; }
                    }
                    else if (op.SequenceEqual("BMC"u8)) sequences++;
                    else if (op.SequenceEqual("EMC"u8))
                    {
                        // An EMC with nothing open is cut out. The bytes before it are copied, and
                        // copiedTo skips past it.
                        if (sequences == 0) { output.Write(content[copiedTo..lexer.TokenStart]); copiedTo = opEnd; }
                        else sequences--;
                    }
                    // Runs after every top-level operator, so the next operator gathers only its
                    // own operands.
                    opStart = propertyListStart = propertyListEnd = tagStart = propertyStart = -1; depth = 0;
                    break;
            }
        }
        // The unclosed sequences are closed next, before the wrapper's EMC, so the artifact
        // sequence still encloses them and the nesting stays balanced.
        output.Write(content[copiedTo..]);
        while (sequences-- > 0) output.Write("\nEMC"u8);
        if (wrap) output.Write("\nEMC\n"u8);
        return output.WrittenSpan.ToArray();
    }

    /// <summary>Returns a copy of <paramref name="content"/> in which every painting operation (<c>Do</c>) on one of
    /// <paramref name="names"/> is wrapped in an <c>/Artifact BMC … EMC</c> sequence, so assistive technology skips the
    /// artwork. Draws already inside an artifact or an MCID-tagged sequence are left alone, as is everything else;
    /// <c>null</c> is returned when nothing was wrapped, so the caller keeps the shared copy.</summary>
    public static byte[]? WrapDraws(ReadOnlySpan<byte> content, PdfDictionary resources, IReadOnlySet<PdfName> names)
    {
        var output = new ArrayBufferWriter<byte>(content.Length + 32);
        var lexer = new PdfLexer(content);
        var copiedTo = 0; // first input byte not yet in the output
        var opStart = -1; // first byte of the operands for the operator being gathered (−1 while between ops)
        var depth = 0;    // inside a dictionary or array operand
        var propertyListStart = -1; // the inline property list of a BDC
        var propertyListEnd = -1;
        // goalStart follows the last top-level name, which for "/Fm1 Do" is the XObject name.
        int goalStart = -1, goalLength = 0, tagStart = -1, tagLength = 0, propertyStart = -1, propertyLength = 0; // a Do's name operand, and a BDC's two name operands
        // Each EMC pops one entry, so the kind recorded here decides which counter it decrements.
        var stack = new List<byte>(); // per open BMC/BDC: 1 for an artifact, 2 for an MCID-tagged one, 0 otherwise
        var ours = 0;                 // how many of the open sequences are artifacts
        var tagged = 0;               // how many are MCID-tagged ones (they make a form draw as already-marked)
        var wrapped = false;
        while (true)
        {
            var kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput) break;
            if (opStart < 0 && kind != PdfTokenKind.Keyword) opStart = lexer.TokenStart; // the first operand starts the operator's operands
            switch (kind)
            {
                case PdfTokenKind.Name:
                    if (depth == 0)
                    {
                        if (tagStart < 0) { tagStart = lexer.TokenStart; tagLength = lexer.TokenLength; }
                        else { propertyStart = lexer.TokenStart; propertyLength = lexer.TokenLength; }
                        goalStart = lexer.TokenStart; goalLength = lexer.TokenLength;
                    }
                    break;

                // Dictionary and array contents are operands, never operators: tracking them keeps a "Do" (or any keyword)
                // buried in one from consuming the operands gathered by then.
                case PdfTokenKind.DictionaryStart:
                    if (depth++ == 0) propertyListStart = lexer.TokenStart;
                    break;
                case PdfTokenKind.DictionaryEnd:
                    if (depth > 0 && --depth == 0) propertyListEnd = lexer.TokenStart + lexer.TokenLength;
                    break;
                case PdfTokenKind.ArrayStart: depth++; break;
                case PdfTokenKind.ArrayEnd: depth = Math.Max(0, depth - 1); break;
                case PdfTokenKind.Keyword:
                    if (depth != 0) break;
                    var op = lexer.TokenBytes;
                    var opEnd = lexer.TokenStart + lexer.TokenLength;
                    if (op.SequenceEqual("BI"u8)) SkipInlineImage(ref lexer);
                    else if (op.SequenceEqual("BDC"u8) || op.SequenceEqual("BMC"u8))
                    {
                        // The /Artifact tag is checked first, so an artifact BDC counts as an
                        // artifact even when its property list has an MCID.
                        if (tagStart >= 0 && content.Slice(tagStart, tagLength).SequenceEqual("/Artifact"u8)) stack.Add(1);
                        else if (op[1] == 'D' && tagStart >= 0 && HasMcid(content, propertyListStart, propertyListEnd, propertyStart, propertyLength, resources)) { stack.Add(2); tagged++; }
                        else stack.Add(0);
                        ours += stack[^1] == 1 ? 1 : 0;
                    }
                    else if (op.SequenceEqual("EMC"u8))
                    {
                        // An EMC with nothing open is ignored, so neither counter goes negative.
                        if (stack.Count > 0) { ours -= stack[^1] == 1 ? 1 : 0; tagged -= stack[^1] == 2 ? 1 : 0; stack.RemoveAt(stack.Count - 1); }
                    }
                    else if (op.SequenceEqual("Do"u8) && opStart >= 0 && goalStart >= 0 && ours == 0 && tagged == 0)
                    {
                        // Re-lexes the name token to get it as a PdfName for the set lookup.
                        var goal = new PdfLexer(content.Slice(goalStart, goalLength));
                        goal.Next();
                        if (names.Contains(goal.NameValue))
                        {
                            // "/Fm1 Do" becomes "/Artifact BMC /Fm1 Do EMC". The wrapper encloses
                            // the operands together with the Do.
                            output.Write(content[copiedTo..opStart]);             // everything up to the operands, as-is
                            output.Write("/Artifact BMC "u8);
                            output.Write(content[opStart..opEnd]);                // the operands and the Do itself
                            output.Write(" EMC"u8);
                            copiedTo = opEnd;
                            wrapped = true;
                        }
                    }
                    opStart = propertyListStart = propertyListEnd = goalStart = tagStart = propertyStart = -1; depth = 0;
                    break;
            }
        }
        // Checked before copying the tail, so an unchanged stream costs no copy.
        if (!wrapped) return null;
        output.Write(content[copiedTo..]);
        return output.WrittenSpan.ToArray();
    }

    /// <summary>Whether the property list of a <c>BDC</c> carries an <c>/MCID</c>: either inline in the operator's
    /// own dictionary, or by name against the stream's <c>/Resources /Properties</c> — false when that name isn't there.</summary>
    private static bool HasMcid(ReadOnlySpan<byte> content, int dictStart, int dictEnd, int propertyStart, int propertyLength, PdfDictionary resources)
    {
        // When the BDC has an inline dictionary, only that dictionary is consulted and any named
        // property is ignored. A dictionary with no recorded end is skipped.
        if (dictStart >= 0 && dictEnd > dictStart)
        {
            var lexer = new PdfLexer(content.Slice(dictStart, dictEnd - dictStart));
            var depth = 0;
            while (lexer.Next() is { } token && token != PdfTokenKind.EndOfInput)
            {
                switch (token)
                {
                    case PdfTokenKind.DictionaryStart or PdfTokenKind.ArrayStart: depth++; break;
                    case PdfTokenKind.DictionaryEnd or PdfTokenKind.ArrayEnd: depth--; break;
                    // Depth 1 is the property list's own level, so an /MCID inside a nested
                    // dictionary or array does not count.
                    case PdfTokenKind.Name when depth == 1 && lexer.TokenBytes.SequenceEqual("/MCID"u8): return true;
                }
            }
            return false;
        }
        if (propertyStart < 0) return false;
        var property = new PdfLexer(content.Slice(propertyStart, propertyLength));
        property.Next();
        // A null resources, a missing /Properties or an unknown name all give false through the
        // null checks and "== true".
        return resources?.GetDictionary(Properties)?.GetDictionary(property.NameValue)?.ContainsKey(Mcid) == true;
    }

    private static readonly PdfName Properties = PdfName.Of("Properties");
    private static readonly PdfName Mcid = PdfName.Of("MCID");

    /// <summary>Moves past an inline image — <c>BI</c> dictionary, <c>ID</c> data, <c>EI</c> — which the ordinary token walk
    /// would misread: its dictionary abbreviations (<c>/I</c>, <c>/CS</c>, …) come out as unrelated names, and the data is
    /// usually binary. The data ends at an <c>EI</c> with whitespace before it and whitespace, a delimiter or the end of the
    /// stream after it.</summary>
    private static void SkipInlineImage(ref PdfLexer lexer)
    {
        // Discards the image dictionary's tokens up to and including ID, or stops at the end of
        // the stream.
        while (lexer.Next() is var kind && kind != PdfTokenKind.EndOfInput
            && (kind != PdfTokenKind.Keyword || !lexer.TokenBytes.SequenceEqual("ID"u8))) { }
        var data = lexer.Data;
        // Scanning starts one byte past ID. Together with "i > scan" below, this keeps EI from
        // matching right at the start of the data.
        var scan = Math.Min(data.Length, lexer.Position + 1); // at least one data byte
        for (var i = scan; i + 1 < data.Length; i++)
        {
            // Requiring whitespace around EI lowers the chance that an "EI" byte pair inside
            // binary image data ends the image early.
            if (data[i] == 'E' && data[i + 1] == 'I' && i > scan && PdfLexer.IsWhitespace(data[i - 1]) && (i + 2 >= data.Length || PdfLexer.IsWhitespace(data[i + 2]) || PdfLexer.IsDelimiter(data[i + 2])))
            {
                lexer.Position = i + 2;
                return;
            }
        }
        // With no terminator found, the rest of the stream is treated as image data, and the
        // caller's loop then ends.
        lexer.Position = data.Length;
    }
}

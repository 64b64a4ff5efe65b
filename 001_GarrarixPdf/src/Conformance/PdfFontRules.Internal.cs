/*
 * Declares a record pairing two read-only integer-keyed maps, one to integers and one to strings.
 */
using System.Collections.Generic;

namespace Garrarix.Pdf.Conformance;

internal sealed record FontGlyphChoice(
    IReadOnlyDictionary<int, int> Glyphs,
    IReadOnlyDictionary<int, string> Texts);

/*
 * Positional record pairing a File string with a list of Guide entries.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrarix.Pdf.Designer.Services;

public sealed record GuideSet(string File,List<Guide> Guides);

using System.Text.Json.Serialization;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>Reads letter standard files: camel-case names, no unknown or repeated property.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, AllowDuplicateProperties = false,
    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true)]
[JsonSerializable(typeof(LetterStandardFile))]
internal sealed partial class LetterStandardJsonContext : JsonSerializerContext;

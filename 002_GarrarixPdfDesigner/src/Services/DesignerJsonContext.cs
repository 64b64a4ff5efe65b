using System.Text.Json;
using System.Text.Json.Serialization;
using Garrarix.Pdf.Designer.Editing;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Source-generated serialization for the designer's own persisted model types:
/// recent files, window layout, user blocks, session tabs and guide sets.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
                             DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(List<RecentFile>))]
[JsonSerializable(typeof(WindowLayout))]
[JsonSerializable(typeof(List<UserBlock>))]
[JsonSerializable(typeof(List<SessionTab>))]
[JsonSerializable(typeof(List<GuideSet>))]
internal sealed partial class DesignerJsonContext : JsonSerializerContext
{
}

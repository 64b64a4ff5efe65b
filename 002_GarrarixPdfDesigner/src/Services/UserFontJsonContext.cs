using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garrarix.Pdf.Designer.Services;

[JsonSerializable(typeof(List<string>))]
internal sealed partial class UserFontJsonContext : JsonSerializerContext;

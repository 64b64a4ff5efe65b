using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Garrarix.Pdf.Templates;

/// <summary>The data a template reads with its data expressions.</summary>
/// <remarks>
/// A template sees only what is given to it. The values are read with their type:
/// <c>Order.Date</c> counts as a date only if the value is a JSON string in the date's format
/// – a string that only happens to look like one stays a string.
/// </remarks>
public static class TemplateData
{
    /// <summary>The data of the given JSON.</summary>
    /// <remarks>
    /// The root is a JSON object with its names; every name is a data name and shadows a
    /// style name of the same name.
    /// </remarks>
    public static JsonElement FromJson(string json)
    {
        // A null json fails here; malformed JSON makes JsonDocument.Parse throw JsonException.
        ArgumentNullException.ThrowIfNull(json);
        using JsonDocument document = JsonDocument.Parse(json);
        // Clone copies the root out of the document, which the using disposes on return; the
        // uncloned element could not be used after that.
        return document.RootElement.Clone();
    }

    /// <summary>The data of the given object, serialized with the given type information.</summary>
    /// <remarks>
    /// The recommended way in; keeps working under trimming and Native AOT.
    /// A <c>JsonSerializerContext</c> generates the <see cref="JsonTypeInfo{T}" />.
    /// </remarks>
    public static JsonElement From<T>(T value, JsonTypeInfo<T> typeInfo)
    {
        ArgumentNullException.ThrowIfNull(typeInfo);
        // Only the type info is checked; a null value serializes to a JSON null element.
        return JsonSerializer.SerializeToElement(value, typeInfo);
    }

    /// <summary>The data of the given object, serialized with the default reflection-based serializer.</summary>
    /// <remarks>
    /// Convenience for scripts and prototypes – under trimming or Native AOT use
    /// <see cref="From{T}(T, JsonTypeInfo{T})" /> with a <c>JsonSerializerContext</c>.
    /// </remarks>
    [RequiresUnreferencedCode("Serializes the object with reflection. Use TemplateData.From(value, jsonTypeInfo) with a JsonSerializerContext under trimming.")]
    [RequiresDynamicCode("Serializes the object with reflection. Use TemplateData.From(value, jsonTypeInfo) with a JsonSerializerContext under Native AOT.")]
    public static JsonElement FromObject(object value)
        => JsonSerializer.SerializeToElement(value);
}

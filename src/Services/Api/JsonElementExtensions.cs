/*
 * Adds lenient readers for JsonElement so the services can walk replies of uncertain shape without
 * exceptions. Missing properties, nulls, non-objects and non-arrays become "", null or an empty
 * sequence.
 */
using System.Text.Json;

namespace Alvofen.App.Services.Api;

public static class JsonElementExtensions
{
    /// <summary>
    /// Returns "" for a non-object element, a missing property, or a null value. Strings come back
    /// as text; numbers, booleans, objects and arrays come back as raw JSON, so 5 gives "5" and
    /// true gives "true".
    /// </summary>
    public static string GetStringOrEmpty(this JsonElement element, string prop)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(prop, out var v)
                   ? v.ValueKind == JsonValueKind.Undefined
                     || v.ValueKind == JsonValueKind.Null
                       ? ""
                       : v.ValueKind == JsonValueKind.String
                           ? v.GetString() ?? ""
                           : v.ToString()
                   : "";
    }

    /// <summary>
    /// Returns null for any non-object element, including a default (Undefined) one, and for a
    /// missing property.
    /// </summary>
    public static JsonElement? GetPropertyOrNull(this JsonElement element, string prop)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(prop, out var value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Takes a nullable element so it can be chained directly after GetPropertyOrNull. Null or
    /// non-array input yields nothing. Items are produced lazily as the sequence is enumerated.
    /// </summary>
    public static IEnumerable<JsonElement> EnumerateArrayOrEmpty(this JsonElement? element)
    {
        if (element is { ValueKind: JsonValueKind.Array } v)
        {
            foreach (var item in v.EnumerateArray())
            {
                yield return item;
            }
        }
    }
}

using System.Text.Json;

namespace BetterSpawnsPlus.Server;

/// <summary>
/// JSON helper utilities for case-insensitive property and path access.
/// </summary>
public static class BSPJsonHelper
{
    /// <summary>
    /// Tries to get a property from a JsonElement by name, case-insensitively.
    /// </summary>
    public static bool TryGetPropertyCaseInsensitive(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Linear scan returning the first name that matches ignoring case; with duplicate
            // names differing only in case, earlier ones win.
            foreach (var prop in element.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Tries to read a JSON object element as IEnumerable of key-value pairs.
    /// </summary>
    public static IEnumerable<(string Key, JsonElement Value)> EnumerateObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) yield break;

        foreach (var property in element.EnumerateObject())
        {
            yield return (property.Name, property.Value);
        }
    }

    /// <summary>
    /// Reads a nested JSON path like "features.modEnabled" from a root JsonElement.
    /// </summary>
    public static bool TryGetElement(JsonElement root, string path, out JsonElement element)
    {
        element = root;
        // Empty segments are dropped, so "a..b" reads as "a.b" and an empty path returns the root
        // itself.
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (!TryGetPropertyCaseInsensitive(element, part, out var child))
            {
                return false;
            }
            element = child;
        }

        return true;
    }

    /// <summary>
    /// Gets a boolean value from a JsonElement path, case-insensitive.
    /// </summary>
    public static bool GetBool(JsonElement root, string path, bool defaultValue = false)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        // Only true JSON booleans count; the string "true" or a 1 falls back to the default.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Gets an int value from a JsonElement path, case-insensitive.
    /// </summary>
    public static int GetInt(JsonElement root, string path, int defaultValue = 0)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        // Accepts numeric strings such as "12", but not fractional numbers like 1.5, which fall
        // back to the default.
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var num) => num,
            JsonValueKind.String when int.TryParse(element.GetString(), out var parsed) => parsed,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Gets a double value from a JsonElement path, case-insensitive.
    /// </summary>
    public static double GetDouble(JsonElement root, string path, double defaultValue)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetDouble(out var num) => num,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Gets a string value from a JsonElement path, case-insensitive.
    /// </summary>
    public static string? GetString(JsonElement root, string path)
    {
        if (!TryGetElement(root, path, out var element))
            return null;

        // Non-string values come back as raw JSON text, for example 5 becomes "5" and null becomes
        // "null".
        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : element.ToString();
    }

    /// <summary>
    /// Gets the raw JsonElement from a path, case-insensitive.
    /// </summary>
    public static JsonElement? GetElement(JsonElement root, string path)
    {
        return TryGetElement(root, path, out var element) ? element : null;
    }

    /// <summary>
    /// Reads a JSON object as a Dictionary of key→int value.
    /// </summary>
    public static Dictionary<string, int> ReadIntMap(JsonElement root, string path)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var obj = GetElement(root, path);
        if (!obj.HasValue || obj.Value.ValueKind != JsonValueKind.Object)
            return result;

        foreach (var prop in obj.Value.EnumerateObject())
        {
            // Non-integer entries are dropped; names differing only by case overwrite earlier
            // ones.
            if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var num))
            {
                result[prop.Name] = num;
            }
        }
        return result;
    }
}

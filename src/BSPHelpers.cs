using System.Text.Json;

namespace BetterSpawnsPlus.Server;

/// <summary>
/// BSP helper functions.
/// </summary>
public static class BSPHelpers
{
    /// <summary>
    /// Shared instance is thread-safe, so these static helpers can be called concurrently.
    /// </summary>
    private static readonly Random _rng = Random.Shared;

    /// <summary>
    /// Checks if an element has any non-zero numeric property or any other non-null property.
    /// </summary>
    public static bool CheckProperties(JsonElement element)
    {
        // Non-object input counts as having no set properties.
        if (element.ValueKind != JsonValueKind.Object) return false;

        foreach (var prop in element.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Number)
            {
                // A number that does not fit a double is treated as zero and skipped.
                if (prop.Value.TryGetDouble(out var num) && num != 0) return true;
            }
            else if (prop.Value.ValueKind != JsonValueKind.Null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Generates a boss bot config for adding to location BossLocationSpawn.
    /// </summary>
    public static Dictionary<string, object?> GenerateBot(
        string type, int chance, string zones, string difficulty,
        string supportType, string sequence, int time,
        List<Dictionary<string, object?>>? supports, string triggerId = "",
        string triggerName = "", int delay = 0)
    {
        // Difficulty is used for both the boss and its escort; the escort amount is passed as a
        // string, for example "1".
        return new Dictionary<string, object?>
        {
            ["BossName"] = type,
            ["BossChance"] = chance,
            ["BossZone"] = zones,
            ["BossPlayer"] = false,
            ["BossDifficult"] = difficulty,
            ["BossEscortType"] = supportType,
            ["BossEscortDifficult"] = difficulty,
            ["BossEscortAmount"] = sequence,
            ["Time"] = time,
            ["Supports"] = supports,
            ["TriggerId"] = triggerId,
            ["TriggerName"] = triggerName,
            ["Delay"] = delay,
            ["RandomTimeSpawn"] = false,
            ["ForceSpawn"] = true,
            ["IgnoreMaxBots"] = false,
            ["DependKarma"] = false,
            ["DependKarmaPVE"] = false,
            ["ShowOnTarkovMap"] = false,
            ["ShowOnTarkovMapPvE"] = false,
            ["SpawnMode"] = new List<string> { "regular", "pve" }
        };
    }

    /// <summary>
    /// Generates a random integer in [min, max] inclusive.
    /// </summary>
    public static int GenerateRandomInteger(int min, int max)
    {
        // An inverted range collapses to min, for example (5, 2) always returns 5.
        max = Math.Max(max, min);
        // Adding one makes max inclusive; max equal to int.MaxValue overflows here.
        return _rng.Next(min, max + 1);
    }

    /// <summary>
    /// Picks a random element from a JSON array and returns its value minus 1 (clamped to 0).
    /// </summary>
    public static string GenerateRandomNumberFromSequence(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0)
            return "0";

        var total = array.GetArrayLength();
        var random = _rng.Next(total);
        // Throws if the chosen element is not an integer that fits Int32.
        var item = array[random].GetInt32();
        // Shifts to a zero-based count: picking 3 yields "2", and 0 or negatives yield "0".
        item = item > 0 ? item - 1 : 0;
        return item.ToString();
    }

    /// <summary>
    /// Converts a weight object {"key": weight} to a weighted array where
    /// each key appears min(weight, 5) times.
    /// </summary>
    public static List<string> GenerateWeightArray(JsonElement obj)
    {
        var array = new List<string>();
        if (obj.ValueKind != JsonValueKind.Object) return array;

        foreach (var prop in obj.EnumerateObject())
        {
            // Non-integer or oversized weights are skipped; zero and negative weights add nothing.
            if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var weight))
            {
                // Capping at 5 keeps any key from dominating: weights {"a":8,"b":2} give five "a"
                // and two "b".
                var clampedWeight = Math.Min(weight, 5);
                for (var i = 0; i < clampedWeight; i++)
                    array.Add(prop.Name);
            }
        }
        return array;
    }

    /// <summary>
    /// Removes and returns a random element from a weight array.
    /// </summary>
    public static string? RemoveElementFromWeightArray(List<string> list)
    {
        if (list.Count == 0) return null;
        var random = _rng.Next(list.Count);
        var element = list[random];
        list.RemoveAt(random);
        return element;
    }
}

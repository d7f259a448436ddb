using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The Mac key readings for Windows virtual keys that have a Mac counterpart
/// (function keys, navigation keys, Clear and Help). The readings come from the
/// embedded <c>KeyCharacters.json</c> table.
/// </summary>
public static class MacKeyReadings
{
    /// <summary>
    /// Lazy loads and parses the embedded table once, on first use, with thread-safe
    /// initialisation; a failed load rethrows on every later access.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, Reading>> Table = new(Load);

    /// <summary>Every reading in the table, by name.</summary>
    public static IReadOnlyDictionary<string, Reading> All => Table.Value;

    public readonly record struct Reading(
        string TapString,
        bool TapIsTyped,
        string Characters,
        bool FallbackIsTyped);

    /// <summary>The per-layout name a Windows virtual key reads as, or null when
    /// the key is not one this table speaks for.</summary>
    public static string? Name(int virtualKey)
    {
        // Virtual keys 0x70 through 0x87 are F1 to F24; subtracting 0x6F gives the number, so 0x70
        // gives "f1" and 0x87 gives "f24".
        if (virtualKey is >= 0x70 and <= 0x87) return "f" + (virtualKey - 0x6F);
        return virtualKey switch
        {
            0x0C => "clear",
            0x21 => "pageUp",
            0x22 => "pageDown",
            0x23 => "end",
            0x24 => "home",
            0x25 => "leftArrow",
            0x26 => "upArrow",
            0x27 => "rightArrow",
            0x28 => "downArrow",
            0x2D => "help",
            _ => null,
        };
    }

    /// <summary>The reading for a Windows virtual key, or null when the key has
    /// no name or the table holds no reading for it.</summary>
    public static Reading? For(int virtualKey)
        => Name(virtualKey) is { } name && Table.Value.TryGetValue(name, out var reading)
            ? reading
            : null;

    static IReadOnlyDictionary<string, Reading> Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("QuareLia.KeyCharacters.json")
                           ?? throw new InvalidOperationException("The key reading table is not embedded.");

        using var json = JsonDocument.Parse(stream);
        // Ordinal keys, so lookups must match the JSON names in exact case, such as "pageUp".
        var readings = new Dictionary<string, Reading>(StringComparer.Ordinal);
        foreach (var property in json.RootElement.EnumerateObject())
        {
            var value = property.Value;
            // A later duplicate property name overwrites an earlier one; a missing property or
            // wrong JSON type throws and fails the whole load.
            readings[property.Name] = new Reading(
                TapString: value.GetProperty("tapString").GetString() ?? "",
                TapIsTyped: value.GetProperty("tapIsTyped").GetBoolean(),
                Characters: value.GetProperty("characters").GetString() ?? "",
                FallbackIsTyped: value.GetProperty("fallbackIsTyped").GetBoolean());
        }
        return readings;
    }
}

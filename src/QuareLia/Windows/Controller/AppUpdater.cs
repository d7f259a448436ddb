using System.Globalization;

namespace QuareLia.Windows.Controller;

/// <summary>Checks, verifies and applies app updates.</summary>
internal static partial class AppUpdater
{
    /// <summary>The numeric parts of a Windows floor such as "10.0.19041", or null when it is not one.</summary>
    internal static int[]? ParseFloor(string floor)
    {
        var parts = floor.Trim().Split('.');
        if (parts.Length > 3) return null;
        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index])) return null;
        }
        return numbers;
    }

    /// <summary>Whether <paramref name="system"/> (null: the running one) is at or above the floor.</summary>
    internal static bool SystemMeets(string floor, Version? system)
    {
        if (ParseFloor(floor) is not { } parts) return false;
        var running = system ?? SystemSupport.Running;
        return new Version(running.Major, running.Minor, Math.Max(running.Build, 0))
            >= new Version(parts[0], parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
    }
}

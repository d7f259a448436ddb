namespace QuareLia.Windows.Controller;

/// <summary>
/// Switches that force a path a test cannot otherwise reach, such as a failing model probe. Each is
/// the environment variable named by its key, on when it reads "1" or "true".
/// </summary>
internal static class TestOverrides
{
    internal static bool Flag(string key)
        => Environment.GetEnvironmentVariable(key) is { } value
            && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
}

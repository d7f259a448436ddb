using System.Runtime.InteropServices;

using Windows.Win32.Globalization;

namespace QuareLia.Windows.LLM;

internal sealed partial class WindowsSpellCheckerHost
{
    /// <summary>
    /// Creates the spell-checking factory for one use and releases it after; when the factory can't
    /// be created or the use fails in COM, the fallback is returned instead.
    /// </summary>
    private static T WithFactory<T>(Func<ISpellCheckerFactory, T> use, T fallback)
    {
        ISpellCheckerFactory? factory = null;
        try
        {
            factory = (ISpellCheckerFactory)new SpellCheckerFactory();
            return use(factory);
        }
        catch (COMException exception)
        {
            DebugLog.Suggestions(() => $"spell checker unavailable: 0x{exception.HResult:X8}");
            return fallback;
        }
        finally
        {
            Release(factory);
        }
    }
}

using System.Runtime.InteropServices;

namespace Windows.Win32.Globalization;

/// <summary>The spell-checking factory coclass; it hands out <see cref="ISpellCheckerFactory"/>.</summary>
[Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
[ComImport]
internal class SpellCheckerFactory
{
}

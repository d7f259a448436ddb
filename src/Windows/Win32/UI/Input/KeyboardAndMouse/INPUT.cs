using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Input.KeyboardAndMouse;

internal partial struct INPUT
{
    internal INPUT_TYPE type;
    internal _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal partial struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal MOUSEINPUT mi;

        [FieldOffset(0)]
        internal KEYBDINPUT ki;
    }
}

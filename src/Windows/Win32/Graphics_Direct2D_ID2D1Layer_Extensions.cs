/*
 * Returns a layer's size by value: a default D2D_SIZE_F local is allocated, its address is passed
 * to the struct-return call, and the returned pointer is dereferenced to copy the size out.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal static class Graphics_Direct2D_ID2D1Layer_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static unsafe global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F GetSize(this Windows.Win32.Graphics.Direct2D.ID2D1Layer @this)
    {
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F __retVal = default;
        global::Windows.Win32.Graphics.Direct2D.Common.D2D_SIZE_F* __retValPtr = &__retVal;
        return *@this.GetSize_StructReturn(__retValPtr);
    }
}

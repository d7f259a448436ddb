using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate LRESULT HOOKPROC(int code, WPARAM wParam, LPARAM lParam);

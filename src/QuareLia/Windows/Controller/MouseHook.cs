using System.Diagnostics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The low-level mouse hook the controller watches presses and wheel turns through, on a thread
/// of its own. It only looks: every event goes on to the application.
/// </summary>
internal sealed class MouseHook : IDisposable
{
    private const uint LeftDown = 0x0201, RightDown = 0x0204, MiddleDown = 0x0207, Wheel = 0x020A, HorizontalWheel = 0x020E;

    private readonly Action<int, int> pressed;
    private readonly Action<int, int> wheel;
    private readonly HOOKPROC procedure;
    private readonly Thread thread;
    private readonly ManualResetEventSlim started = new();
    private HHOOK hook;
    private uint threadId;
    private bool disposed;

    private MouseHook(Action<int, int> pressed, Action<int, int> wheel)
    {
        this.pressed = pressed;
        this.wheel = wheel;
        procedure = Hook;
        thread = new Thread(Run) { IsBackground = true, Name = "MouseHook" };
        thread.Start();
        started.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Installs the hook; null when the system refused it.</summary>
    internal static MouseHook? Start(Action<int, int> pressed, Action<int, int> wheel)
    {
        var mouse = new MouseHook(pressed, wheel);
        if (!mouse.hook.IsNull) return mouse;
        mouse.Dispose();
        return null;
    }

    private void Run()
    {
        threadId = PInvoke.GetCurrentThreadId();
        hook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_MOUSE_LL, procedure,
            (HINSTANCE)(nint)PInvoke.GetModuleHandle(null), 0);
        if (hook.IsNull)
            DevelopmentDiagnostics.Error("mouse.hook", "install_failed", $"error={System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
        started.Set();
        if (hook.IsNull) return;
        while (PInvoke.GetMessage(out _, HWND.Null, 0, 0) > 0)
        {
        }
        PInvoke.UnhookWindowsHookEx(hook);
    }

    private unsafe LRESULT Hook(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            try
            {
                var mouse = *(MSLLHOOKSTRUCT*)lParam.Value;
                switch ((uint)wParam.Value)
                {
                    case LeftDown or RightDown or MiddleDown:
                        pressed(mouse.pt.X, mouse.pt.Y);
                        break;
                    case Wheel or HorizontalWheel:
                        wheel(mouse.pt.X, mouse.pt.Y);
                        break;
                }
            }
            catch (Exception exception)
            {
                // A failure here must never cost the user the click.
                DevelopmentDiagnostics.Error("mouse.hook", "failed", $"error={exception.GetType().Name}");
            }
        }
        return PInvoke.CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (threadId != 0)
            PInvoke.PostThreadMessage(threadId, PInvoke.WM_QUIT, new WPARAM(0), new LPARAM(0));
        thread.Join(TimeSpan.FromSeconds(1));
        started.Dispose();
    }
}

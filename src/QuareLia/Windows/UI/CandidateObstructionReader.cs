using System.Windows;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using Windows.Win32;

namespace QuareLia.Windows.UI;

/// <summary>
/// Collects the other visible windows in the field's own process, for the decision whether one of them covers
/// the screen band the candidate popup would sit in. That decision is
/// <see cref="CorrectionPresentationPolicy.SuggestionObstruction"/>.
/// </summary>
internal static class CandidateObstructionReader
{
    internal static unsafe ScreenRect? Read(TextSnapshot snapshot, long selfWindow, double popupHeight, double scale)
    {
        var windows = new List<CorrectionPresentationPolicy.CandidateWindow>();
        // Returning true keeps the enumeration going past skipped windows. Only visible windows in
        // the field's own process whose rect can be read are collected.
        PInvoke.EnumWindows((window, _) =>
        {
            if (!PInvoke.IsWindowVisible(window))
            {
                return true;
            }
            uint process;
            PInvoke.GetWindowThreadProcessId(window, &process);
            if (process != snapshot.Field.ProcessId)
            {
                return true;
            }
            if (PInvoke.GetWindowRect(window, out var rect))
            {
                windows.Add(new CorrectionPresentationPolicy.CandidateWindow(
                    (long)window.Value, (int)process, new ScreenRect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top)));
            }
            return true;
        }, default);

        // The window list is built here, but the decision over it, including which of these
        // windows count, is made by the policy.
        return CorrectionPresentationPolicy.SuggestionObstruction(
            windows, snapshot.Field.ProcessId, selfWindow, snapshot.Field.WindowHandle, snapshot.CaretBounds, popupHeight, scale);
    }
}

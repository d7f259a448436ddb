/*
 * Dumps UI Automation metadata for the main windows of all running processes with a given name
 * into an indented JSON file. One UIA client is created; for each process with a main window
 * handle, all descendants of that window are fetched with a true condition and, up to a limit,
 * recorded with their own and their parent's identifiers, control type, bounds, focus and text or
 * value pattern availability. COM objects go to one ComResources instance, disposed when the
 * method returns, after the file is written.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Accessibility;

internal static class AccessibilityProbe
{
    internal static unsafe void WriteMetadata(string applicationId, string outputPath)
    {
        using var resources = new ComResources();
        var automation = resources.Own((IUIAutomation)new CUIAutomation8());
        var trueCondition = resources.Own(automation.CreateTrueCondition());
        var walker = resources.Own(automation.ControlViewWalker);
        var elements = new List<object>();

        // The name is matched without the file extension; each Process is disposed at the end of
        // its iteration.
        foreach (Process process in Process.GetProcessesByName(applicationId))
        using (process)
        {
            // A process without a main window handle adds no elements.
            if (process.MainWindowHandle == IntPtr.Zero)
                continue;

            var root = resources.Own(automation.ElementFromHandle(new HWND(process.MainWindowHandle)));
            var found = resources.Own(root.FindAll(TreeScope.TreeScope_Descendants, trueCondition));
            // Only the first 200 descendants of each window are recorded.
            for (int index = 0; index < Math.Min(found.Length, 200); index++)
            {
                var element = resources.Own(found.GetElement(index));
                // The parent comes from the control view walker, so it can differ from the raw
                // tree; when it is null, the parent fields become empty strings.
                var parent = walker.GetParentElement(element);
                if (parent is not null)
                    resources.Own(parent);
                elements.Add(new {
                    ProcessId = process.Id,
                    ElementProcessId = element.CurrentProcessId,
                    RuntimeId = string.Join(".", ComResources.TakeArray<int>(element.GetRuntimeId())),
                    ParentRuntimeId = parent is null
                        ? ""
                        : string.Join(".", ComResources.TakeArray<int>(parent.GetRuntimeId())),
                    AutomationId = ComResources.TakeString(element.CurrentAutomationId),
                    ParentAutomationId = parent is null ? "" : ComResources.TakeString(parent.CurrentAutomationId),
                    ParentControlType = parent?.CurrentControlType.ToString() ?? "",
                    ClassName = ComResources.TakeString(element.CurrentClassName),
                    BoundingRectangle = UiaAccessibilitySource.ToScreenRect(element.CurrentBoundingRectangle),
                    FrameworkId = ComResources.TakeString(element.CurrentFrameworkId),
                    ControlType = element.CurrentControlType.ToString(),
                    IsTextPatternAvailable = element.GetCurrentPropertyValue(
                        UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId),
                    IsTextPattern2Available = element.GetCurrentPropertyValue(
                        UIA_PROPERTY_ID.UIA_IsTextPattern2AvailablePropertyId),
                    IsTextEditPatternAvailable = element.GetCurrentPropertyValue(
                        UIA_PROPERTY_ID.UIA_IsTextEditPatternAvailablePropertyId),
                    IsValuePatternAvailable = element.GetCurrentPropertyValue(
                        UIA_PROPERTY_ID.UIA_IsValuePatternAvailablePropertyId),
                    HasKeyboardFocus = (bool)element.CurrentHasKeyboardFocus,
                });
            }
        }

        // Alongside the elements, the report records the OS version and the calling thread's
        // apartment state.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(new {
            BuildVersion = Environment.OSVersion.Version.ToString(),
            ApplicationId = applicationId,
            ThreadApartmentState = Thread.CurrentThread.GetApartmentState().ToString(),
            Elements = elements,
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/*
 * Records, through a live UI Automation client, what a foreground application exposes, and writes
 * it as indented JSON for verification. Write polls an AccessibilityReader until the focused text,
 * with line endings normalised, equals a supplied file, then records the capture, tree and
 * selection. WriteWindowTree waits a given delay and captures the foreground window's tree once
 * through UiaAccessibilitySource. A callback fills a side table of raw properties for each mapped
 * element. The mapped tree is then walked to nest those tables under "children".
 */
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Accessibility;

/// <summary>A real UI Automation client of our choosing, used by the verification.
/// DiagnosticCapture proves the driver publishes what we design; these prove a third
/// party client, on its own, assembles the same into the names, positions and
/// navigation the passage is derived from.</summary>
static class AccessibilityRecording
{
    /// <summary>Observes the passage the way a client does: no private geometry, no
    /// private text model, no provider object beyond what the provider itself returned.</summary>
    internal static void Write(string expectedTextPath, string outputPath)
    {
        var expected = File.ReadAllText(expectedTextPath);
        // Turns CRLF and any lone CR into LF, so "a\r\nb" and "a\rb" both become "a\nb" and a
        // host's line-ending style cannot cause a mismatch.
        static string CanonicalLines(string text) =>
            text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var canonical = CanonicalLines(expected);
        // Only applications that AppAllowlist admits by Id are observed; the second filter
        // argument is ignored.
        using var reader = new AccessibilityReader(new UiaAccessibilitySource(),
            HostInputAdapterRegistry.Composition,
            (application, _) => AppAllowlist.IsAllowed(application.Id),
            null, null);
        // Despite its name, this holds the start time, and the loop allows ten seconds measured
        // from it.
        var deadline = Stopwatch.GetTimestamp();
        var category = "NoObservation";
        while (Stopwatch.GetElapsedTime(deadline) < TimeSpan.FromSeconds(10))
        {
            var start = Stopwatch.GetTimestamp();
            var observation = reader.Read();
            // Kept after every read, so a timeout reports the reason from the last attempt rather
            // than the first.
            category = observation.Category;
            if (observation.Snapshot is { } snapshot &&
                observation.Capture is { } capture)
            {
                var observed = CanonicalLines(snapshot.Text);
                // One extra trailing LF is tolerated, so an observed "a\nb\n" still matches an
                // expected "a\nb".
                if (observed != canonical && observed != canonical + "\n")
                {
                    // The loop keeps polling after this, so a host that finishes loading the text
                    // within the ten seconds can still match.
                    category = "SyntheticTextMismatch";
                }
                else
                {
                    // The process id comes from the snapshot's field, so the recorded host version
                    // belongs to the process that owns the matched text.
                    using var process = Process.GetProcessById(snapshot.Field.ProcessId);
                    var version = process.MainModule?.FileVersionInfo.FileVersion;
                    File.WriteAllText(outputPath, JsonSerializer.Serialize(new
                    {
                        source = "Live Windows UI Automation capture of explicitly supplied synthetic text",
                        windowsVersion = Environment.OSVersion.Version.ToString(),
                        application = snapshot.Application.Id,
                        hostVersion = version,
                        apartment = Thread.CurrentThread.GetApartmentState().ToString(),
                        millisecondsToQueryableText = Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                        capture,
                        tree = observation.Tree,
                        selection = new
                        {
                            snapshot.SelectionStart,
                            snapshot.SelectionLength,
                            snapshot.CaretOffset
                        }
                    }, new JsonSerializerOptions { WriteIndented = true }));
                    // Returning here skips the failure output below; the output file is written
                    // exactly once either way.
                    return;
                }
            }
            // The 150 ms pause spaces out the reads; at most about sixty-six attempts fit in the
            // ten seconds, fewer when reads are slow.
            Thread.Sleep(150);
        }
        // The category is written before the exception is thrown, so the output file also records
        // why the run failed.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(new { category }));
        throw new InvalidOperationException(category);
    }

    /// <summary>Every property of the tree, unhelped, so that the names, roles and
    /// states the application provides can be read back in full rather than only those
    /// the project already turns into output.</summary>
    internal static void WriteWindowTree(string delaySeconds, string outputPath)
    {
        // The delay is parsed with the invariant culture, so "1.5" means one and a half seconds on
        // every locale.
        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(delaySeconds, CultureInfo.InvariantCulture)));
        // Keys compare by reference, so two distinct elements that compare equal each keep their
        // own properties.
        var raw = new Dictionary<AccessibilityElement, Dictionary<string, object?>>(
            ReferenceEqualityComparer.Instance);
        using var source = new UiaAccessibilitySource();
        // CaptureForegroundTree invokes this with each UI Automation element and the element it
        // was mapped to; the resulting table is what Node reads back.
        void gather(IUIAutomationElement element, AccessibilityElement mapped)
        {
            var properties = new Dictionary<string, object?>
            {
                ["controlType"] = UiaAccessibilitySource.ControlName(element.CachedControlType),
                ["name"] = ComResources.TakeString(element.CachedName),
                ["value"] = element.GetCachedPropertyValue(UIA_PROPERTY_ID.UIA_ValueValuePropertyId),
                ["framework"] = ComResources.TakeString(element.CachedFrameworkId),
                ["className"] = ComResources.TakeString(element.CachedClassName),
                ["automationId"] = ComResources.TakeString(element.CachedAutomationId),
                ["bounds"] = Bounds(UiaAccessibilitySource.ToScreenRect(element.CachedBoundingRectangle)),
                ["offscreen"] = (bool)element.CachedIsOffscreen
            };
            foreach (var property in RecordedProperties.Concat(new[]
            {
                UIA_PROPERTY_ID.UIA_AriaRolePropertyId,
                UIA_PROPERTY_ID.UIA_IsScrollPatternAvailablePropertyId,
                UIA_PROPERTY_ID.UIA_AriaPropertiesPropertyId,
                UIA_PROPERTY_ID.UIA_IsDialogPropertyId,
                UIA_PROPERTY_ID.UIA_IsTextPatternAvailablePropertyId,
                UIA_PROPERTY_ID.UIA_IsExpandCollapsePatternAvailablePropertyId,
                UIA_PROPERTY_ID.UIA_IsTogglePatternAvailablePropertyId
            }))
            {
                // Keys are the enum member names, so the JSON shows each property by its
                // identifier name.
                properties[property.ToString()] = element.GetCachedPropertyValue(property);
            }
            raw[mapped] = properties;
        }
        var captured = source.CaptureForegroundTree(RecordedProperties, gather,
            out var caret, out var labels);
        // A null capture means there was no foreground window, and no output file is written.
        if (captured is null)
        {
            throw new InvalidOperationException("NoForegroundWindow");
        }
        var (window, text, pixelsPerPoint, textPattern) = captured.Value;
        static Dictionary<string, object?> Node(AccessibilityElement element,
            IReadOnlyDictionary<AccessibilityElement, Dictionary<string, object?>> raw)
        {
            // Elements that gather never recorded still appear in the tree, as empty objects.
            var node = raw.TryGetValue(element, out var found) ? found : new Dictionary<string, object?>();
            if (element.Children.Count > 0)
            {
                node["children"] = element.Children.Select(child => Node(child, raw)).ToArray();
            }
            return node;
        }
        var document = new Dictionary<string, object?>
        {
            ["source"] = "Windows UI Automation, the foreground window as the window text reads it",
            ["windowsVersion"] = Environment.OSVersion.Version.ToString(),
            ["pixelsPerPoint"] = pixelsPerPoint,
            ["axTree"] = Node(window, raw),
            ["focused"] = text is null ? null : new
            {
                path = PathOf(text),
                textPattern,
                caret,
                listLabels = labels?.Labels.Select(label => new[] { label.Location, label.Length }).ToArray()
            }
        };
        // Each tree level nests an object and a children array, so deep trees would exceed the
        // serializer's default depth limit of 64; 1024 allows them.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(document,
            new JsonSerializerOptions { WriteIndented = true, MaxDepth = 1024 }));
    }

    /// <summary>
    /// Produces the order [X, Y, Width, Height].
    /// </summary>
    private static double[] Bounds(ScreenRect bounds) => new double[] { bounds.X, bounds.Y, bounds.Width, bounds.Height };
    /// <summary>
    /// This list serves two purposes. It is passed to CaptureForegroundTree, and gather writes it
    /// into every node together with the seven extra identifiers listed there.
    /// </summary>
    private static readonly UIA_PROPERTY_ID[] RecordedProperties =
    [
        UIA_PROPERTY_ID.UIA_LocalizedControlTypePropertyId,
        UIA_PROPERTY_ID.UIA_FullDescriptionPropertyId,
        UIA_PROPERTY_ID.UIA_HelpTextPropertyId,
        UIA_PROPERTY_ID.UIA_IsControlElementPropertyId,
        UIA_PROPERTY_ID.UIA_IsContentElementPropertyId,
        UIA_PROPERTY_ID.UIA_LevelPropertyId
    ];
    /// <summary>
    /// Returns child indices from the root down to the element. The root yields an empty array. An
    /// element that is the third child of the root's first child yields [0, 2]. Each element must
    /// appear, by reference, in its parent's Children.
    /// </summary>
    private static int[] PathOf(AccessibilityElement element)
    {
        var path = new List<int>();
        for (var current = element;;)
        {
            var parent = current.Parent;
            if (parent is null)
                break;
            var index = 0;
            while (!ReferenceEquals(parent.Children[index], current))
                index++;
            // Inserting at the front keeps root-first order while walking upward.
            path.Insert(0, index);
            current = parent;
        }
        return path.ToArray();
    }
}

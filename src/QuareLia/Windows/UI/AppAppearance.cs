/*
 * Decides light or dark for the app's WPF windows from the stored theme setting and the system app
 * mode, and repaints registered windows when either changes. Use attaches one WindowsTheme source
 * and Follow registers a window by weak reference; both call Listen, which subscribes to
 * preference changes once. Apply repaints every live follower and then raises Changed. Paint
 * tracks each window's colour dictionary so that repainting swaps it instead of adding another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using QuareLia.Windows.Controller;
using Microsoft.Win32;

namespace QuareLia.Windows.UI;

/// <summary>Light or dark appearance for the app's WPF windows, following the setting or the system.</summary>
internal static class AppAppearance
{
	private static WindowsTheme? system;
	private static bool listening;

	internal static event EventHandler? Changed;

	/// <summary>Returns whether appearance should be dark.</summary>
	internal static bool IsDark(AppTheme theme, bool appsAreDark) => theme switch
	{
		AppTheme.Light => false,
		AppTheme.Dark => true,
		_ => appsAreDark,
	};

	/// <summary>
	/// Before Use supplies a source, the system mode is read afresh on every call.
	/// </summary>
	internal static bool IsDarkNow =>
		IsDark(AppearancePreferences.Theme, system?.AppsAreDark ?? WindowsTheme.AppsUseDarkTheme());

	internal static void Use(WindowsTheme theme)
	{
		// Unsubscribing the earlier source keeps a replaced WindowsTheme from still triggering
		// Apply.
		if (system is not null)
			system.AppModeChanged -= AppModeChanged;
		system = theme;
		theme.AppModeChanged += AppModeChanged;
		Listen();
		Apply();
	}

	internal static void Follow(Window window)
	{
		Paint(window, IsDarkNow);
		Followers.Add(new WeakReference<Window>(window));
		// On close, drop this window and any already collected.
		window.Closed += (_, _) => Followers.RemoveAll(follower =>
			!follower.TryGetTarget(out var tracked) || ReferenceEquals(tracked, window));
		Listen();
	}

	internal static void Paint(Window window, bool dark)
	{
		var dictionaries = window.Resources.MergedDictionaries;
		if (PaintedWindows.TryGetValue(window, out var painted))
		{
			// Returns early only if the same shade is applied and its dictionary is still merged;
			// a dictionary removed elsewhere is added again.
			if (painted.Dark == dark && dictionaries.Contains(painted.Colours))
				return;
			dictionaries.Remove(painted.Colours);
		}
		var colours = SettingsTheme.Create(dark);
		dictionaries.Add(colours);
		PaintedWindows.AddOrUpdate(window, new Painted(dark, colours));
	}

	private static void Listen()
	{
		// The flag makes the subscription happen once, so repeated Use and Follow calls do not add
		// handlers that would repaint several times per change.
		if (listening)
			return;
		listening = true;
		AppearancePreferences.Changed += (_, _) => Apply();
	}

	private static void AppModeChanged(object? sender, EventArgs e)
	{
		// Under an explicit Light or Dark setting the system mode does not matter, so no repaint
		// is needed.
		if (AppearancePreferences.Theme == AppTheme.System)
			Apply();
	}

	private static void Apply()
	{
		var dark = IsDarkNow;
		DevelopmentDiagnostics.State("appearance", dark ? "dark" : "light",
			"setting=" + AppThemes.StoredName(AppearancePreferences.Theme));
		// Entries whose windows were collected without closing are pruned here, keeping the list
		// from growing.
		Followers.RemoveAll(follower => !follower.TryGetTarget(out _));
		foreach (var follower in Followers.ToArray())
			if (follower.TryGetTarget(out var window))
				Paint(window, dark);
		Changed?.Invoke(null, EventArgs.Empty);
	}

	// Remember what each window was painted with, so applying the theme again
	// replaces its colours instead of stacking more dictionaries.
	private static readonly ConditionalWeakTable<Window, Painted> PaintedWindows = new();
	private sealed record Painted(bool Dark, ResourceDictionary Colours);

	private static readonly List<WeakReference<Window>> Followers = [];
}

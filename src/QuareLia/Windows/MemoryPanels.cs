/*
 * Provides an attached boolean flag, false by default, that marks a ComboBox and its item
 * containers together, plus two panels, one stacked and one a grid, whose automation peers report
 * the Group control type under their own class names. MarkKeyboardRow writes the flag on the box
 * first and then on its items, so one call sets or clears the whole dropdown.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Linq;

namespace QuareLia.Windows;

/// <summary>An attached flag marking a dropdown and its items as part of a keyboard row.</summary>
public static class MemoryDropdown
{
	public static readonly DependencyProperty KeyboardRowProperty =
		DependencyProperty.RegisterAttached(
			"KeyboardRow",
			typeof(bool),
			typeof(MemoryDropdown),
			new PropertyMetadata(false));

	public static bool GetKeyboardRow(DependencyObject element) =>
		(bool)element.GetValue(KeyboardRowProperty);

	public static void SetKeyboardRow(DependencyObject element, bool value) =>
		element.SetValue(KeyboardRowProperty, value);

	internal static void MarkKeyboardRow(ComboBox box, bool value)
	{
		SetKeyboardRow(box, value);
		// OfType keeps only items that are ComboBoxItem containers, so plain data objects in Items
		// are skipped and never get the flag.
		foreach (var item in box.Items.OfType<ComboBoxItem>())
			SetKeyboardRow(item, value);
	}
}

/// <summary>A stack panel that automation reads as a group.</summary>
public sealed class ThemeSwitchPanel : StackPanel
{
	protected override AutomationPeer OnCreateAutomationPeer() => new SwitchPeer(this);

	private sealed class SwitchPeer : FrameworkElementAutomationPeer
	{
		public SwitchPeer(ThemeSwitchPanel owner) : base(owner) { }
		protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
		/// <summary>
		/// Reports the derived panel's type name instead of the base panel's, so automation can
		/// tell this panel apart from other groups.
		/// </summary>
		protected override string GetClassNameCore() => nameof(ThemeSwitchPanel);
	}
}

/// <summary>A grid that automation reads as a group.</summary>
public sealed class MemoryCardPanel : Grid
{
	protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

	private sealed class CardPeer : FrameworkElementAutomationPeer
	{
		public CardPeer(MemoryCardPanel owner) : base(owner) { }
		protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
		protected override string GetClassNameCore() => nameof(MemoryCardPanel);
	}
}

using System.Windows;
using System.Windows.Controls;

namespace QuareLia.Windows.UI;

/// <summary>
/// The ready screen's steps after setup: where QuareLia lives and where its settings are, each
/// on a tile with its mark.
/// </summary>
public sealed class ReadySteps : ContentControl
{
    public ReadySteps()
    {
        Focusable = false;
        IsTabStop = false;
        var steps = new StackPanel();
        steps.Children.Add(Step(new EyeMark(), EyeMark.StrokeProperty, "QuareLia lives in the tray",
            TrayHintWindow.MessageFor(false)));
        steps.Children.Add(Step(new SlidersMark(), SlidersMark.StrokeProperty, "Make it yours",
            "Shortcuts, appearance and paused apps are in the settings."));
        ((FrameworkElement)steps.Children[1]).Margin = new Thickness(0, 12, 0, 0);
        Content = steps;
    }

    private static FrameworkElement Step(FrameworkElement mark, DependencyProperty stroke, string title, string detail)
    {
        mark.SetResourceReference(stroke, "BrandOliveBrush");
        mark.Margin = new Thickness(8);
        var tile = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = mark,
        };
        tile.SetResourceReference(Border.BackgroundProperty, "BrandTileBrush");
        tile.SetResourceReference(Border.BorderBrushProperty, "BrandTileStrokeBrush");
        var heading = new BrandTextBlock { Text = title, FontSize = 13 };
        heading.SetResourceReference(TextBlock.FontFamilyProperty, "BrandFontSemibold");
        var body = new BrandTextBlock { Text = detail, FontSize = 12, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "BrandBodyBrush");
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Width = 300, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(heading);
        text.Children.Add(body);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(tile);
        row.Children.Add(text);
        return row;
    }
}

/*
 * Defines attached double properties for icon size, tile width and tile height, with the usual
 * static Get and Set accessors so XAML and code can read or assign them on any element. The
 * defaults of 16, 120 and 92 equal the fallback values that ViewModeInfo returns for IconSize and
 * CellSize.
 */
using System.Windows;

namespace GUI_App.UI;

public static class ViewMetrics
{
    /// <summary>
    /// The metadata sets only a default value, so a value set on one element does not flow down to
    /// its children.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.RegisterAttached(
        "IconSize", typeof(double), typeof(ViewMetrics), new FrameworkPropertyMetadata(16d));

    public static readonly DependencyProperty TileWidthProperty = DependencyProperty.RegisterAttached(
        "TileWidth", typeof(double), typeof(ViewMetrics), new FrameworkPropertyMetadata(120d));

    public static readonly DependencyProperty TileHeightProperty = DependencyProperty.RegisterAttached(
        "TileHeight", typeof(double), typeof(ViewMetrics), new FrameworkPropertyMetadata(92d));

    public static void SetIconSize(DependencyObject element, double value) => element.SetValue(IconSizeProperty, value);
    public static double GetIconSize(DependencyObject element) => (double)element.GetValue(IconSizeProperty);

    public static void SetTileWidth(DependencyObject element, double value) => element.SetValue(TileWidthProperty, value);
    public static double GetTileWidth(DependencyObject element) => (double)element.GetValue(TileWidthProperty);

    public static void SetTileHeight(DependencyObject element, double value) => element.SetValue(TileHeightProperty, value);
    public static double GetTileHeight(DependencyObject element) => (double)element.GetValue(TileHeightProperty);
}

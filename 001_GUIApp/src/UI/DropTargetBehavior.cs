/*
 * Declares two attached dependency properties for the style triggers named below: a drop-target
 * flag that defaults to false and a reorder position that defaults to DropReorderPosition.None.
 * Each has the usual static getter and setter pair, which reads or writes the value on any
 * DependencyObject through GetValue and SetValue.
 */
using System.Windows;

namespace GUI_App.UI
{
    /// <summary><para>Attached drop state of the file list's items and the navigation pane's rows, for their style triggers.</para></summary>
    public static class DropTargetBehavior
    {
        /// <summary>
        /// The registered name "IsDropTarget" must match the Get and Set method names so XAML can
        /// use the attached property.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached(
                "IsDropTarget", typeof(bool), typeof(DropTargetBehavior), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to None, so an element that has never been set reports no reorder position.
        /// </summary>
        public static readonly DependencyProperty ReorderPositionProperty =
            DependencyProperty.RegisterAttached(
                "ReorderPosition", typeof(DropReorderPosition), typeof(DropTargetBehavior),
                new PropertyMetadata(DropReorderPosition.None));

        public static bool GetIsDropTarget(DependencyObject element)
            => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(DependencyObject element, bool value)
            => element.SetValue(IsDropTargetProperty, value);

        public static DropReorderPosition GetReorderPosition(DependencyObject element)
            => (DropReorderPosition)element.GetValue(ReorderPositionProperty);

        public static void SetReorderPosition(DependencyObject element, DropReorderPosition value)
            => element.SetValue(ReorderPositionProperty, value);
    }
}

/*
 * Overlays an editable TextBox on the adorned element for in-place text editing. Callers fill
 * Editor, choose wrapping with SetWrap and place the box with SetBounds, and the arrange pass then
 * uses that rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GUI_App.UI;

internal sealed class InlineRenameAdorner : Adorner
{
    private Rect _bounds;

    public InlineRenameAdorner(UIElement adornedElement) : base(adornedElement)
    {
        IsHitTestVisible = true;
        Focusable = false;
        Editor = new TextBox
        {
            Padding = new Thickness(2, 0, 2, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Adding the editor as both visual and logical child lets it render, take input and
        // inherit resources; it is the only visual child this adorner reports.
        AddVisualChild(Editor);
        AddLogicalChild(Editor);
    }

    public TextBox Editor { get; }

    public void SetWrap(bool wrap)
    {
        Editor.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        Editor.HorizontalScrollBarVisibility = wrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        if (wrap)
        {
            Editor.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        }
    }

    public void SetBounds(Rect bounds)
    {
        _bounds = bounds;
        // Negative sizes are clamped to zero because WPF rejects negative Width and Height;
        // InvalidateArrange then places the editor at the new rectangle.
        Editor.Width = Math.Max(0, bounds.Width);
        Editor.Height = Math.Max(0, bounds.Height);
        InvalidateArrange();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => Editor;

    protected override Size MeasureOverride(Size constraint)
    {
        Editor.Measure(constraint);
        return base.MeasureOverride(constraint);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Editor.Arrange(_bounds);
        return finalSize;
    }
}

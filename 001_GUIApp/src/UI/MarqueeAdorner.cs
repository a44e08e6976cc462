/*
 * Draws a filled selection rectangle with a one-unit border over the adorned element. Show stores
 * the rectangle and requests a redraw, and a rectangle with zero or negative width or height draws
 * nothing.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GUI_App.UI;

internal sealed class MarqueeAdorner : Adorner
{
    private readonly Brush _fill;
    private readonly Pen _border;
    private Rect _rect;

    public MarqueeAdorner(UIElement adornedElement, Brush fill, Brush border) : base(adornedElement)
    {
        _fill = fill;
        _border = new Pen(border, 1);
        IsHitTestVisible = false;
    }

    public void Show(Rect rect)
    {
        _rect = rect;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_rect.Width <= 0 || _rect.Height <= 0)
        {
            return;
        }
        drawingContext.DrawRectangle(_fill, _border, _rect);
    }
}

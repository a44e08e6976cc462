/*
 * Virtualizing wrap layout for an ItemsControl in fixed-size cells. Rows flow fills each row left
 * to right and scrolls vertically; Columns flow fills each column top to bottom and scrolls
 * horizontally. The panel is its own IScrollInfo, so offsets are in pixels and every offset change
 * invalidates measure. MeasureOverride sizes the grid and extent, clamps the offsets, removes
 * containers outside the visible index range and generates those inside it. ArrangeOverride then
 * places each container at its cell minus the offsets. Containers stay in InternalChildren in item
 * order, which the generator-position arithmetic in CleanUpItems and RealizeRange depends on.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FileSystemItem = GUI_App.Core.Models.FileSystemItem;

namespace GUI_App.UI
{
    public enum WrapFlow { Rows, Columns }

    public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        public static readonly DependencyProperty FlowProperty =
            DependencyProperty.Register(nameof(Flow), typeof(WrapFlow), typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(WrapFlow.Rows, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public WrapFlow Flow
        {
            get => (WrapFlow)GetValue(FlowProperty);
            set => SetValue(FlowProperty, value);
        }

        public bool CanHorizontallyScroll { get; set; } = true;
        public bool CanVerticallyScroll { get; set; } = true;
        public ScrollViewer? ScrollOwner { get; set; }

        private Size _extent;
        private Size _viewport;
        private double _horizontalOffset;
        private double _verticalOffset;
        /// <summary>
        /// Grid dimensions from the last measure; GetItemBounds and GetVisibleRange read them, so
        /// they only hold after MeasureOverride has run.
        /// </summary>
        private int _columns = 1;
        private int _rows = 1;
        public int ColumnCount => _columns;
        public int RowCount => _rows;

        private ItemsControl? Owner => ItemsControl.GetItemsOwner(this);

        /// <summary>
        /// Tile width configured on the owning ItemsControl, or 120 when there is no owner or the
        /// value is zero or negative; CellHeight does the same with a default of 92.
        /// </summary>
        private double CellWidth
        {
            get
            {
                double configured = Owner is { } owner
                    ? ViewMetrics.GetTileWidth(owner)
                    : 0;
                return configured > 0 ? configured : 120;
            }
        }

        private double CellHeight
        {
            get
            {
                double configured = Owner is { } owner
                    ? ViewMetrics.GetTileHeight(owner)
                    : 0;
                return configured > 0 ? configured : 92;
            }
        }

        private double HorizontalStep
            => Math.Max(16, CellWidth);

        private double VerticalStep
            => Math.Max(16, CellHeight);

        /// <summary>
        /// Cells taller than 32 scroll one row per wheel notch; shorter cells scroll three rows,
        /// but never less than 24, so a height of 20 gives 60 and a height of 6 gives 24.
        /// </summary>
        private double WheelStep
            => CellHeight > 32 ? CellHeight : Math.Max(24, CellHeight * 3);

        protected override Size MeasureOverride(Size availableSize)
        {
            double cellWidth = CellWidth;
            double cellHeight = CellHeight;
            int itemCount = Owner?.Items.Count ?? 0;

            // An infinite size shrinks to one cell and a finite one is at least one cell, so the
            // column and row counts below are never zero.
            double viewportWidth = double.IsInfinity(availableSize.Width) ? cellWidth : Math.Max(availableSize.Width, cellWidth);
            double viewportHeight = double.IsInfinity(availableSize.Height) ? cellHeight : Math.Max(availableSize.Height, cellHeight);
            int columnsPerRow = Math.Max(1, (int)Math.Floor(viewportWidth / cellWidth));
            int rowsPerColumn = Math.Max(1, (int)Math.Floor(viewportHeight / cellHeight));

            // For example, a width of 500 with 120-pixel cells gives 4 columns, and 10 items then
            // need (10 + 3) / 4 = 3 rows.
            if (Flow == WrapFlow.Rows)
            {
                _columns = columnsPerRow;
                _rows = Math.Max(1, (itemCount + _columns - 1) / _columns);
            }
            else
            {
                _rows = rowsPerColumn;
                _columns = Math.Max(1, (itemCount + _rows - 1) / _rows);
            }

            _viewport = new Size(viewportWidth, viewportHeight);
            // The extent grows only along the flow axis and equals the viewport across it, so Rows
            // flow never scrolls horizontally and Columns flow never scrolls vertically.
            _extent = Flow == WrapFlow.Rows
                ? new Size(viewportWidth, Math.Max(_rows * cellHeight, viewportHeight))
                : new Size(Math.Max(_columns * cellWidth, viewportWidth), viewportHeight);

            // Fewer items or a larger viewport can leave offsets beyond the new extent, so they
            // are pulled back before the visible range is computed.
            CoerceOffsets();
            ScrollOwner?.InvalidateScrollInfo();

            if (itemCount == 0)
            {
                // With no items, every child's index lies outside the range -1 to -1, so all
                // containers are removed.
                CleanUpItems(-1, -1);
                return _viewport;
            }

            GetVisibleRange(cellWidth, cellHeight, viewportWidth, viewportHeight, itemCount, out int firstIndex, out int lastIndex);
            CleanUpItems(firstIndex, lastIndex);
            RealizeRange(firstIndex, lastIndex, cellWidth, cellHeight);

            // Returning the viewport rather than the extent makes the panel fill the available
            // space; the scroll owner reads the full size from ExtentWidth and ExtentHeight.
            return _viewport;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double cellWidth = CellWidth;
            double cellHeight = CellHeight;

            foreach (UIElement child in InternalChildren)
            {
                // Children the generator cannot map get an empty rectangle, so they take no space.
                int itemIndex = IndexOfContainer(child);
                if (itemIndex < 0)
                {
                    child.Arrange(new Rect(0, 0, 0, 0));
                    continue;
                }

                Rect bounds = GetItemBounds(itemIndex, cellWidth, cellHeight);
                bounds.Offset(-_horizontalOffset, -_verticalOffset);
                child.Arrange(bounds);
            }

            return finalSize;
        }

        /// <summary>
        /// In Rows flow, index 9 with 4 columns is column 1, row 2, at (120, 184) for 120 by 92
        /// cells; in Columns flow, index 9 with 4 rows is column 2, row 1.
        /// </summary>
        private Rect GetItemBounds(int index, double cellWidth, double cellHeight)
        {
            if (Flow == WrapFlow.Rows)
            {
                int column = index % _columns;
                int row = index / _columns;
                return new Rect(column * cellWidth, row * cellHeight, cellWidth, cellHeight);
            }

            int visualColumn = index / _rows;
            int visualRow = index % _rows;
            return new Rect(visualColumn * cellWidth, visualRow * cellHeight, cellWidth, cellHeight);
        }

        private void GetVisibleRange(double cellWidth, double cellHeight, double viewportWidth, double viewportHeight, int itemCount, out int firstIndex, out int lastIndex)
        {
            if (Flow == WrapFlow.Rows)
            {
                // For example, an offset of 150 with 92-pixel rows starts at row 1, and a
                // 400-pixel viewport covers ceil(4.35) + 1 = 6 rows, the extra one for a partly
                // visible row; with 4 columns, items 4 to 27 are realized.
                int firstRow = (int)Math.Floor(_verticalOffset / cellHeight);
                int visibleRows = (int)Math.Ceiling(viewportHeight / cellHeight) + 1;

                firstIndex = firstRow * _columns;
                lastIndex = Math.Min(itemCount - 1, ((firstRow + visibleRows) * _columns) - 1);
            }
            else
            {
                int firstColumn = (int)Math.Floor(_horizontalOffset / cellWidth);
                int visibleColumns = (int)Math.Ceiling(viewportWidth / cellWidth) + 1;

                firstIndex = firstColumn * _rows;
                lastIndex = Math.Min(itemCount - 1, ((firstColumn + visibleColumns) * _rows) - 1);
            }

            if (firstIndex < 0) firstIndex = 0;
            // An empty range is expressed as lastIndex = firstIndex - 1, which RealizeRange skips.
            if (lastIndex < firstIndex) lastIndex = firstIndex - 1;
        }

        private void RealizeRange(int firstIndex, int lastIndex, double cellWidth, double cellHeight)
        {
            if (lastIndex < firstIndex)
                return;

            IItemContainerGenerator generator = ItemContainerGenerator;
            GeneratorPosition position = generator.GeneratorPositionFromIndex(firstIndex);
            // An offset of 0 means firstIndex is already realized at child position.Index;
            // otherwise position.Index is the realized child before it, so new containers go one
            // slot later.
            int childIndex = position.Offset == 0 ? position.Index : position.Index + 1;

            // Starting at a realized item is allowed, so containers already present in the range
            // are returned as well and only re-measured.
            using (generator.StartAt(position, GeneratorDirection.Forward, true))
            {
                for (int itemIndex = firstIndex; itemIndex <= lastIndex; itemIndex++)
                {
                    UIElement? child = generator.GenerateNext(out bool isNewlyRealized) as UIElement;
                    // Stops when the generator has no more items to return.
                    if (child == null)
                        return;

                    if (isNewlyRealized)
                    {
                        // Inserting at childIndex keeps InternalChildren in item order, and
                        // PrepareItemContainer runs only after the child has joined the panel.
                        if (childIndex >= InternalChildren.Count)
                            AddInternalChild(child);
                        else
                            InsertInternalChild(childIndex, child);

                        generator.PrepareItemContainer(child);
                    }

                    // Every child in the range, new or reused, is measured at exactly one cell.
                    child.Measure(new Size(cellWidth, cellHeight));
                    childIndex++;
                }
            }
        }

        private int IndexOfContainer(UIElement child)
        {
            // Only the concrete ItemContainerGenerator offers IndexFromContainer; -1 makes the
            // caller treat the child as unmapped.
            if (ItemContainerGenerator is not ItemContainerGenerator generator)
                return -1;

            return generator.IndexFromContainer(child);
        }

        private void CleanUpItems(int firstIndex, int lastIndex)
        {
            IItemContainerGenerator generator = ItemContainerGenerator;

            // Walks backward so removing child i does not shift the positions still to be checked;
            // removing from the generator and from the children together keeps the two in step.
            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                GeneratorPosition position = new(i, 0);
                int itemIndex = generator.IndexFromGeneratorPosition(position);

                if (itemIndex < firstIndex || itemIndex > lastIndex)
                {
                    generator.Remove(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// For removed, replaced or moved items, the children at args.Position are taken out to
        /// match the generator, and Reset clears all children. Every change, adds included,
        /// triggers a new measure that regenerates the visible range.
        /// </summary>
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    if (args.Position.Index >= 0 && args.ItemUICount > 0)
                        RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;

                case NotifyCollectionChangedAction.Reset:
                    if (InternalChildren.Count > 0)
                        RemoveInternalChildRange(0, InternalChildren.Count);
                    break;
            }

            InvalidateMeasure();
        }

        public double ExtentWidth => _extent.Width;
        public double ExtentHeight => _extent.Height;
        public double ViewportWidth => _viewport.Width;
        public double ViewportHeight => _viewport.Height;
        public double HorizontalOffset => _horizontalOffset;
        public double VerticalOffset => _verticalOffset;

        /// <summary>
        /// Clamps to the range 0 to extent minus viewport; changes under 0.01 pixel are ignored so
        /// setting an equal offset again does not re-run measure.
        /// </summary>
        public void SetHorizontalOffset(double offset)
        {
            double maxOffset = Math.Max(0, _extent.Width - _viewport.Width);
            double clamped = Math.Max(0, Math.Min(offset, maxOffset));

            if (Math.Abs(clamped - _horizontalOffset) < 0.01)
                return;

            _horizontalOffset = clamped;
            InvalidateMeasure();
        }

        public void SetVerticalOffset(double offset)
        {
            double maxOffset = Math.Max(0, _extent.Height - _viewport.Height);
            double clamped = Math.Max(0, Math.Min(offset, maxOffset));

            if (Math.Abs(clamped - _verticalOffset) < 0.01)
                return;

            _verticalOffset = clamped;
            InvalidateMeasure();
        }

        /// <summary>
        /// Line steps are one cell, at least 16 pixels; page steps are 90% of the viewport, so part
        /// of the previous page stays in view.
        /// </summary>
        public void LineUp() => SetVerticalOffset(_verticalOffset - VerticalStep);
        public void LineDown() => SetVerticalOffset(_verticalOffset + VerticalStep);
        public void LineLeft() => SetHorizontalOffset(_horizontalOffset - HorizontalStep);
        public void LineRight() => SetHorizontalOffset(_horizontalOffset + HorizontalStep);
        public void PageUp() => SetVerticalOffset(_verticalOffset - ViewportHeight * 0.9);
        public void PageDown() => SetVerticalOffset(_verticalOffset + ViewportHeight * 0.9);
        public void PageLeft() => SetHorizontalOffset(_horizontalOffset - ViewportWidth * 0.9);
        public void PageRight() => SetHorizontalOffset(_horizontalOffset + ViewportWidth * 0.9);

        /// <summary>
        /// In Columns flow the vertical wheel scrolls horizontally, since only that axis can scroll
        /// there.
        /// </summary>
        public void MouseWheelUp()
        {
            if (Flow == WrapFlow.Columns)
                SetHorizontalOffset(_horizontalOffset - HorizontalStep);
            else
                SetVerticalOffset(_verticalOffset - WheelStep);
        }

        public void MouseWheelDown()
        {
            if (Flow == WrapFlow.Columns)
                SetHorizontalOffset(_horizontalOffset + HorizontalStep);
            else
                SetVerticalOffset(_verticalOffset + WheelStep);
        }

        public void MouseWheelLeft() => SetHorizontalOffset(_horizontalOffset - HorizontalStep);
        public void MouseWheelRight() => SetHorizontalOffset(_horizontalOffset + HorizontalStep);

        /// <summary>
        /// Scrolls the container's item into view by index and returns the rectangle unchanged;
        /// visuals that are not item containers are left alone.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual is not UIElement element)
                return rectangle;

            int itemIndex = IndexOfContainer(element);
            if (itemIndex < 0)
                return rectangle;

            ScrollIndexIntoView(itemIndex);
            return rectangle;
        }

        /// <summary>
        /// The bounds come from the index alone, so this also works for items that have no
        /// container yet.
        /// </summary>
        protected override void BringIndexIntoView(int index) => ScrollIndexIntoView(index);

        private void ScrollIndexIntoView(int index)
        {
            // Before the first measure the viewport is zero, so nothing is scrolled.
            if (index < 0 || _viewport.Width <= 0 || _viewport.Height <= 0)
                return;

            Rect bounds = GetItemBounds(index, CellWidth, CellHeight);

            // Moves the least distance along the flow axis: an item before the view aligns with
            // its start, and one past it aligns with its end.
            if (Flow == WrapFlow.Rows)
            {
                if (bounds.Top < _verticalOffset)
                    SetVerticalOffset(bounds.Top);
                else if (bounds.Bottom > _verticalOffset + _viewport.Height)
                    SetVerticalOffset(bounds.Bottom - _viewport.Height);
            }
            else
            {
                if (bounds.Left < _horizontalOffset)
                    SetHorizontalOffset(bounds.Left);
                else if (bounds.Right > _horizontalOffset + _viewport.Width)
                    SetHorizontalOffset(bounds.Right - _viewport.Width);
            }
        }

        /// <summary>
        /// Offset clamp used by MeasureOverride; it writes the fields directly, without the measure
        /// invalidation that SetHorizontalOffset and SetVerticalOffset trigger.
        /// </summary>
        private void CoerceOffsets()
        {
            double maxHorizontal = Math.Max(0, _extent.Width - _viewport.Width);
            double maxVertical = Math.Max(0, _extent.Height - _viewport.Height);
            _horizontalOffset = Math.Max(0, Math.Min(_horizontalOffset, maxHorizontal));
            _verticalOffset = Math.Max(0, Math.Min(_verticalOffset, maxVertical));
        }
    }
}

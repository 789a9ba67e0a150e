/*
 * Lays out items in fixed-width columns with one shared row height, and creates containers only
 * for the rows near the viewport. It implements vertical-only scrolling itself. MeasureOverride
 * works out the column count and the visible index range, discards containers outside that range,
 * generates the missing ones, and updates the row height from the tallest realized child.
 * ArrangeOverride places each child from its item index. Every scroll method changes
 * VerticalOffset and invalidates measure, so the next measure pass realizes the new range.
 * _columns and _rowHeight are shared by layout, scrolling and MakeVisible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace InsulationResistanceOnlineMonitor
{
    public class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        #region 依赖属性
        /// <summary>
        /// Defaults to 470 pixels. Because of AffectsMeasure, a change recomputes the column count.
        /// </summary>
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register("ItemWidth", typeof(double), typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(470.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// 面板中每一列的宽度（像素）。面板根据实际可用宽度计算列数，
        /// 每个单元格按此宽度排列。
        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            set => SetValue(ItemWidthProperty, value);
        }
        #endregion

        #region 状态与缓存
        /// <summary>
        /// Set by MeasureOverride and never below 1, so division and modulo by it are always
        /// defined.
        /// </summary>
        private int _columns = 1;
        private double _rowHeight = 200;    // 单元格实际测量出的高度，首次渲染后才是真实值
        private int _totalItems;
        #endregion

        #region IScrollInfo 实现
        public ScrollViewer ScrollOwner { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth { get; private set; }
        public double ExtentHeight { get; private set; }
        public double ViewportWidth { get; private set; }
        public double ViewportHeight { get; private set; }
        public double HorizontalOffset { get; private set; }
        public double VerticalOffset { get; private set; }

        // 向面板添加子项的防御性方法。
        // 若元素已挂在其他父级下（会抛 "Element is already the child of another element"），
        // 先把它从原来的父级摘下来再接管。
        private void AddChildSafely(UIElement child)
        {
            if (child == null) return;
            // An element that is already a child is left where it is, so regenerated containers
            // are not added twice.
            if (InternalChildren.Contains(child)) return;
            UIElement parent = VisualTreeHelper.GetParent(child) as UIElement;
            if (parent != null && parent != this)
            {
                if (parent is Panel panel) panel.Children.Remove(child);
                else if (parent is ContentControl cc && cc.Content == child) cc.Content = null;
                else if (parent is ContentPresenter cp && cp.Content == child) cp.Content = null;
                else if (parent is Decorator dec && dec.Child == child) dec.Child = null;
            }
            AddInternalChild(child);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var owner = ItemsControl.GetItemsOwner(this);
            // With no owning ItemsControl, the item count is zero and nothing is generated.
            _totalItems = owner?.Items?.Count ?? 0;

            // Reading InternalChildren connects the panel to its generator, which is null until then.
            _ = InternalChildren;
            var generator = ItemContainerGenerator;
            if (generator == null) return new Size(0, 0);
            var cg = generator as System.Windows.Controls.ItemContainerGenerator;

            // A non-positive ItemWidth is treated as 1 to avoid dividing by zero.
            double itemW = ItemWidth > 0 ? ItemWidth : 1;
            // For example, a width of 1000 with 470-pixel items gives floor(2.13) = 2 columns. A
            // width smaller than one item still gives 1 column.
            _columns = Math.Max(1, (int)Math.Floor(availableSize.Width / itemW));
            // For example, 5 items in 2 columns need ceil(2.5) = 3 rows.
            int totalRows = _totalItems == 0 ? 0 : (int)Math.Ceiling(_totalItems / (double)_columns);

            ViewportWidth = availableSize.Width;
            // An unbounded height yields a viewport height of 0.
            ViewportHeight = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;

            // 1) 计算当前滚动位置对应的可见行范围
            int firstVisibleRow = _rowHeight > 0 ? (int)Math.Floor(VerticalOffset / _rowHeight) : 0;
            // Two extra rows are kept as a buffer. For example, a row height of 200, an offset of
            // 450 and a viewport of 500 give first row 2 and count ceil(2.5) + 2 = 5.
            int visibleRowCount = _rowHeight > 0 ? (int)Math.Ceiling(ViewportHeight / _rowHeight) + 2 : 2;
            firstVisibleRow = Math.Max(0, Math.Min(firstVisibleRow, Math.Max(0, totalRows - 1)));
            // When there are no rows, this is -1, and the generation step below is skipped.
            int lastVisibleRow = Math.Min(totalRows - 1, firstVisibleRow + visibleRowCount);

            int firstVisibleIndex = firstVisibleRow * _columns;
            // Continuing the example with 2 columns, rows 2 to 7 map to indexes 4 to 15, capped at
            // the last item.
            int lastVisibleIndex = Math.Min(_totalItems - 1, (lastVisibleRow + 1) * _columns - 1);

            // 2) 先把已经生成但已经滚出可见区的容器清掉
            if (cg != null && InternalChildren.Count > 0)
            {
                // The loop walks backwards so that removing a child does not shift the indexes
                // still to be visited.
                for (int i = InternalChildren.Count - 1; i >= 0; i--)
                {
                    UIElement child = InternalChildren[i];
                    int itemIndex = cg.IndexFromContainer(child);
                    if (itemIndex < 0 || itemIndex < firstVisibleIndex || itemIndex > lastVisibleIndex)
                    {
                        // Containers that the generator no longer knows are only detached from the
                        // panel. Failures from the generator are ignored.
                        if (itemIndex >= 0)
                        {
                            GeneratorPosition pos = generator.GeneratorPositionFromIndex(itemIndex);
                            try { generator.Remove(pos, 1); } catch { }
                        }
                        RemoveInternalChildRange(i, 1);
                    }
                }
            }

            // 3) 只生成可见区需要的新容器（滚动回上边时也会重新生成这里面已丢弃的）
            if (_totalItems > 0 && lastVisibleIndex >= firstVisibleIndex)
            {
                GeneratorPosition startPosition;
                // The position (-1, 0) means "before the first item".
                if (firstVisibleIndex == 0)
                {
                    startPosition = new GeneratorPosition(-1, 0);
                }
                else
                {
                    var p = generator.GeneratorPositionFromIndex(firstVisibleIndex);
                    startPosition = (p.Index == -1 && p.Offset == 0) ? new GeneratorPosition(-1, 0) : p;
                }

                // allowStartingAtRealizedItem is true, so containers that are already realized
                // come back with newlyRealized false and are not prepared again.
                using (generator.StartAt(startPosition, GeneratorDirection.Forward, true))
                {
                    for (int i = firstVisibleIndex; i <= lastVisibleIndex; i++)
                    {
                        bool newlyRealized;
                        UIElement child = generator.GenerateNext(out newlyRealized) as UIElement;
                        if (child != null)
                        {
                            AddChildSafely(child);
                            if (newlyRealized) generator.PrepareItemContainer(child);
                            // Each child is measured at the column width with unbounded height, so
                            // DesiredSize gives its natural height.
                            child.Measure(new Size(itemW, double.PositiveInfinity));
                        }
                    }
                }
            }

            // 4) 测量后取所有单元格中最高的高度作为统一行高，这样行才会对齐
            double measuredRowHeight = 0;
            // The row height is the tallest realized child, so it can grow or shrink between
            // passes. The visible range above used the previous value.
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                if (child != null && child.DesiredSize.Height > measuredRowHeight)
                    measuredRowHeight = child.DesiredSize.Height;
            }
            if (measuredRowHeight > 0) _rowHeight = measuredRowHeight;
            else if (_rowHeight <= 0) _rowHeight = 200;

            // The extent is returned as the desired size. For example, 3 rows of 200 give a height
            // of 600.
            ExtentWidth = _columns * itemW;
            ExtentHeight = totalRows * _rowHeight;
            return new Size(ExtentWidth, ExtentHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double itemW = ItemWidth > 0 ? ItemWidth : 1;
            var cg = ItemContainerGenerator as System.Windows.Controls.ItemContainerGenerator;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                if (child == null) continue;
                int itemIndex = cg != null ? cg.IndexFromContainer(child) : -1;
                if (itemIndex < 0) continue;

                // For example, item 5 in 2 columns goes to row 2 at x = 470 and y = 400 minus the
                // scroll offset.
                int row = itemIndex / _columns;
                double x = (itemIndex % _columns) * itemW;
                double y = row * _rowHeight - VerticalOffset;
                // 保持行对齐：每个单元格高度 = 统一行高，宽度 = ItemWidth
                child.Arrange(new Rect(x, y, itemW, _rowHeight));
            }
            return finalSize;
        }
        #endregion

        #region 数据变化时重置虚拟化缓存
        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset
                && InternalChildren.Count > 0)
            {
                // The generator has already dropped its containers on a Reset, so Remove finds no
                // realized items and throws; only the panel's children are left to remove.
                try { ItemContainerGenerator?.Remove(new GeneratorPosition(0, 0), InternalChildren.Count); } catch { }
                // All children are detached, so the next measure regenerates from scratch.
                RemoveInternalChildRange(0, InternalChildren.Count);
            }
            base.OnItemsChanged(sender, args);
            // 新增/删除后重新测量
            InvalidateMeasure();
            // The ScrollViewer rereads the extent and offset, because the item count has changed.
            ScrollOwner?.InvalidateScrollInfo();
            // 在渲染优先级再触发一次重算
            Dispatcher.BeginInvoke(new Action(() => { InvalidateMeasure(); ScrollOwner?.InvalidateScrollInfo(); }),
                System.Windows.Threading.DispatcherPriority.Render);
        }
        #endregion

        #region IScrollInfo 方法实现（只支持垂直滚动，横向固定为 0）
        /// <summary>
        /// One line scrolls one row, a page scrolls one viewport, and a wheel notch scrolls three
        /// rows. Horizontal scrolling does nothing.
        /// </summary>
        public void LineUp() { SetVerticalOffset(VerticalOffset - _rowHeight); }
        public void LineDown() { SetVerticalOffset(VerticalOffset + _rowHeight); }
        public void LineLeft() { }
        public void LineRight() { }
        public void PageUp() { SetVerticalOffset(VerticalOffset - ViewportHeight); }
        public void PageDown() { SetVerticalOffset(VerticalOffset + ViewportHeight); }
        public void PageLeft() { }
        public void PageRight() { }
        public void MouseWheelUp() { SetVerticalOffset(VerticalOffset - _rowHeight * 3); }
        public void MouseWheelDown() { SetVerticalOffset(VerticalOffset + _rowHeight * 3); }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }

        public void SetHorizontalOffset(double offset) { }  // 固定不横向滚动

        public void SetVerticalOffset(double offset)
        {
            // The offset is clamped. A negative offset, or content that fits the viewport, gives
            // 0. An offset past the end gives ExtentHeight minus ViewportHeight, so for example an
            // extent of 600 and a viewport of 500 cap the offset at 100.
            if (offset < 0 || ViewportHeight >= ExtentHeight)
                offset = 0;
            else if (offset + ViewportHeight >= ExtentHeight)
                offset = ExtentHeight - ViewportHeight;

            // Changes of 0.001 or less are ignored. A real change triggers a new measure so the
            // realized rows follow the scroll.
            if (Math.Abs(offset - VerticalOffset) > 0.001)
            {
                VerticalOffset = offset;
                InvalidateMeasure();
                ScrollOwner?.InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Only realized children are handled, and the view scrolls just far enough to show the
        /// whole row. For example, item 6 in 2 columns with a row height of 200 sits at 600. With
        /// an offset of 0 and a viewport of 500, the offset becomes 300. The rectangle is returned
        /// unchanged.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            if (visual != null && visual != this && visual is UIElement element
                && InternalChildren.Contains(element))
            {
                var cg = ItemContainerGenerator as System.Windows.Controls.ItemContainerGenerator;
                int itemIndex = cg != null ? cg.IndexFromContainer(element) : -1;
                if (itemIndex >= 0)
                {
                    // Integer division gives the row before it is multiplied by the row height.
                    double newOffset = itemIndex / _columns * _rowHeight;
                    if (newOffset < VerticalOffset)
                        SetVerticalOffset(newOffset);
                    else if (newOffset + _rowHeight > VerticalOffset + ViewportHeight)
                        SetVerticalOffset(newOffset + _rowHeight - ViewportHeight);
                }
            }
            return rectangle;
        }
        #endregion
    }
}

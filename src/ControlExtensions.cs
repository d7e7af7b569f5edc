/*
 * Draws the dotted connector lines and the plus/minus expander box for one row of a WPF tree shown
 * in a list. The row comes from DataContext, and the element's width grows with the row's nesting
 * level. When the element joins a visual tree, it finds its nearest ItemsControl ancestor; that
 * control's Foreground and Background supply the pen and fill colours. Pens are held in a cache
 * that is stored on the row collection's view model and shared by every row that uses it. A left
 * click on a row that has children toggles its Collapsed flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal class TreeLineElement : FrameworkElement
{
    /// <summary>
    /// ImageIndent is the horizontal step per nesting level, NodeWidth is the base width, and
    /// NodeMargin is the x offset of the level-0 connector.
    /// </summary>
    const int ImageIndent = 19;
    const int NodeWidth = 16;
    const int NodeMargin = 8;
    Control owner;

    TreeItem Row { get { return DataContext as TreeItem; } }

    public TreeLineElement()
    {
        // Aliased edges keep the one-pixel dotted lines sharp instead of blurred across two
        // pixels.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var row = Row;
        if (row == null) return base.MeasureOverride(availableSize);
        // Only the width matters here, for example Level 2 gives 16 + 2*19 = 54. A height of 0
        // lets the row's other content decide the height.
        return new Size(NodeWidth + row.Level * ImageIndent, 0);
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        owner = null;
        try
        {
            // Walks up the visual tree from this element. The owner is cleared first, so an
            // element with no ItemsControl ancestor draws nothing.
            for (DependencyObject element = this; element != null; element = VisualTreeHelper.GetParent(element))
            {
                var listView = element as ListView;
                if (listView != null)
                {
                    owner = listView;
                    break;
                }

                var treeView = element as ItemsControl;
                if (treeView != null)
                {
                    owner = treeView;
                    break;
                }
            }
        }
        catch { }
    }
    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // The toggle only applies to rows whose state reports children, so clicks on leaf rows do
        // nothing.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && Row != null && Row.CreateState().HasChildren)
            Row.Collapsed = !Row.Collapsed;
    }

    protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The measured width depends on the row's Level, so a new DataContext must trigger a new
        // measure.
        if (e.Property == DataContextProperty) InvalidateMeasure();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (Row != null && owner != null)
        {
            var data = Row.CreateState();
            // The pen cache is created lazily by the first row that renders, then reused by later
            // rows through the view model.
            var penCache = Row.ParentCollection.ViewModel.PenCache as PenCache;
            if (penCache == null)
            {
                Row.ParentCollection.ViewModel.PenCache = penCache = new PenCache(owner);
            }
            var solidPen = penCache.SolidPen;
            var dotPen = penCache.DotPen;
            // With Depth 2 the connector sits at x = 2*19 + 8 = 46. With ActualHeight 20, y = 20/2
            // + 1 = 11, so it sits near the vertical middle.
            int x = (data.Depth * ImageIndent) + NodeMargin;
            int y = (int)(Math.Round(ActualHeight) / 2) + 1;
            // Selected rows skip all connector lines, but they still get the expander box below.
            if (!Row.Selected)
            {
                var bounds = ActualWidth - x;
                if (bounds > 0)
                {
                    // The rectangle reaches one pixel above and below the row, so vertical
                    // segments meet those of the neighbouring rows without gaps.
                    Rect rec = new Rect(x, -1, bounds, ActualHeight + 2);

                    drawingContext.DrawSegment(dotPen, rec.Left, y, rec.Right, y);
                    // A middle item draws both up and down. A first item below the root also
                    // connects up to its parent. The first root item draws only down, and any last
                    // item only up, so a single root item draws no vertical line.
                    if ((data.IsLastVisible == false && data.IsFirstVisible == false) ||
                        (data.IsLastVisible == false && data.IsFirstVisible && data.Depth != 0))
                    {
                        drawingContext.DrawSegment(dotPen, rec.Left, y, rec.Left, rec.Bottom);
                        drawingContext.DrawSegment(dotPen, rec.Left, y, rec.Left, rec.Top);
                    }
                    else if (data.IsLastVisible == false && data.IsFirstVisible && data.Depth == 0)
                        drawingContext.DrawSegment(dotPen, rec.Left, y, rec.Left, rec.Bottom);
                    else if ((data.IsLastVisible && data.IsFirstVisible == false) ||
                        (data.IsLastVisible && data.IsFirstVisible && data.Depth != 0))
                        drawingContext.DrawSegment(dotPen, rec.Left, y, rec.Left, rec.Top);

                    // Each set bit i of VisibilityMask draws a full-height line in the column of
                    // level i. The loop covers bits 0 to 62, and DeepLevels lists further levels
                    // that need the same line.
                    for (int i = 0; i < 63; i++)
                    {
                        if (((long)data.VisibilityMask & ((long)1 << i)) != 0)
                        {
                            rec.X = NodeMargin + i * ImageIndent;
                            drawingContext.DrawSegment(dotPen, rec.Left, rec.Top, rec.Left, rec.Bottom);
                        }
                    }
                    if (data.DeepLevels != null)
                        foreach (int iSegment in data.DeepLevels)
                        {
                            rec.X = NodeMargin + iSegment * ImageIndent;
                            drawingContext.DrawSegment(dotPen, rec.Left, rec.Top, rec.Left, rec.Bottom);
                        }
                }
            }
            if (data.HasChildren)
            {
                // The 8x8 box is centred on (x,y) and filled with the owner's background, so it
                // covers the lines beneath it. The horizontal bar runs from x-3 to x+2 and forms
                // the minus sign.
                drawingContext.DrawRectangle(owner.Background, solidPen, new Rect(x - 4, y - 4, 8, 8));
                int offset = 3;
                drawingContext.DrawLine(solidPen, new Point(x - offset, y), new Point(x + offset - 1, y));
                if (data.IsCollapsed)
                {
                    // A vertical bar is added only for collapsed rows, which turns the minus into
                    // a plus.
                    drawingContext.DrawLine(solidPen, new Point(x, y - offset), new Point(x, y + offset - 1));
                }
            }
        }
        base.OnRender(drawingContext);
    }

    /// <summary>
    /// Rebuilds its pens whenever the owner's Foreground brush changes, comparing brush references,
    /// so theme or colour changes reach the lines on the next render.
    /// </summary>
    class PenCache
    {
        Brush _borderBrush;
        Pen _fullPen;
        Pen _dottedPen;
        Control _owner;

        public PenCache(Control owner) { _owner = owner; }

        public Pen SolidPen
        {
            get
            {
                if (_fullPen == null || _owner.Foreground != _borderBrush)
                {
                    _borderBrush = _owner.Foreground;
                    _fullPen = new Pen(_borderBrush, 1.0);
                }
                return _fullPen;
            }
        }

        public Pen DotPen
        {
            get
            {
                if (_dottedPen == null || _owner.Foreground != _borderBrush)
                {
                    _borderBrush = _owner.Foreground;
                    _dottedPen = new Pen(_borderBrush, 1.0) { DashStyle = System.Windows.Media.DashStyles.Dot };
                }
                return _dottedPen;
            }
        }
    }
}

static class DrawingContextExtensions
{
    /// <summary>
    /// A wrapper that takes the DrawLine endpoints as separate numbers.
    /// </summary>
    public static void DrawSegment(this DrawingContext dc, Pen pen, double x1, double y1, double x2, double y2)
    {
        dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
    }
}

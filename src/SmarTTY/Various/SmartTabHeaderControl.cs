/*
 * Tab strip control that lays tabs along one edge of the control and paints them as rounded shapes
 * hanging off a thin header band. CalcWidths measures each tab's text and icon to fill in its
 * TabEntry offset, width and visibility along the strip. OnPaint, DoPaintText and OnMouseMove all
 * read those cached values, so UpdateSizes must run after any change to the tab list, a tab's
 * text, the orientation or the control size. When tabs overflow, the strip reserves room for two
 * arrows; clicking an arrow moves the first laid-out tab by one. Unselected tabs are painted first
 * and the selected tab last, on top of the header band, while clicks are reported through
 * TabClicked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using VisualTTY;

public class SmartTabHeader : UserControl
{
    /// <summary>
    /// Caller-side tab description; the header only reads Text and Icon and listens for text
    /// changes.
    /// </summary>
    public class TabItem
    {
        private string _text;
        private EventHandler textChanged;

        public string Text
        {
            get { return _text; }
            // Raises TextChanged on every assignment, even when the value is unchanged, so each
            // set triggers a relayout in the owning header.
            set
            {
                _text = value;
                if (textChanged != null)
                    textChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Optional icon. Its width, or its height for side strips, plus 3 pixels is reserved in
        /// front of the text.
        /// </summary>
        public Image Icon;

        /// <summary>
        /// Lock-free subscription: each accessor swaps the delegate in with CompareExchange and
        /// retries whenever another thread replaced it in between.
        /// </summary>
        public event EventHandler TextChanged
        {
            add
            {
                EventHandler snapshot = textChanged;
                EventHandler eventHandler;
                do
                {
                    eventHandler = snapshot;
                    EventHandler updated = (EventHandler)Delegate.Combine(eventHandler, value);
                    snapshot = Interlocked.CompareExchange(ref textChanged, updated, eventHandler);
                }
                while ((object)snapshot != eventHandler);
            }

            remove
            {
                EventHandler snapshot = textChanged;
                EventHandler eventHandler;
                do
                {
                    eventHandler = snapshot;
                    EventHandler updated = (EventHandler)Delegate.Remove(eventHandler, value);
                    snapshot = Interlocked.CompareExchange(ref textChanged, updated, eventHandler);
                }
                while ((object)snapshot != eventHandler);
            }
        }

    }

    /// <summary>
    /// Per-tab layout cache filled in by CalcWidths. Left and Width run along the strip axis: X for
    /// Top and Bottom, Y for Left and Right.
    /// </summary>
    private class TabEntry
    {
        public TabItem Tab;

        public int Left;

        /// <summary>
        /// Pixels reserved for the icon: 0 without an icon, otherwise 3 plus the icon extent along
        /// the strip.
        /// </summary>
        public int IconSpace;

        public int Width;

        /// <summary>
        /// False for tabs before firstItem and for every tab after the first one that overflows;
        /// hidden tabs are skipped by painting and hit-testing.
        /// </summary>
        public bool Visible;
    }

    public delegate void TabClickHandler(SmartTabHeader sender, int index, TabItem item, MouseButtons button);

    /// <summary>
    /// Index of the first tab laid out; CalcWidths hides all tabs before it. The arrows change it
    /// only while scrolling is shown.
    /// </summary>
    private int firstItem = 0;
    /// <summary>
    /// Selected tab index, or -1 when the list is empty (see SelectedIndex).
    /// </summary>
    private int selectedItem = 0;

    private List<TabEntry> items = new List<TabEntry>();
    /// <summary>
    /// Header band gradient, also used for the selected tab's interior so the tab blends into the
    /// band.
    /// </summary>
    public Color HeaderGradientStart = Color.FromArgb(255, 255, 255);
    public Color HeaderGradientEnd = Color.FromArgb(170, 170, 170);
    public Color BorderColor = Color.FromArgb(145, 145, 145);
    public Color TabFillColor = Color.FromArgb(230, 230, 230);
    /// <summary>
    /// Gradient for unselected tabs that are not under the mouse.
    /// </summary>
    public Color InactiveTabStart = Color.FromArgb(126, 126, 126);
    public Color InactiveTabEnd = Color.FromArgb(230, 230, 230);
    /// <summary>
    /// Gradient for the unselected tab under the mouse. The Math.Min calls clamp the blue
    /// component: 166 stays 166, and 270 becomes 255 in the end color.
    /// </summary>
    public Color ActiveTabStart = Color.FromArgb(116, 116, Math.Min(255, 166));
    public Color ActiveTabEnd = Color.FromArgb(220, 220, Math.Min(255, 270));

    private HeaderOrientation headerOrientation = HeaderOrientation.Bottom;

    /// <summary>
    /// Radius of the rounded tab corners in GetOutlinePath.
    /// </summary>
    const int CornerSize = 5;
    /// <summary>
    /// Margin for the scroll-arrow tips, also used as the icon offset in DoPaintText.
    /// </summary>
    const int SideSize = 5;
    /// <summary>
    /// Thickness of the header band along the inner edge of the strip; tabs start just past it.
    /// </summary>
    const int HeaderThickness = 3;
    /// <summary>
    /// Gap left between consecutive tabs by CalcWidths.
    /// </summary>
    const int ItemSpacing = 3;
    private StringFormat formatHor;

    /// <summary>
    /// Added to every tab width on top of the text and icon space.
    /// </summary>
    const int ItemPadding = 10;

    private bool showScroll = false;
    private bool scrollLeft = false;
    /// <summary>
    /// Tab under the mouse, or -1; set only by OnMouseMove and OnMouseLeave.
    /// </summary>
    private int mouseoverIndex = -1;
    /// <summary>
    /// -1 over the start arrow zone, 1 over the end zone, 0 elsewhere. OnMouseClick uses it as the
    /// step for firstItem.
    /// </summary>
    private int mouseoverArrow = 0;
    private TabClickHandler tabClicked;
    private IContainer components;
    public SmartTabHeader()
    {
        InitializeComponent();
        // Double-buffered painting done entirely in WM_PAINT, so the full repaint in OnPaint does
        // not flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // Text format that centers each tab label both horizontally and vertically in its layout
        // rectangle.
        formatHor = (StringFormat)StringFormat.GenericTypographic.Clone();
        formatHor.LineAlignment = StringAlignment.Center;
        formatHor.Alignment = StringAlignment.Center;
    }

    public HeaderOrientation Orientation
    {
        get
        {
            return headerOrientation;
        }

        set
        {
            // Layout depends on which axis is the strip axis, so orientation changes relayout and
            // repaint.
            headerOrientation = value;
            UpdateSizes();
            Invalidate();
        }
    }

    /// <summary>
    /// Two-pass layout. First it tries laying out everything from the first tab with no arrows. If
    /// that overflows, it restores the previous first tab, reserves arrow space and lays out again.
    /// When all tabs fit, firstItem is therefore reset to 0 and the arrows disappear.
    /// </summary>
    private void UpdateSizes()
    {
        int oldFirstItem = firstItem;
        this.firstItem = 0;
        this.showScroll = false;
        bool newShowScroll;
        CalcWidths(out newShowScroll);
        if (newShowScroll)
        {
            // The previous first tab is clamped to the last index. For example, with 3 tabs left
            // after a removal, an old value of 5 becomes 2; an empty list gives -1, which the next
            // check turns into 0.
            this.firstItem = Math.Min(oldFirstItem, items.Count - 1);
            this.showScroll = true;
            if (this.firstItem == -1)
            {
                this.firstItem = 0;
            }

            // The overflow result of this second pass is not used; showScroll stays on because the
            // first pass already overflowed.
            CalcWidths(out newShowScroll);
        }

        Invalidate();
    }

    /// <summary>
    /// Calculates width for items starting with the firstItem.
    /// Omits last items if they do not fit - sets doesNotFit to true if that happens.
    /// </summary>
    /// <param name='doesNotFit'>
    /// True if some items did not fit.
    /// </param>
    private void CalcWidths(out bool doesNotFit)
    {
        // curPosition runs along the strip, and otherAxis is the limit the end of a tab may reach.
        int curPosition = 0;
        int otherAxis = 0;
        bool vertical;
        switch (headerOrientation)
        {
            default:
            case HeaderOrientation.Bottom:
            case HeaderOrientation.Top:
                {
                    vertical = false;
                    otherAxis = Width;
                    if (showScroll)
                    {
                        // Reserves the strip thickness for the two arrows. Tabs start half a
                        // thickness in, and the end limit drops by a whole thickness. For example,
                        // Width 491 and Height 23 give tabs the range from 11 to 468.
                        otherAxis -= Height;
                        curPosition += Height / 2;
                    }

                    break;
                }

            case HeaderOrientation.Left:
            case HeaderOrientation.Right:
                {
                    vertical = true;
                    otherAxis = Height;
                    if (showScroll)
                    {
                        otherAxis -= Width;
                        curPosition += Width / 2;
                    }

                    break;
                }
        }

        doesNotFit = false;
        // Measuring text needs a Graphics, created here from the control's own window.
        using (Graphics g = Graphics.FromHwnd(Handle))
        {
            bool doesNotFitYet = false;
            for (int i = 0; i < items.Count; ++i)
            {
                // Once one tab overflows, every later tab is hidden too, even a shorter one that
                // would still fit.
                if ((i < firstItem) || doesNotFitYet)
                {
                    items[i].Visible = false;
                    continue;
                }

                SizeF sizef = g.MeasureString(items[i].Tab.Text, Font);
                Size size = Size.Ceiling(sizef);
                int width = size.Width;
                int extraSpace = 0;
                Image image = items[i].Tab.Icon;
                if (image != null)
                {
                    extraSpace = 3 + (vertical ? image.Height : image.Width);
                    width += extraSpace;
                }

                // For example, text measured at 40 pixels with a 16-pixel-wide icon gives 40 + 19
                // + 10 = 69, and the next tab starts 69 + 3 = 72 pixels further on.
                width += ItemPadding;
                // A tab that would end past the limit is hidden and reported through doesNotFit.
                if (curPosition + width > otherAxis)
                {
                    doesNotFitYet = true;
                    items[i].Visible = false;
                    doesNotFit = true;
                    continue;
                }

                items[i].Left = curPosition;
                items[i].IconSpace = extraSpace;
                items[i].Width = width;
                items[i].Visible = true;
                curPosition += width + ItemSpacing;
            }
        }
    }

    /// <summary>
    /// Subscribes to text changes so renaming a tab relayouts the strip.
    /// </summary>
    public void AddTab(TabItem item)
    {
        TabEntry entry = new TabEntry();
        entry.Tab = item;
        item.TextChanged += HandleItemTextChanged;
        items.Add(entry);
        UpdateSizes();
    }

    public void RemoveTab(int i)
    {
        // List.RemoveAt throws for an index outside the list.
        items.RemoveAt(i);
        UpdateSizes();
    }

    void HandleItemTextChanged(object sender, EventArgs e)
    {
        UpdateSizes();
    }

    /// <summary>
    /// Replaces the whole tab list. Handlers are detached from the old tabs first, so their later
    /// text changes no longer relayout this control.
    /// </summary>
    public void SetTabs(IEnumerable<TabItem> items, int selectedIndex)
    {
        foreach (TabEntry item in this.items)
        {
            item.Tab.TextChanged -= HandleItemTextChanged;
        }

        this.items.Clear();
        // Here items is the parameter; this.items is the field being refilled.
        foreach (TabItem item in items)
        {
            TabEntry entry = new TabEntry();
            entry.Tab = item;
            item.TextChanged += HandleItemTextChanged;
            this.items.Add(entry);
        }

        UpdateSizes();
        // Set after the relayout and clamped by SelectedIndex, so an index past the end selects
        // the last tab.
        this.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Builds an open path along the three sides of the bounds that face away from the header band,
    /// with rounded corners on the outer side; the side touching the band is left open.
    /// stretchOuterBy moves only those three sides, so a negative value shrinks the shape without
    /// lifting it off the band.
    /// </summary>
    private GraphicsPath GetOutlinePath(Rectangle outerBounds, int stretchOuterBy)
    {
        GraphicsPath path = new GraphicsPath();

        int top = outerBounds.Top;
        int left = outerBounds.Left;
        int right = outerBounds.Right;
        int bottom = outerBounds.Bottom;

        if (stretchOuterBy != 0)
        {
            // For example, Bottom with -1 keeps the top edge, moves left in by 1, right in by 1
            // and bottom up by 1.
            if (headerOrientation != HeaderOrientation.Bottom)
            {
                top -= stretchOuterBy;
            }

            if (headerOrientation != HeaderOrientation.Right)
            {
                left -= stretchOuterBy;
            }

            if (headerOrientation != HeaderOrientation.Left)
            {
                right += stretchOuterBy;
            }

            if (headerOrientation != HeaderOrientation.Top)
            {
                bottom += stretchOuterBy;
            }
        }

        switch (headerOrientation)
        {
        // Bottom orientation: the band is at the top of the control, so the tab hangs downward
        // with rounded bottom corners.
        case HeaderOrientation.Bottom:
            {
                path.AddLine(left, top, left, bottom - CornerSize);
                path.AddArc(left, bottom - CornerSize * 2, CornerSize * 2, CornerSize * 2, 180, -90);
                path.AddLine(left + CornerSize, bottom, right - CornerSize, bottom);
                path.AddArc(right - CornerSize * 2, bottom - CornerSize * 2, CornerSize * 2, CornerSize * 2, 90, -90);
                path.AddLine(right, bottom - CornerSize, right, top);
                break;
            }

        // Top orientation: the band is at the bottom, so the rounded corners are at the top.
        case HeaderOrientation.Top:
            {
                path.AddLine(left, bottom, left, top + CornerSize);
                path.AddArc(left, top, CornerSize * 2, CornerSize * 2, 180, 90);
                path.AddLine(left + CornerSize, top, right - CornerSize, top);
                path.AddArc(right - CornerSize * 2, top, CornerSize * 2, CornerSize * 2, 270, 90);
                path.AddLine(right, top + CornerSize, right, bottom);
                break;
            }

        // Left orientation: the band is on the right, so the tab extends leftward with rounded
        // left corners.
        case HeaderOrientation.Left:
            {
                path.AddLine(right, top, left + CornerSize, top);
                path.AddArc(left, top, CornerSize * 2, CornerSize * 2, 270, -90);
                path.AddLine(left, top + CornerSize, left, bottom - CornerSize);
                path.AddArc(left, bottom - CornerSize * 2, CornerSize * 2, CornerSize * 2, 180, -90);
                path.AddLine(left + CornerSize, bottom, right, bottom);
                break;
            }

        // Right orientation: the band is on the left, so the rounded corners are on the right.
        case HeaderOrientation.Right:
            {
                path.AddLine(left, top, right - CornerSize, top);
                path.AddArc(right - CornerSize * 2, top, CornerSize * 2, CornerSize * 2, 270, 90);
                path.AddLine(right, top + CornerSize, right, bottom - CornerSize);
                path.AddArc(right - CornerSize * 2, bottom - CornerSize * 2, CornerSize * 2, CornerSize * 2, 0, 90);
                path.AddLine(right - CornerSize, bottom, left, bottom);
                break;
            }
        }

        return path;
    }

    /// <summary>
    /// Paint order matters: background, arrows, unselected tabs, then the selected tab, border line
    /// and header band. The selected tab is drawn over its neighbours and over the border line so
    /// it appears joined to the band.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (SolidBrush backBrush = new SolidBrush(BackColor))
        {
            e.Graphics.FillRectangle(backBrush, ClientRectangle);
        }

        // Inset from the outer edge of the control; GetTextRectangle subtracts it from each tab's
        // depth.
        int extraThickness = 2;
        // True for the horizontal strips (Top and Bottom), where gradients run vertically across
        // the strip thickness.
        bool vertical = (headerOrientation == HeaderOrientation.Bottom) || (headerOrientation == HeaderOrientation.Top);
        if (showScroll)
        {
            Point[] arrow;
            if (vertical)
            {
                // Start arrow pointing left, with its tip SideSize from the left edge. For
                // example, with Height 23 the tip is at (5, 11) and the base at x 6 spans y 7 to
                // 15.
                arrow = new Point[]{
                        new Point(SideSize,Height/2),
                        new Point(Height/2-SideSize,(int)((float)Height/3)),
                        new Point(Height/2-SideSize,(int)((float)Height*2/3))
                    };
                e.Graphics.FillPolygon(Brushes.Black, arrow);
                // End arrow mirrored against the right edge, with its tip SideSize from that edge.
                arrow = new Point[]{
                        new Point(Width-SideSize,Height/2),
                        new Point((Width-Height/2)+SideSize,(int)((float)Height/3)),
                        new Point((Width-Height/2)+SideSize,(int)((float)Height*2/3))
                    };
                e.Graphics.FillPolygon(Brushes.Black, arrow);
            }
            else
            {
                // Side strips: the arrows point up and down, sized from Width instead of Height.
                arrow = new Point[]{
                        new Point(Width/2,SideSize),
                        new Point((int)((float)Width/3),Width/2-SideSize),
                        new Point((int)((float)Width*2/3),Width/2-SideSize)
                    };
                e.Graphics.FillPolygon(Brushes.Black, arrow);
                arrow = new Point[]{
                        new Point(Width/2,Height-SideSize),
                        new Point((int)((float)Width/3),(Height-Width/2)+SideSize),
                        new Point((int)((float)Width*2/3),(Height-Width/2)+SideSize)
                    };
                e.Graphics.FillPolygon(Brushes.Black, arrow);
            }

        }

        using (SolidBrush brush = new SolidBrush(ForeColor))
        {
            for (int i = 0; i < items.Count; ++i)
            {
                if (!items[i].Visible || (i == selectedItem))
                    continue;

                // Unselected tabs are 2 pixels shallower than the selected one (see
                // GetTextRectangle).
                Rectangle bounds = GetTextRectangle(i, extraThickness, false);

                // Three nested fills build the frame. The full outline in TabFillColor, then an
                // outline 1 pixel in that covers all but a 1-pixel outer ring in BorderColor, then
                // the gradient 2 pixels in, leaving a 1-pixel border line inside the outer ring.
                using (SolidBrush fillBrush = new SolidBrush(this.TabFillColor))
                {
                    using (GraphicsPath path = GetOutlinePath(bounds, 0))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                }

                using (SolidBrush borderBrush = new SolidBrush(this.BorderColor))
                {
                    using (GraphicsPath path = GetOutlinePath(bounds, -1))
                    {
                        e.Graphics.FillPath(borderBrush, path);
                    }
                }

                Color tabStart, tabEnd;
                // Hover highlighting applies only to unselected tabs; the selected tab always uses
                // the header gradient.
                if (i == this.mouseoverIndex)
                {
                    tabStart = this.ActiveTabStart;
                    tabEnd = this.ActiveTabEnd;
                }
                else
                {
                    tabStart = this.InactiveTabStart;
                    tabEnd = this.InactiveTabEnd;
                }

                // The gradient spans the whole client rectangle rather than the tab, so the shade
                // depends on the absolute position within the control.
                using (LinearGradientBrush lgb = new LinearGradientBrush(this.ClientRectangle, tabStart, tabEnd, vertical ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal))
                {
                    using (GraphicsPath path = GetOutlinePath(bounds, -2))
                    {
                        e.Graphics.FillPath(lgb, path);
                    }
                }

                DoPaintText(e, brush, i, bounds);
            }

            // Skipped when selectedItem is -1 (empty list). The selected tab may also be hidden by
            // scrolling, in which case only the border line and the band are drawn.
            if ((selectedItem >= 0) && (selectedItem < items.Count))
            {
                Rectangle bounds = GetTextRectangle(selectedItem, extraThickness, true);

                if (scrollLeft)
                {
                    using (Pen pn = new Pen(TabFillColor))
                    {
                        switch (Orientation)
                        {
                        default:break; case HeaderOrientation.Top: e.Graphics.DrawLine(pn, 0, (Height - HeaderThickness) - extraThickness, Width, (Height - HeaderThickness) - extraThickness); break;

                        case HeaderOrientation.Bottom:
                            e.Graphics.DrawLine(pn, 0, HeaderThickness + 1, Width, HeaderThickness + 1);
                            break;

                        case HeaderOrientation.Left:
                            e.Graphics.DrawLine(pn, Width - HeaderThickness - extraThickness, 0, Width - HeaderThickness - extraThickness, Height);
                            break;

                        case HeaderOrientation.Right:
                            e.Graphics.DrawLine(pn, HeaderThickness + 1, 0, HeaderThickness + 1, Height);
                            break;
                        }

                    }
                }

                if (items[selectedItem].Visible)
                {
                    using (SolidBrush fillBrush = new SolidBrush(TabFillColor))
                    {
                        using (GraphicsPath path = GetOutlinePath(bounds, 0))
                        {
                            e.Graphics.FillPath(fillBrush, path);
                        }
                    }
                }

                // Border line along the inner edge of the strip, just past the header band. It
                // runs across the whole length; the selected tab's fills then paint over it.
                using (Pen pn = new Pen(BorderColor))
                {
                    switch (Orientation)
                    {
                    default:break; case HeaderOrientation.Top: e.Graphics.DrawLine(pn, 0, (Height - HeaderThickness) - 1, Width, (Height - HeaderThickness) - 1); break;

                    case HeaderOrientation.Bottom:
                        e.Graphics.DrawLine(pn, 0, HeaderThickness, Width, HeaderThickness);
                        break;

                    case HeaderOrientation.Left:
                        e.Graphics.DrawLine(pn, Width - HeaderThickness - 1, 0, Width - HeaderThickness - 1, Height);
                        break;

                    case HeaderOrientation.Right:
                        e.Graphics.DrawLine(pn, HeaderThickness, 0, HeaderThickness, Height);
                        break;
                    }

                }

                if (items[selectedItem].Visible)
                {
                    // The selected tab's border outline keeps the band-side edge, so it covers the
                    // border line underneath this tab.
                    using (SolidBrush borderBrush = new SolidBrush(BorderColor))
                    {
                        using (GraphicsPath path = GetOutlinePath(bounds, -1))
                        {
                            e.Graphics.FillPath(borderBrush, path);
                        }
                    }
                }

                // Same gradient as the band below, spanning the client rectangle, so the selected
                // tab's interior continues the band's shading.
                using (LinearGradientBrush lgb = new LinearGradientBrush(this.ClientRectangle, HeaderGradientStart, HeaderGradientEnd, vertical ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal))
                {
                    switch (this.Orientation)
                    {
                        case HeaderOrientation.Bottom:
                            e.Graphics.FillRectangle(lgb, 0, 0, Width, HeaderThickness);
                            break;

                        case HeaderOrientation.Top:
                            e.Graphics.FillRectangle(lgb, 0, Height - HeaderThickness, Width, HeaderThickness);
                            break;

                        case HeaderOrientation.Left:
                            e.Graphics.FillRectangle(lgb, Width - HeaderThickness, 0, HeaderThickness, Height);
                            break;

                        case HeaderOrientation.Right:
                            e.Graphics.FillRectangle(lgb, 0, 0, HeaderThickness, Height);
                            break;
                    }

                    if (items[selectedItem].Visible)
                    {
                        // Drawn after the band and the border line, so under the selected tab the
                        // line is replaced by the gradient.
                        using (GraphicsPath path = GetOutlinePath(bounds, -2))
                        {
                            e.Graphics.FillPath(lgb, path);
                        }
                    }

                }

                if (items[selectedItem].Visible)
                {
                    DoPaintText(e, brush, selectedItem, bounds);
                }
            }
        }
    }

    /// <summary>
    /// Draws the label and icon for tab i inside bounds. Side orientations rotate the Graphics so
    /// the text runs along the strip, and ResetTransform afterwards restores identity for the next
    /// tab.
    /// </summary>
    private void DoPaintText(PaintEventArgs e, SolidBrush brush, int i, Rectangle bounds)
    {
        switch (Orientation)
        {
        case HeaderOrientation.Left:
            // Left strip: the origin moves to the tab's far end minus the icon space, and a
            // 270-degree rotation makes text read from bottom to top; the layout rectangle is the
            // tab's length minus the icon space by the strip depth.
            e.Graphics.TranslateTransform(bounds.Left, items[i].Left + items[i].Width - items[i].IconSpace);
            e.Graphics.RotateTransform(270);
            e.Graphics.DrawString(items[i].Tab.Text, Font, brush, new RectangleF(0, 0, bounds.Height - items[i].IconSpace, bounds.Width), formatHor);
            if (items[i].Tab.Icon != null)
            {
                this.DrawImageInPlace(e.Graphics, items[i].Tab.Icon, SideSize - items[i].IconSpace, 0, items[i].IconSpace, bounds.Width);
            }

            e.Graphics.ResetTransform();
            break;

        case HeaderOrientation.Right:
            // Right strip: the origin is at the outer right edge past the icon space, and a
            // 90-degree rotation makes text read from top to bottom.
            e.Graphics.TranslateTransform(bounds.Right, items[i].Left + items[i].IconSpace);
            e.Graphics.RotateTransform(90);
            e.Graphics.DrawString(items[i].Tab.Text, Font, brush, new RectangleF(0, 0, bounds.Height - items[i].IconSpace, bounds.Width), formatHor);
            if (items[i].Tab.Icon != null)
            {
                this.DrawImageInPlace(e.Graphics, items[i].Tab.Icon, SideSize - items[i].IconSpace, 0, items[i].IconSpace, bounds.Width);
            }

            e.Graphics.ResetTransform();
            break;

        default:
            // Horizontal strips: the text rectangle starts after IconSpace, and the icon is
            // centered in a box starting SideSize from the tab's left edge.
            e.Graphics.DrawString(items[i].Tab.Text, Font, brush, new Rectangle(bounds.Left + items[i].IconSpace, bounds.Top, bounds.Width - items[i].IconSpace, bounds.Height), formatHor);
            if (items[i].Tab.Icon != null)
            {
                this.DrawImageInPlace(e.Graphics, items[i].Tab.Icon, bounds.Left + SideSize, bounds.Top, items[i].Tab.Icon.Width, bounds.Height);
            }

            break;
        }
    }

    /// <summary>
    /// Centers the image at its natural size inside the given box using integer division. For
    /// example, a 16x16 image in a 16x18 box is drawn 0 pixels right and 1 pixel down.
    /// </summary>
    private void DrawImageInPlace(Graphics graphics, Image image, int x, int y, int width, int height)
    {
        graphics.DrawImage(image, x + (width - image.Width) / 2, y + (height - image.Height) / 2, image.Width, image.Height);
    }

    /// <summary>
    /// Tab rectangle across the strip from the header band to the outer edge, minus extraThickness
    /// and, for unselected tabs, 2 more pixels. For example, Bottom with Height 23 gives y 3 and a
    /// height of 16 for unselected tabs and 18 for the selected one.
    /// </summary>
    private Rectangle GetTextRectangle(int i, int extraThickness, bool select)
    {
        int part0Thickness = select ? 0 : 2;
        switch (headerOrientation)
        {
        // Top orientation measures from the outer top edge, so the rectangle starts at y 4 for
        // unselected tabs (2 for the selected one) and ends at the band.
        case HeaderOrientation.Top:
            return new Rectangle(
                    items[i].Left,
                    extraThickness + part0Thickness,
                    items[i].Width,
                    Height - HeaderThickness - extraThickness - part0Thickness);

        default:
        case HeaderOrientation.Bottom:
            return new Rectangle(
                    items[i].Left,
                    HeaderThickness,
                    items[i].Width,
                    Height - HeaderThickness - extraThickness - part0Thickness);

        case HeaderOrientation.Left:
            return new Rectangle(
                    extraThickness + part0Thickness,
                    items[i].Left,
                    Width - HeaderThickness - extraThickness - part0Thickness,
                    items[i].Width);

        case HeaderOrientation.Right:
            return new Rectangle(
                    HeaderThickness,
                    items[i].Left,
                    Width - HeaderThickness - extraThickness - part0Thickness,
                    items[i].Width);
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);

        // The strip length changed, so which tabs fit and whether arrows are needed must be
        // recomputed.
        UpdateSizes();

        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs mea)
    {
        base.OnMouseMove(mea);

        // Mouse position along the strip axis, matching the coordinates of TabEntry.Left.
        int pos;
        switch (this.headerOrientation)
        {
        default:
        case HeaderOrientation.Bottom:
        case HeaderOrientation.Top:
            pos = mea.X;
            break;

        case HeaderOrientation.Left:
        case HeaderOrientation.Right:
            pos = mea.Y;
            break;
        }

        int newMouseoverIndex = -1;
        for (int i = 0; i < items.Count; ++i)
        {
            // First visible tab whose span contains pos, inclusive at both ends; the ItemSpacing
            // gaps between tabs belong to no tab.
            if (items[i].Visible && (pos >= items[i].Left) && (pos <= (items[i].Left + items[i].Width)))
            {
                newMouseoverIndex = i;
                break;
            }
        }

        if (this.showScroll)
        {
            switch (this.headerOrientation)
            {
            default:
            case HeaderOrientation.Bottom:
            case HeaderOrientation.Top:
                // Arrow zones are half the strip thickness at each end. For example, with Height
                // 23, pos below 11 is the start arrow and pos above Width - 11 is the end arrow.
                if (pos < Height / 2)
                {
                    this.mouseoverArrow = -1;
                }
                else if (pos > Width - Height / 2)
                {
                    this.mouseoverArrow = 1;
                }
                else
                {
                    this.mouseoverArrow = 0;
                }

                break;

            case HeaderOrientation.Left:
            case HeaderOrientation.Right:
                if (pos < Width / 2)
                {
                    this.mouseoverArrow = -1;
                }
                else if (pos > Height - Width / 2)
                {
                    this.mouseoverArrow = 1;
                }
                else
                {
                    this.mouseoverArrow = 0;
                }

                break;
            }
        }
        else
        {
            this.mouseoverArrow = 0;
        }

        // Repaints only when the hovered tab changes; OnPaint does not read mouseoverArrow.
        if (newMouseoverIndex != this.mouseoverIndex)
        {
            this.mouseoverIndex = newMouseoverIndex;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);

        // Clears the hover highlight when the pointer leaves, so no tab stays highlighted.
        if (this.mouseoverIndex != -1)
        {
            this.mouseoverIndex = -1;
            Invalidate();
        }
    }

    /// <summary>
    /// Lock-free subscription using the same CompareExchange retry loop as TabItem.TextChanged.
    /// </summary>
    public event TabClickHandler TabClicked
    {
        add
        {
            TabClickHandler snapshot = tabClicked;
            TabClickHandler eventHandler;
            do
            {
                eventHandler = snapshot;
                TabClickHandler updated = (TabClickHandler)Delegate.Combine(eventHandler, value);
                snapshot = Interlocked.CompareExchange(ref tabClicked, updated, eventHandler);
            }
            while ((object)snapshot != eventHandler);
        }

        remove
        {
            TabClickHandler snapshot = tabClicked;
            TabClickHandler eventHandler;
            do
            {
                eventHandler = snapshot;
                TabClickHandler updated = (TabClickHandler)Delegate.Remove(eventHandler, value);
                snapshot = Interlocked.CompareExchange(ref tabClicked, updated, eventHandler);
            }
            while ((object)snapshot != eventHandler);
        }
    }

    /// <summary>
    /// Relies on the state left by the last mouse move: an arrow click moves the first tab by one,
    /// and otherwise the hovered tab is reported.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);

        if (this.mouseoverArrow != 0)
        {
            int newFirstItem = this.firstItem + this.mouseoverArrow;
            // Ignored when the step would go below 0 or past the last tab. UpdateSizes may still
            // reset firstItem to 0 if everything then fits.
            if ((newFirstItem >= 0) && (newFirstItem < items.Count))
            {
                this.firstItem = newFirstItem;
                UpdateSizes();
                Invalidate();
                // Returns so that a click that scrolled is not also reported as a tab click.
                return;
            }
        }

        if ((mouseoverIndex >= 0) && (mouseoverIndex < items.Count))
        {
            // Does not change SelectedIndex; handlers decide what a click means.
            if (this.tabClicked != null)
            {
                this.tabClicked(this, mouseoverIndex, this.items[mouseoverIndex].Tab, e.Button);
            }
        }
    }

    public int SelectedIndex
    {
        get
        {
            return this.selectedItem;
        }

        // Clamps into range without relayout. For example, 7 with 5 tabs becomes 4, and any value
        // with no tabs becomes -1, which OnPaint treats as no selection.
        set
        {
            if (value < 0)
            {
                value = 0;
            }

            if (value >= items.Count)
            {
                value = items.Count - 1;
            }

            this.selectedItem = value;
            this.Invalidate();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
    /// <summary>
    /// Sets the default size of 491x23 and font-based auto scaling; components stays null because
    /// this never creates it.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();
        //
        // SmartTabHeaderControl
        //
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Name = "SmartTabHeaderControl";
        this.Size = new Size(491, 23);
        this.ResumeLayout(false);
    }
}

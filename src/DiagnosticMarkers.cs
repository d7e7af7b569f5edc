/*
 * Keeps at most one diagnostic message per document line and shows each one to the text browser as
 * an extra rendered row through the line-map interface. Add stores a marker under its line and
 * widens the cached first and last marked lines. ShiftMarkers rekeys markers after an edit
 * replaces oldCount lines with newCount: it drops markers inside the edited block and rebuilds the
 * bounds. The browser asks FindNextVirtualLine for the next marked line and CollectVirtualLines
 * for its renderer. Each DiagnosticMarker then draws an icon and message box, anchored at its
 * column or centered.
 */
using System.Collections.Generic;
using System.Drawing;
using CodeEditPP;

public class DiagnosticMarkers : ReadonlyTextBrowser.ILineMap
{
    /// <summary>
    /// int.MaxValue here and 0 in lastLine mean no markers; FindNextVirtualLine uses these bounds
    /// to answer without scanning.
    /// </summary>
    private int firstLine = int.MaxValue;
    private int lastLine = 0;
    /// <summary>
    /// Keyed by each marker's current line, so a second Add on the same line replaces the earlier
    /// marker.
    /// </summary>
    private Dictionary<int, DiagnosticMarker> markers = new Dictionary<int, DiagnosticMarker>();

    public DiagnosticMarkers()
    {
    }

    public void Clear()
    {
        markers.Clear();
        firstLine = int.MaxValue;
        lastLine = 0;
    }

    public void Add(int line, MarkerSeverity severity, string message, int column)
    {
        markers[line] = new DiagnosticMarker(severity, message, line, column);
        ExtendBounds(line);
    }

    /// <summary>
    /// Only ever widens the bounds; ShiftMarkers and Clear reset them instead of shrinking.
    /// </summary>
    private void ExtendBounds(int line)
    {
        if (line < firstLine)
        {
            firstLine = line;
        }

        if (line > lastLine)
        {
            lastLine = line;
        }
    }

    public void ShiftMarkers(int line, int oldCount, int newCount)
    {
        int delta = newCount - oldCount;

        // Changes are gathered first because the dictionary cannot be modified while it is
        // enumerated.
        Dictionary<int, DiagnosticMarker> toMove = new Dictionary<int, DiagnosticMarker>();

        foreach (var kv in markers)
        {
            DiagnosticMarker marker = kv.Value;
            if (marker.Line > line) // Offset after change
            {
                if (marker.Line > line + oldCount) // To be shifted
                {
                    // DiagnosticMarker is a class, so this updates the stored object itself, not a
                    // copy.
                    marker.Line += delta;
                }
                else // To be removed
                {
                    marker.Line = -1;
                }

                toMove[kv.Key] = marker;
            }
        }

        // All moved keys are removed before any are reinserted, so a marker landing on a key
        // another moved marker just left is not deleted afterwards.
        foreach (var item in toMove.Keys)
        {
            markers.Remove(item);
        }

        foreach (var item in toMove.Values)
        {
            if (item.Line != (-1))
            {
                markers[item.Line] = item;
            }
        }

        firstLine = int.MaxValue;
        lastLine = 0;
        foreach (int k in markers.Keys)
        {
            ExtendBounds(k);
        }
    }

    /// <summary>
    /// Id is the line the marker was created on. This scans every marker for that Id and returns
    /// its current line, or the Id unchanged when none matches.
    /// </summary>
    public int GetLineForId(int id)
    {
        foreach (var item in markers.Values)
        {
            if (item.Id == id)
            {
                return item.Line;
            }
        }

        return id;
    }

    /// <summary>
    /// Each marker adds exactly one virtual row.
    /// </summary>
    public int GetTotalVirtualLines()
    {
        return markers.Count;
    }

    public int GetCollapsedLines()
    {
        return 0;
    }

    public int FindNextVirtualLine(int line)
    {
        if (line <= firstLine)
        {
            return firstLine;
        }

        if (line > lastLine)
        {
            return int.MaxValue;
        }

        int r = int.MaxValue;
        foreach (int k in markers.Keys)
        {
            if (k >= line && k <= r)
            {
                r = k;
            }
        }

        return r;
    }

    public int GetLogicalSpan(int line)
    {
        if (markers.ContainsKey(line))
        {
            return 1;
        }

        return 0;
    }

    public void CollectVirtualLines(int line, List<ReadonlyTextBrowser.IVirtualLineRenderer> renderers)
    {
        DiagnosticMarker ret;
        if (!markers.TryGetValue(line, out ret))
        {
            return;
        }

        renderers.Add(ret);
    }

    public int GetVirtualHeight(int line)
    {
        return 0;
    }

    public ReadonlyTextBrowser.ILineDecorator GetDecorator(int line)
    {
        return null;
    }

    public bool RefreshRange(int line, int column)
    {
        return false;
    }

    public class DiagnosticMarker : ReadonlyTextBrowser.IVirtualLineRenderer
    {
        private MarkerSeverity severity;
        private string message;
        public int Line;
        public int Column;
        public readonly int Id;
        public DiagnosticMarker(MarkerSeverity severity, string message, int line, int column)
        {
            this.severity = severity;
            this.message = message;
            // Id stays fixed at the creation line while Line follows later shifts.
            this.Id = this.Line = line;
            this.Column = column;
        }

        public void Render(Graphics graphics, ReadonlyTextBrowser browser, int index, int firstColumn, int line, Rectangle bounds, SizeF cellSize)
        {
            // A Column of -1 means no anchor, and the box is then centered in the row.
            int column = -1;
            if (Column != (-1))
            {
                // Turns the character column into a display column with tabs expanded, minus the
                // horizontal scroll. It is clamped to 0 when the anchor is scrolled off the left.
                column = browser.Document.GetColumn(line, Column, browser.TabSize) - firstColumn;
                if (column < 0)
                {
                    column = 0;
                }
            }

            StringFormat format = new StringFormat(StringFormat.GenericDefault);
            Font font = new Font(FontFamily.GenericSerif, bounds.Height * 5 / 8);
            Image icon = (severity == MarkerSeverity.Error) ? CodeEditPP.Properties.Resources.error : CodeEditPP.Properties.Resources.warning;
            int iconSize = bounds.Height;
            System.Drawing.Imaging.ImageAttributes imageAttr = new System.Drawing.Imaging.ImageAttributes();
            SizeF size = graphics.MeasureString(message, font);
            int textWidth = (int)size.Width + 3;
            // Room for the icon and padding, (4 + iconSize + 3) on each side, is kept free.
            // Example: width 400 and height 16 reserve 46, so the text is capped at 354.
            if (textWidth > bounds.Width - (4 + iconSize + 3) * 2)
            {
                textWidth = bounds.Width - (4 + iconSize + 3) * 2;
            }

            int offset = (bounds.Width - textWidth) / 2 + 3;
            if (column != -1)
            {
                // Anchored boxes start the text one icon plus 4 pixels right of the column, which
                // puts the icon at the column cell.
                offset = (int)(column * cellSize.Width) + iconSize + 4;
            }

            Rectangle iconRect = new Rectangle(bounds.Left + offset - iconSize - 4, bounds.Top, iconSize, iconSize);
            Rectangle textRect = new Rectangle(bounds.Left + offset, bounds.Top, textWidth + 1, bounds.Height);
            Rectangle frame = new Rectangle(iconRect.Left - 3, bounds.Top, textRect.Right - iconRect.Left, textRect.Height);
            graphics.FillRectangle(Brushes.LightGray, frame);
            // Magenta pixels in the icon are drawn as transparent.
            imageAttr.SetColorKey(Color.Magenta, Color.Magenta);
            graphics.DrawImage(icon, iconRect, 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, imageAttr);
            graphics.DrawString(message, font, (severity == MarkerSeverity.Error) ? Brushes.Red : Brushes.DarkGoldenrod, textRect, format);
            graphics.DrawRectangle(Pens.Black, frame);
        }
    }

    public enum MarkerSeverity
    {
        Error = 0,
        Warning = 1,
    }
}

/*
 * Widens each row's left padding so the text starts after the tree lines, the expander box and the
 * node image, then paints those into that padding after the base text cell has painted.
 * GetInheritedStyle and Paint both read the row's value as TreeItem.NodeState, and its Depth
 * shifts everything right by ImageIndent pixels per level. Rows whose value is not a NodeState
 * keep the plain text-cell look.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

//The cell of a TreeColumn. Its Value is the row's TreeItem.NodeState (DataGridTreeView.OnCellValueNeeded).
//It paints the tree lines, the +/- box and the node image as TreeLineElement does, then the text.
//The left padding covers all of that: DataGridTreeView takes a click left of it for the expander.
internal class TreeCell : DataGridViewTextBoxCell
{
    /// <summary>
    /// ImageIndent is the horizontal step per depth level, NodeWidth the slot for the expander, and
    /// NodeMargin the offset from a level's left edge to its vertical line and box centre.
    /// </summary>
    const int ImageIndent = 19;
    const int NodeWidth = 16;
    const int NodeMargin = 8;

    ImageList Images => (OwningColumn as TreeColumn)?.NodeImageList;

    public override DataGridViewCellStyle GetInheritedStyle(DataGridViewCellStyle inheritedCellStyle, int rowIndex, bool includeColors)
    {
        DataGridViewCellStyle style = base.GetInheritedStyle(inheritedCellStyle, rowIndex, includeColors);
        if (rowIndex >= 0 && DataGridView != null && GetValue(rowIndex) is TreeItem.NodeState state)
        {
            // Example: depth 2 gives 16 + 2*19 + 2 = 56 pixels, and 16-pixel images add 18 more
            // for 74. This sum must stay in step with the offsets Paint uses.
            int indent = NodeWidth + state.Depth * ImageIndent + 2;
            if (Images != null && Images.Images.Count > 0)
                indent += Images.ImageSize.Width + 2;
            // Only the left padding is replaced; top, right and bottom come from the inherited
            // style.
            style.Padding = new Padding(indent, style.Padding.Top, style.Padding.Right, style.Padding.Bottom);
        }
        return style;
    }

    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
    {
        base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
        if (!(value is TreeItem.NodeState data))
            return;
        var column = OwningColumn as TreeColumn;
        // x is the centre of this row's vertical line and expander box: depth 1 in a cell whose
        // Left is 0 gives 0 + 19 + 8 = 27.
        int x = cellBounds.Left + data.Depth * ImageIndent + NodeMargin;
        int y = cellBounds.Top + cellBounds.Height / 2;
        int top = cellBounds.Top, bottom = cellBounds.Bottom;
        // Selected rows use the selection fore colour so the lines stay visible on the highlight.
        Color color = (cellState & DataGridViewElementStates.Selected) != 0 ? cellStyle.SelectionForeColor : Color.Gray;
        using (var dotPen = new Pen(color) { DashStyle = DashStyle.Dot })
        using (var solidPen = new Pen(color))
        {
            if (column == null || column.ShowLines)
            {
                // Horizontal stub from the row's line towards the node image, NodeWidth -
                // NodeMargin = 8 pixels long.
                graphics.DrawLine(dotPen, x, y, x + NodeWidth - NodeMargin, y);
                // Full height when siblings follow and the row is not the very first root, lower
                // half for a first root with siblings after it, upper half for the last visible
                // sibling, and nothing for a lone first root.
                if (!data.IsLastVisible && (!data.IsFirstVisible || data.Depth != 0))
                    graphics.DrawLine(dotPen, x, top, x, bottom);
                else if (!data.IsLastVisible)
                    graphics.DrawLine(dotPen, x, y, x, bottom);
                else if (!data.IsFirstVisible || data.Depth != 0)
                    graphics.DrawLine(dotPen, x, top, x, y);
                // Bit i of VisibilityMask draws a continuing ancestor line at level i, using the
                // same x formula as the row's own line; bits 0 to 62 are read here, and DeepLevels
                // lists further levels.
                for (int i = 0; i < 63; i++)
                    if ((data.VisibilityMask & (1ul << i)) != 0)
                        graphics.DrawLine(dotPen, cellBounds.Left + NodeMargin + i * ImageIndent, top, cellBounds.Left + NodeMargin + i * ImageIndent, bottom);
                if (data.DeepLevels != null)
                    foreach (int level in data.DeepLevels)
                        graphics.DrawLine(dotPen, cellBounds.Left + NodeMargin + level * ImageIndent, top, cellBounds.Left + NodeMargin + level * ImageIndent, bottom);
            }
            // The 8x8 box is centred on (x, y) and filled with the background first, hiding the
            // dotted lines under it. The minus is always drawn, and a vertical bar turns it into a
            // plus when collapsed.
            if (data.HasChildren && (column == null || column.ShowExpander))
            {
                using (var background = new SolidBrush(cellStyle.BackColor))
                    graphics.FillRectangle(background, x - 4, y - 4, 8, 8);
                graphics.DrawRectangle(solidPen, x - 4, y - 4, 8, 8);
                graphics.DrawLine(solidPen, x - 2, y, x + 2, y);
                if (data.IsCollapsed)
                    graphics.DrawLine(solidPen, x, y - 2, x, y + 2);
            }
        }
        if (Images != null && Images.Images.Count > 0)
        {
            // Images is non-null only when OwningColumn is a TreeColumn, so column is set here.
            // Every row uses DefaultNodeImageIndex, clamped to the last image.
            Image image = Images.Images[Math.Min(column.DefaultNodeImageIndex, Images.Images.Count - 1)];
            // The left edge repeats the start of GetInheritedStyle's padding sum; the image is
            // centred vertically on the row.
            graphics.DrawImage(image, cellBounds.Left + NodeWidth + data.Depth * ImageIndent + 2, y - Images.ImageSize.Height / 2, Images.ImageSize.Width, Images.ImageSize.Height);
        }
    }
}

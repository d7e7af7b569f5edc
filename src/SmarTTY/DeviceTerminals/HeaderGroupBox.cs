/*
 * Group box that paints its own header: a filled bar the height of the font plus 4 pixels, a dark
 * line under it, and the caption drawn left-aligned and cut with an ellipsis when too long.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A group box whose caption is drawn on a coloured bar across its top.
/// </summary>
public class HeaderGroupBox : GroupBox
{
    private Color _HeaderColor = SystemColors.Control;

    public Color HeaderColor
    {
        get { return _HeaderColor; }
        // Invalidate makes the bar repaint with the new colour.
        set { _HeaderColor = value; Invalidate(); }
    }

    /// <summary>
    /// The base painting is not called, so the standard frame and caption are not drawn.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var header = new Rectangle(0, 0, Width, Font.Height + 4);
        using (var brush = new SolidBrush(_HeaderColor))
            e.Graphics.FillRectangle(brush, header);
        using (var pen = new Pen(SystemColors.ControlDark))
            e.Graphics.DrawLine(pen, 0, header.Bottom, Width, header.Bottom);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(4, 2, Width - 8, Font.Height), ForeColor, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}

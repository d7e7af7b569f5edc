/*
 * Column header cell that paints a fixed image 2 pixels in from the top-left corner, over the
 * normal header drawing. It follows the grid's Enabled state rather than the column's. When the
 * grid is disabled or the cell has no grid, the image is drawn greyed on the inherited back
 * colour.
 */
using System.Drawing;
using System.Windows.Forms;

// Handles enable/disable state independently of the column state
public class ImageHeaderCell : DataGridViewColumnHeaderCell {
    public Image headerImage;
    public ImageHeaderCell(Image img) {
        this.headerImage = img;
    }
    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates dataGridViewElementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts) {
        base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
        if(OwningColumn != null && OwningColumn.DataGridView != null && OwningColumn.DataGridView.Enabled) {
            graphics.DrawImage(headerImage, cellBounds.X + 2, cellBounds.Y + 2);
        } else {
            ControlPaint.DrawImageDisabled(graphics, headerImage, cellBounds.X + 2, cellBounds.Y + 2, InheritedStyle.BackColor);
        }
    }

    /// <summary>
    /// The header value is null for every row index, so the base painting gets no header text to
    /// draw beneath the image.
    /// </summary>
    protected override object GetValue(int rowIndex) {
        return null;
    }
}

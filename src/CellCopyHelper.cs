/*
 * Copies the text of the grid cell that a context menu was opened over to the clipboard.
 * GetCellAtMenu finds the cell from the menu's screen position, and CopyCellText quietly does
 * nothing when there is no cell, no value, an image value or empty text.
 */
using System.Windows.Forms;

public class CellCopyHelper
{
    public static void CopyCellText(ContextMenuStrip sender)
    {
        if (sender == null)
        {
            return;
        }
        var cell = GetCellAtMenu(sender);
        // Image values are skipped because they have no useful text to copy.
        if (cell == null || cell.Value == null || cell.Value is System.Drawing.Image)
        {
            return;
        }
        var text = cell.Value.ToString();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        Clipboard.SetText(text);
    }

    public static DataGridViewCell GetCellAtMenu(ContextMenuStrip sender)
    {
        if (!(sender.SourceControl is DataGridView))
        {
            return null;
        }
        var grid = sender.SourceControl as DataGridView;
        // PointToScreen(Point.Empty) gives the screen position of the grid's client origin.
        // Subtracting it turns the menu's screen location into grid coordinates: a menu at
        // (500,300) over a grid whose origin is at (400,250) gives (100,50).
        var p = grid.PointToScreen(System.Drawing.Point.Empty);
        var p2 = new System.Drawing.Point(sender.Location.X - p.X, sender.Location.Y - p.Y);
        var hit = grid.HitTest(p2.X, p2.Y);
        // HitTest reports -1 indexes over headers and empty space, so those cases return null.
        if (hit == null || hit.ColumnIndex < 0 || hit.RowIndex < 0 || hit.ColumnIndex >= grid.ColumnCount || hit.RowIndex >= grid.RowCount)
        {
            return null;
        }
        return grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
    }
}

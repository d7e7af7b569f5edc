/*
 * Paints a DataGridView's cells, headers, background and grid lines from a color scheme while the
 * grid is enabled, and switches to fixed grey colors while it is disabled. Setting Scheme stores
 * the scheme and applies it at once if the grid is enabled. OnEnabledChanged reapplies the stored
 * scheme when the grid is re-enabled, so later scheme changes survive a disable and enable cycle.
 */
using System.Drawing;
using System.Windows.Forms;

public class StyledDataGridView : DataGridView
{
    public static Color DisabledForeColor = Color.FromArgb(159, 159, 159);
    public static Color DisabledBackColor = Color.FromArgb(249, 249, 249);
    public static Color DisabledGridColor = Color.FromArgb(219, 219, 219);

    internal GridColorScheme CurrentScheme;

    public GridColorScheme Scheme
    {
        get => CurrentScheme;
        set
        {
            CurrentScheme = value;
            if (Enabled) {
                ApplyScheme(CurrentScheme, new GridColorScheme());
            }
        }
    }

    internal void ApplyScheme(GridColorScheme custom, GridColorScheme defaults) {
        // Header cell style colors only take effect once header visual styles are turned off.
        EnableHeadersVisualStyles = false;

        // A null scheme, or a color equal to default(Color), falls back to the defaults scheme;
        // with custom null this picks SystemColors.Window.
        SetBackColor((custom?.BackColor ?? default) != default ? custom.BackColor : defaults.BackColor);

        SetForeColor((custom?.ForeColor ?? default) != default ? custom.ForeColor : defaults.ForeColor);

        GridColor = (custom?.GridColor ?? default) != default ? custom.GridColor : defaults.GridColor;

        SetSelectionBackColor((custom?.SelectionBackColor ?? default) != default ? custom.SelectionBackColor : defaults.SelectionBackColor);

        SetSelectionForeColor((custom?.SelectionForeColor ?? default) != default ? custom.SelectionForeColor : defaults.SelectionForeColor);
    }

    internal void SetBackColor(Color color)
    {
        // The same color goes to the background and to every default cell style, so the empty
        // area, the headers and the rows match.
        BackgroundColor = DefaultCellStyle.BackColor = ColumnHeadersDefaultCellStyle.BackColor =
            RowHeadersDefaultCellStyle.BackColor = RowsDefaultCellStyle.BackColor = color;
    }

    internal void SetForeColor(Color color)
    {
        DefaultCellStyle.ForeColor = ColumnHeadersDefaultCellStyle.ForeColor =
            RowHeadersDefaultCellStyle.ForeColor =
                RowsDefaultCellStyle.ForeColor = color;
    }

    internal void SetSelectionBackColor(Color color)
    {
        DefaultCellStyle.SelectionBackColor = ColumnHeadersDefaultCellStyle.SelectionBackColor =
            RowHeadersDefaultCellStyle.SelectionBackColor =
                RowsDefaultCellStyle.SelectionBackColor = color;
    }

    internal void SetSelectionForeColor(Color color)
    {
        DefaultCellStyle.SelectionForeColor = ColumnHeadersDefaultCellStyle.SelectionForeColor =
            RowHeadersDefaultCellStyle.SelectionForeColor =
                RowsDefaultCellStyle.SelectionForeColor = color;
    }

    protected override void OnEnabledChanged(System.EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (Enabled) {
            ApplyScheme(CurrentScheme, new GridColorScheme());
        }
        else
        {
            // The back color is left as it was; the selection is drawn in grid-line grey with
            // white text.
            SetForeColor(DisabledForeColor);
            SetSelectionForeColor(Color.White);
            SetSelectionBackColor(DisabledGridColor);
            GridColor = DisabledGridColor;
        }
    }

    public class GridColorScheme
    {
        /// <summary>
        /// These initializers give each new scheme system colors, which ApplyScheme uses as its
        /// fallbacks.
        /// </summary>
        public Color BackColor = SystemColors.Window;
        public Color ForeColor = SystemColors.ControlText;
        public Color GridColor = SystemColors.ControlDark;
        public Color SelectionBackColor = SystemColors.Highlight;
        public Color SelectionForeColor = SystemColors.HighlightText;
    }
}

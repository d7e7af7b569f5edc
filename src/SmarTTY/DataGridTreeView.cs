/*
 * Shows a tree of TreeItem nodes as a virtual-mode grid: the expanded part of the tree is
 * flattened into a cached list, and each row index looks up its node in that list. Grid events are
 * re-raised with args that also carry the row's node. Node changes drop the cache and rebuild the
 * rows. SuspendRefresh tokens hold back refreshes and selection requests until the last token is
 * disposed, then apply them once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

public class DataGridTreeView : StyledDataGridView, IGridOwner
{
    /// <summary>
    /// Used as the RowTemplate, so every row raises RowPainting for its node before the default
    /// painting runs, letting handlers restyle the row per node.
    /// </summary>
    private sealed class TreeRow : System.Windows.Forms.DataGridViewRow
    {
        protected override void Paint(System.Drawing.Graphics graphics, System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle rowBounds, int rowIndex, System.Windows.Forms.DataGridViewElementStates rowState, bool isFirstDisplayedRow, bool isLastVisibleRow)
        {
            if (DataGridView is DataGridTreeView tree)
            {
                tree.RaiseRowPainting(this, rowIndex);
            }

            base.Paint(graphics, clipBounds, rowBounds, rowIndex, rowState, isFirstDisplayedRow, isLastVisibleRow);
        }
    }

	/// <summary>
	/// Raised through CellValueNeeded/CellValuePushed so handlers get the node directly; the
	/// constructor copies only the column and row indexes, not Value.
	/// </summary>
	public class CellValueArgs: DataGridViewCellValueEventArgs
	{
		public readonly TreeItem Node;
        public CellValueArgs(DataGridViewCellValueEventArgs e, TreeItem node): base(e.ColumnIndex, e.RowIndex)
		{
            this.Node = node;
		}
	}

	public class CellEditArgs: DataGridViewCellCancelEventArgs
	{
        public readonly TreeItem Node;
		public CellEditArgs(DataGridViewCellCancelEventArgs e, TreeItem node) : base(e.ColumnIndex, e.RowIndex)
		{
            this.Node = node;
		}
	}

	public class NodeCellEventArgs : DataGridViewCellEventArgs
    {
        public readonly TreeItem Node;
        public NodeCellEventArgs(DataGridViewCellEventArgs e, TreeItem node) : base(e.ColumnIndex, e.RowIndex)
        {
            this.Node = node;
        }
    }

    /// <summary>
    /// Text starts as the node state's own text; a NodeValueRequested handler may replace it before
    /// it is shown.
    /// </summary>
    public class NodeValueArgs: EventArgs
	{
		public TreeItem Node;
		public string Text;
	}

    /// <summary>
    /// OnExpander is true when the click fell inside the tree cell's left padding, the area where
    /// the expander is drawn.
    /// </summary>
    public class ExpanderMouseArgs: MouseEventArgs
    {
        public readonly TreeItem Node;
        public readonly bool OnExpander, IsDoubleClick;
        public readonly DataGridViewCell Cell;

        public ExpanderMouseArgs(MouseButtons button, int clicks, int x, int y, int delta, TreeItem node, DataGridViewCell cell, bool onExpander, bool isDoubleClick) : base (button, clicks, x, y, delta)
        {
            this.Node = node;
            this.Cell = cell;
            this.OnExpander = onExpander;
            this.IsDoubleClick = isDoubleClick;
        }
    }

    public class ColumnHeaderArgs : EventArgs
    {
        public int ColumnIndex;
    }

	public delegate void NodeToggledHandler(object sender, TreeItem node);

	private NodeToggledHandler nodeToggled;

    /// <summary>
    /// Lock-free add/remove: if another thread swapped the delegate between the read and
    /// CompareExchange, the loop retries with the new value.
    /// </summary>
    public event NodeToggledHandler NodeToggled
    {
        add 
        {
            NodeToggledHandler current, updated;
            do
            {
                current = this.nodeToggled;
                updated = (NodeToggledHandler)Delegate.Combine(current, value);
            } while (System.Threading.Interlocked.CompareExchange<NodeToggledHandler>(ref this.nodeToggled, updated, current) != current);
        }
        remove 
        {
            NodeToggledHandler current, updated;
            do
            {
                current = this.nodeToggled;
                updated = (NodeToggledHandler)Delegate.Remove(current, value);
            } while (System.Threading.Interlocked.CompareExchange<NodeToggledHandler>(ref this.nodeToggled, updated, current) != current);
        }
    }

    /// <summary>
    /// Root collection, created with this view as its owner.
    /// </summary>
    public readonly TreeItem.TreeItemCollection Nodes;
    private Object userData;
    public Object UserData { get { return this.userData; } set { this.userData = value; } }

    /// <summary>
    /// VirtualMode means cells store no values and every value is fetched through
    /// OnCellValueNeeded; adding or deleting rows is off because rows only mirror visible nodes.
    /// </summary>
    public DataGridTreeView()
    {
        this.AllowUserToAddRows = false;
        this.AllowUserToDeleteRows = false;
        this.VirtualMode = true;

        this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        this.SetStyle(ControlStyles.EnableNotifyMessage, true);

        this.Nodes = new TreeItem.TreeItemCollection(this);
        this.RowTemplate = new TreeRow();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // Header height is scaled only when it is not auto-sized; Ceiling rounds up, e.g. 23 at
        // 1.25 scale gives 28.75, which becomes 29.
        if (BaseForm2.IsDpiScaled)
        {
            if (this.ColumnHeadersHeightSizeMode != System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize)
            {
                this.ColumnHeadersHeight = (int)Math.Ceiling(this.ColumnHeadersHeight * BaseForm2.DpiScale.Height);
            }
            
        }
    }

    protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
    {
        base.OnColumnAdded(e);

        // Only the first TreeColumn added becomes the expander column; later ones are treated as
        // ordinary columns.
        if (e.Column is TreeColumn && this.ExpanderColumn == null)
        {
            this.ExpanderColumn = (TreeColumn)e.Column;
        }
    }

    public void ClearNodes()
    {
        this.Nodes.Clear();
        this.visibleNodes = null;
        this.RowCount = 0;
    }

    /// <summary>
    /// Null means stale; it is rebuilt lazily on the next lookup.
    /// </summary>
    private List<TreeItem> visibleNodes;
    /// <summary>
    /// Returns -1 when the cache is already valid, otherwise the row of selectedNode in the new
    /// list (-1 if hidden), so RefreshRows only reselects after a real rebuild.
    /// </summary>
    private int BuildVisibleNodes()
    {
        if (this.visibleNodes != null)
            return -1;

        List<TreeItem> nodes = new List<TreeItem>();
        int selectedIndex = -1;
        this.Nodes.CollectVisibleNodes(nodes, this.selectedNode, ref selectedIndex);
        this.visibleNodes = nodes;
        return selectedIndex;
    }

    /// <summary>
    /// Any out-of-range index, including the header row's -1, gives null rather than throwing.
    /// </summary>
    private TreeItem GetNode(int rowIndex)
    {
        this.BuildVisibleNodes();
        return this.visibleNodes == null || rowIndex >= this.visibleNodes.Count || rowIndex < 0 ? null : this.visibleNodes[rowIndex];
    }

    public event System.EventHandler<NodeValueArgs> NodeValueRequested;

    protected TreeColumn ExpanderColumn = null;
    /// <summary>
    /// The tree column gets a NodeState built from the node; other columns are forwarded to
    /// CellValueNeeded subscribers with the node attached and their answer is copied back.
    /// </summary>
    protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e)
    {
        if (this.Columns[e.ColumnIndex] == this.ExpanderColumn)
        {
            // Nothing is set unless the cell is a TreeCell and the row has a node.
            if (this.Rows[e.RowIndex].Cells[e.ColumnIndex] is TreeCell && this.GetNode(e.RowIndex) is var n && n != null)
            {
                TreeItem.NodeState state = n.CreateState();
                // The args object is only built when someone listens; otherwise the state's own
                // text is used.
                if (this.NodeValueRequested != null)
                {
                    NodeValueArgs i = new NodeValueArgs() { Node = n, Text = state.Text };
                    this.NodeValueRequested?.Invoke(this, i);
                    state.Text = i.Text;
                }
                e.Value = state;
            }
        }
        else
        {
            TreeItem n = this.GetNode(e.RowIndex);
            if (n == null)
                return;

            CellValueArgs i = new CellValueArgs(e, n);
            base.OnCellValueNeeded(i);
            e.Value = i.Value;
        }
    }

    protected override void OnCellValuePushed(DataGridViewCellValueEventArgs e)
    {
        if (this.GetNode(e.RowIndex) is var n && n != null)
        {
            CellValueArgs i = new CellValueArgs(e, n);
            // Value must be copied by hand because the CellValueArgs constructor carries only
            // indexes.
            i.Value = e.Value;
            base.OnCellValuePushed(i);
        }
    }

    protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
    {
        TreeItem n = this.GetNode(e.RowIndex);
        if (n == null)
            return;

        // Rows without a node raise no CellBeginEdit; a Cancel set by a handler on the wrapper is
        // copied back so the grid honors it.
        CellEditArgs i = new CellEditArgs(e, n);

        base.OnCellBeginEdit(i);
        e.Cancel = i.Cancel;
    }

	public delegate void ExpanderMouseHandler(object sender, ExpanderMouseArgs e);

    public event ExpanderMouseHandler ExpanderMouseClick;

    protected override void OnMouseClick(MouseEventArgs e)
    {
        bool bHandled = false;
        // Clicks in the tree column are consumed here and never reach the base MouseClick event.
        this.HandleExpanderClick(e, false, ref bHandled);

        if (!bHandled)
        {
            base.OnMouseClick(e);
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        bool bHandled = false;
        this.HandleExpanderClick(e, true, ref bHandled);

        if (!bHandled)
        {
            base.OnMouseDoubleClick(e);
        }
    }

    /// <summary>
    /// Finds the column under X by summing Width in Columns order from 0, e.g. widths 100 and 150
    /// with X=120: the first column spans 0..100 and fails, the second spans 100..250 and matches.
    /// Any hit on a TreeColumn sets handled, even with no subscriber; a hit on another column stops
    /// the search.
    /// </summary>
    private void HandleExpanderClick(MouseEventArgs e, bool isDoubleClick, ref bool handled)
    {
        int x = 0;
        foreach (DataGridViewColumn column in Columns)
        {
           if (x <= e.X && e.X <= (x + column.Width))
            {
                if (column is TreeColumn)
                {
                    if (this.ExpanderMouseClick != null)
                    {
                        int y = -1;

                        // Scans only displayed rows; y starts at the first displayed row's top and
                        // then grows by each row's height.
                        for (int iRow = Math.Min(this.RowCount, this.FirstDisplayedScrollingRowIndex + this.DisplayedRowCount(true)), i = this.FirstDisplayedScrollingRowIndex;
                                 i < iRow; i++)
                        {
                            if (y == -1)
                            {
                                y = this.GetRowDisplayRectangle(i, false).Top;
                            }

                            DataGridViewRow r = Rows[i];
                            if (e.Y >= y && e.Y < y + r.Height)
                            {
                                if (this.GetNode(r.Index) is var node && node != null)
                                {
                                    DataGridViewCell cell = Rows[i].Cells[column.Index];
                                    int d = e.X - x;
                                    Padding dp = cell.InheritedStyle.Padding;
                                    // The offset from the column's left edge is compared with the
                                    // left padding, e.g. padding 20 and a click 12 pixels in gives
                                    // true.
                                    bool onExpander = d < dp.Left;
                                    this.ExpanderMouseClick(this, new ExpanderMouseArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta,
                                        node, cell, onExpander, isDoubleClick));
                                }
                            }

                            y += r.Height;
                        }
                    }

                    handled = true;
                    return;
                }
                else
                    break;
            }

            x += column.Width;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Left collapses and Right expands the current node before the base handling moves the
        // current cell.
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
        {
            if (this.CurrentNode is var node && node != null)
            {
                node.Collapsed = e.KeyCode == Keys.Left;
            }
        }

        base.OnKeyDown(e);
    }

    protected override void OnCellClick(DataGridViewCellEventArgs e)
    {
        // Header clicks raise ColumnHeaderClicked instead of CellClick.
        if (e.RowIndex == -1)
        {
            this.ColumnHeaderClicked?.Invoke(this, new ColumnHeaderArgs() { ColumnIndex = e.ColumnIndex });
            return;
        }

        if (this.GetNode(e.RowIndex) is var n && n != null)
        {
            NodeCellEventArgs i = new NodeCellEventArgs(e, n);
            base.OnCellClick(i);
        }
    }

    public event EventHandler<ColumnHeaderArgs> ColumnHeaderClicked;

    protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
    {
        if (this.GetNode(e.RowIndex) is var n && n != null)
        {
            NodeCellEventArgs i = new NodeCellEventArgs(e, n);
            base.OnCellDoubleClick(i);
        }
    }

    public void OnNodeChanged(NodeChangeArgs e)
    {
        // NodeToggled fires only when an expansion change left the node collapsed; every change
        // still drops the cache and refreshes.
        if (e is NodeChangeArgs.ExpandedChanged f && f.Node.Collapsed)
        {
            this.nodeToggled?.Invoke(this, f.Node);
        }

        this.visibleNodes = null;
        this.RefreshRows();
    }

    public void RefreshRows()
    {
        // While suspended, only a flag is set; the last token's Dispose performs the refresh.
        if (this.suspendCount > 0)
        {
            this.refreshPending = true;
            return;
        }

        int n = this.BuildVisibleNodes();
        
        int firstDisplayedRow = this.FirstDisplayedScrollingRowIndex;

        // Dropping to 0 first makes the grid discard all rows and request every value again, even
        // when the count is unchanged.
        this.RowCount = 0;
        this.RowCount = this.visibleNodes.Count;

        // The old scroll position is kept if it still exists after the row count shrinks.
        if (firstDisplayedRow != -1)
        {
            if (firstDisplayedRow < this.RowCount)
                this.FirstDisplayedScrollingRowIndex = firstDisplayedRow;
        }

        // Reselects the remembered node at its new row and scrolls to it only if it lies outside
        // the displayed range.
        if (n != -1 && n < this.Rows.Count)
        {
            this[0, 0].Selected = false;
            this[0, n].Selected = true;

            if ( n < this.FirstDisplayedScrollingRowIndex || n >= this.FirstDisplayedScrollingRowIndex + this.DisplayedRowCount(false) )
                this.FirstDisplayedScrollingRowIndex = n;
        }
    }

    /// <summary>
    /// Kept across rebuilds so the same node stays selected when rows shift, e.g. selected at row
    /// 5, a node above collapses and hides 3 rows, the rebuild finds it at row 2.
    /// </summary>
    private TreeItem selectedNode;
    protected override void OnSelectionChanged(EventArgs e)
    {
        this.BuildVisibleNodes();
        // The first selected cell's row decides the node; no selection or a row past the list
        // clears it.
        if (this.visibleNodes == null || this.SelectedCells.Count < 1 || this.SelectedCells[0].RowIndex >= this.visibleNodes.Count)
            this.selectedNode = null;
        else
            this.selectedNode = this.visibleNodes[this.SelectedCells[0].RowIndex];

        base.OnSelectionChanged(e);
    }

    protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex!=-1 && e.RowIndex != -1 && this.Columns[e.ColumnIndex] is TreeColumn)
        {
            // e.Location is cell-relative, so X is compared with the left padding where the
            // expander sits.
            if (e.Location.X < this[e.ColumnIndex, e.RowIndex].InheritedStyle.Padding.Left)
            {
                this.BuildVisibleNodes();
                TreeItem n = this.GetNode(e.RowIndex);
                if (n == null)
                    return;

                // Base handling runs first, so the grid processes the press before the toggle
                // rebuilds rows.
                base.OnCellMouseDown(e);

                // Only nodes with children or a load callback can toggle; leaves ignore expander
                // clicks.
                if (n.Children.Count > 0 || n.LoadCallback != null)
                {
                    n.Collapsed = !n.Collapsed;
                }

                return;
            }
        }

        base.OnCellMouseDown(e);
    }

    /// <summary>
    /// Meant for a using block; tokens nest through a shared counter.
    /// </summary>
    public IDisposable SuspendRefresh()
    {
        return new SuspendToken(this);
    }

    private sealed class SuspendToken : IDisposable
    {
        private readonly DataGridTreeView owner;

        public SuspendToken(DataGridTreeView owner)
        {
            this.owner = owner;
            Interlocked.Increment(ref owner.suspendCount);
        }

        public void Dispose()
        {
            // Only the last token does the work: a deferred refresh if one was asked for, else
            // just a repaint, then any deferred selection.
            if (Interlocked.Decrement(ref this.owner.suspendCount) == 0)
            {
                if (this.owner.refreshPending)
                    this.owner.RefreshRows();
                else
                    this.owner.Invalidate();
                this.owner.refreshPending = false;
                if (this.owner.pendingSelection != null)
                {
                    this.owner.SelectNode(this.owner.pendingSelection);
                    this.owner.pendingSelection = null;
                }
            }
        }
    }

    public TreeItem CurrentNode
    {
        // Uses the first selected cell's row; null when nothing is selected.
        get { return this.SelectedCells.Count < 1 ? null : this.GetNode(this.SelectedCells[0].RowIndex); }
    }

    private TreeItem pendingSelection;
    public void SelectNode(TreeItem node)
    {
        // While suspended only the latest request is kept, and it is applied when the last token
        // is disposed.
        if (this.suspendCount > 0)
        {
            this.pendingSelection = node;
            return;
        }

        this.BuildVisibleNodes();

        int n = this.visibleNodes?.IndexOf(node) ?? -1;
        // Nodes not in the visible list, such as ones under a collapsed parent, are ignored.
        if (n < 0 || n >= Rows.Count)
            return;

        this.ClearSelection();
        this.Rows[n].Selected = true;
        try
        {
            // Puts the node about five rows below the top, e.g. n=12 gives first displayed row 7;
            // errors from scrolling are swallowed.
            this.FirstDisplayedScrollingRowIndex = Math.Max(0, n - 5);
        }
        catch { }
    }

    /// <summary>
    /// Follows SelectedRows order; an entry is null when a row has no node.
    /// </summary>
    public List<TreeItem> SelectedNodes
    {
        get
        {
            List<TreeItem> nodes = new List<TreeItem>();

            if (this.SelectedRows != null)
            {
                foreach (DataGridViewRow row in this.SelectedRows)
                {
                    TreeItem s = this.GetNode(row.Index);
                    nodes.Add(s);
                }
            }

            return nodes;
        }
    }

	public delegate void RowPaintingHandler(Object sender, TreeItem node, DataGridViewRow row);
    private RowPaintingHandler rowPainting;
    public event RowPaintingHandler RowPainting
    {
        add
        {
            RowPaintingHandler current, updated;
            do
            {
                current = this.rowPainting;
                updated = (RowPaintingHandler)Delegate.Combine(current, value);
            } while (System.Threading.Interlocked.CompareExchange<RowPaintingHandler>(ref this.rowPainting, updated, current) != current);
        }
        remove
        {
            RowPaintingHandler current, updated;
            do
            {
                current = this.rowPainting;
                updated = (RowPaintingHandler)Delegate.Remove(current, value);
            } while (System.Threading.Interlocked.CompareExchange<RowPaintingHandler>(ref this.rowPainting, updated, current) != current);
        }
    }

    protected void RaiseRowPainting(DataGridViewRow row, int rowIndex)
    {
        // Rows without a node are painted without raising RowPainting.
        TreeItem node = this.GetNode(rowIndex);
        if (node == null)
            return;

        if (this.rowPainting != null)
        {
            this.rowPainting(this, node, row);
        }
    }

    bool refreshPending;
    int suspendCount;

    public bool IsRowExpanded(int rowIndex)
    {
        // The row index must map to a node.
        return !this.GetNode(rowIndex).Collapsed;
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Refreshes and selections triggered while the key is processed are gathered and applied
        // once when the token is disposed.
        using (this.SuspendRefresh())
        {
            return base.ProcessDialogKey(keyData);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Same batching for mouse presses, which can toggle nodes and change selection in one
        // step.
        using (this.SuspendRefresh())
        {
            base.OnMouseDown(e);
        }
    }
}

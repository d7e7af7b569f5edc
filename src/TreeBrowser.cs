/*
 * Shows a lazily loaded tree of items supplied through IBrowseSource, with one toolbar button per
 * filter that decides how each item's children are grouped. SetSource builds the image list and
 * filter buttons, then loads the root level through EnterObjectEnumeration; expanding a node whose
 * only child is a placeholder loads that level the same way. A synchronous operation runs inline.
 * Otherwise a worker thread gets SyncLoadTimeout milliseconds, and if it is still running it is
 * kept in DownloadStatus, which disables the tree and buttons while timer1 polls for completion
 * and reports progress. Errors go to ErrorRaised and, if not handled there, to a message box.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>
/// Dynamic TreeView for browsing large tree-like data structures
/// </summary>
public partial class TreeBrowser : UserControl
{
    /// <summary>
    /// Milliseconds an asynchronous load may run before the control switches to background mode
    /// with progress reporting.
    /// </summary>
    private const int SyncLoadTimeout = 100;

    public delegate void FiltersChangedHandler(bool arranged, ToolStripButton[] buttons);
    /// <summary>
    /// SetSource raises this with arranged true and the new buttons, or with null buttons when the
    /// source has no filters, so the host can place them on its toolstrip.
    /// </summary>
    public event FiltersChangedHandler FiltersChanged; // The set of filter buttons was replaced
    public IntPtr TreeHandle { get { return _treeView.Handle; } }

    public delegate void LoadProgressHandler(bool cacheCreation, string procedureName, double completion);
    /// <summary>
    /// Raised with completion -1 whenever DownloadStatus changes, and with the operation's
    /// StatusText and Progress on each timer tick while loading.
    /// </summary>
    public event LoadProgressHandler LoadProgress; // Background loading started, progressed or ended

    /// <summary>
    /// A handler sets handled to true to suppress the default message box.
    /// </summary>
    public delegate void ErrorRaisedHandler(Exception exception, ref bool handled);
    public event ErrorRaisedHandler ErrorRaised;

    public TreeBrowser()
    {
        InitializeComponent();
    }
    

    public void SetSource(IBrowseSource widget)
    {
        // Assigning null to DownloadStatus cancels any load still running for the previous source
        // before the old filter buttons are disposed.
        _treeView.Nodes.Clear();
        DownloadStatus = null;
        if (_checkboxes != null)
        {
            foreach (FilterButton button in _checkboxes)
                button.Dispose();
            _checkboxes = null;
        }
        if (widget == null)
        {
            // A null source leaves the tree empty and disables the whole control.
            this.Enabled = false; return;
        }

        if (widget.Icons != null)
        {
            // The source's images are copied into a new list so that filter icons can be appended
            // without altering the source's own ImageList.
            ImageList il = new ImageList() { ImageSize = widget.Icons.ImageSize };
            foreach (Image image in widget.Icons.Images)
                il.Images.Add(image);
            _treeView.ImageList = il;
        }
        else _treeView.ImageList = null;

        var optionsArray = widget.Filters;
        ToolStripButton[] buttons;
        if (optionsArray == null)
        {
            _checkboxes = null;
            buttons = null;
        }
        else
        {
            var array = new FilterButton[optionsArray.Length]; buttons = new ToolStripButton[optionsArray.Length];
            for (int i = 0; i < optionsArray.Length; i++)
            {
                array[i] = new FilterButton(i, optionsArray[i], this);
                FilterButton toolStripButton = array[i];
                buttons[i] = toolStripButton; 
                // Filter icons are appended after the source's icons, and their positions are
                // stored for ChildNode images; without source icons IconIndex stays -1.
                if (_treeView.ImageList != null && optionsArray[i].Icon != null)
                {
                    _treeView.ImageList.Images.Add(optionsArray[i].Icon);
                    toolStripButton.IconIndex = _treeView.ImageList.Images.Count - 1;
                }
            }
            // _checkboxes must be set before the roots load, because each ItemNode builds its
            // filter children from it.
            _checkboxes = array;
        }

        EnterObjectEnumeration(_treeView.Nodes, widget.CreateRootSource(), null);
        // Invoke the FiltersChanged Handler
        if (FiltersChanged != null)
            FiltersChanged(true, buttons);
        if (_treeView.Nodes.Count > 0)
        {
            _treeView.SelectedNode = _treeView.Nodes[0];
            _treeView.Focus();
        }
        Enabled = true;
    }

    private FilterButton[] _checkboxes;
    private AsyncLoader _enumerationDownload;
    private AsyncLoader DownloadStatus
    {
        get { return _enumerationDownload; }
        set
        {
            if (_enumerationDownload != null)
                _enumerationDownload.Cancel();
            _enumerationDownload = value; timer1.Enabled = value != null;
            _treeView.Enabled = value == null;

            // Invoke the LoadProgress Handler
            if (LoadProgress != null)
                LoadProgress(value != null, null, -1);

            // Disable UI while loading
            if (_checkboxes != null)
            {
                foreach (FilterButton tsb in _checkboxes)
                    tsb.Enabled = value == null;
            }
        }
    }

    /// <summary>
    /// Fills nodes with the items of operation, replacing any placeholder; a null operation just
    /// empties the level.
    /// </summary>
    private void EnterObjectEnumeration(TreeNodeCollection nodes, ILoadOperation operation, TreeNode owner)
    {
        try
        {
            if (operation == null)
            {
                nodes.Clear(); return;
            }
            if (operation.IsSynchronous)
            {
                // Synchronous operations run on the UI thread and are given true, while
                // AsyncLoader passes false from its worker thread.
                IBrowseItem[] widgetObjects = operation.GetItems(true);
                nodes.Clear();
                if (widgetObjects != null)
                    foreach (var o in widgetObjects)
                        nodes.Add(new ItemNode(o, _checkboxes));
            }
            else
            {
                AsyncLoader loader = new AsyncLoader(nodes, operation, owner);
                // A load finishing within SyncLoadTimeout is applied at once without disabling the
                // UI; a slower one is tracked, and the tick is run immediately so progress is
                // reported before the first timer interval.
                if (loader.Wait(SyncLoadTimeout))
                    loader.ApplyResults(_checkboxes);
                else
                {
                    DownloadStatus = loader;
                    Timer1_Tick(null, null);
                }
            }
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    /// <summary>
    /// ApplyResults wraps worker-thread errors in TargetInvocationException, so the inner message
    /// is shown for those instead of the wrapper's.
    /// </summary>
    private void HandleException(Exception e)
    {
        bool handled = false;
        if (ErrorRaised != null)
            ErrorRaised(e, ref handled);
        if (handled) return;
        if (e is TargetInvocationException)
        {
            MessageBox.Show((e as TargetInvocationException).InnerException.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return;
        }
        MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// A level is loaded only while its sole child is a LoadingNode, so expanding it again does not
    /// reload. For example, with filters 0 and 1 checked, expanding the ChildNode for filter 1
    /// calls GetChildSource(1); an ItemNode passes ChildFilterIndex, which is -1 when no single
    /// filter applies.
    /// </summary>
    private void treeView1_AfterExpand(object sender, TreeViewEventArgs e)
    {
        if (e.Node is ItemNode)
        {
            ItemNode widgetObjectCategoryNode = (e.Node as ItemNode);
            if (widgetObjectCategoryNode.Nodes.Count == 1 && widgetObjectCategoryNode.Nodes[0] is LoadingNode)
                EnterObjectEnumeration(e.Node.Nodes, widgetObjectCategoryNode.Item.GetChildSource(widgetObjectCategoryNode.ChildFilterIndex), widgetObjectCategoryNode);
        }
        else if (e.Node is ChildNode)
        {
            ChildNode widgetObjectInstanceNode = (e.Node as ChildNode);
            if (widgetObjectInstanceNode.Nodes.Count == 1 && widgetObjectInstanceNode.Nodes[0] is LoadingNode)
                EnterObjectEnumeration(e.Node.Nodes, widgetObjectInstanceNode.Item.GetChildSource(widgetObjectInstanceNode.FilterIndex), widgetObjectInstanceNode);
        }
        _treeView.Focus();
    }

    /// <summary>
    /// Cancels the running background load, if any
    /// </summary>
    public void CancelLoad()
    {
        if (_enumerationDownload != null)
            _enumerationDownload.Cancel();
    }

    /// <summary>
    /// Wait(0) polls the worker without blocking the UI thread.
    /// </summary>
    private void Timer1_Tick(object sender, EventArgs e)
    {
        AsyncLoader d = _enumerationDownload;
        if (d != null)
        {
            if (d.Wait(0)) // Wrapper for Thread.Join that returns true when thread is finished
            {
                timer1.Enabled = false; // Stop the timer (we don't want to check the thread should it end)
                // Clearing DownloadStatus re-enables the tree and buttons before the nodes are
                // filled; its Cancel does nothing here because the thread has already ended.
                DownloadStatus = null; // Enable the controls
                try
                {
                    d.ApplyResults(_checkboxes);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
            else // Thread not finished- update the status progress bar
            {
                KeyValuePair<string, double> status = d.GetProgress();
                if (LoadProgress != null) LoadProgress(true, status.Key, status.Value);

            }
        }
    }

    /// <summary>
    /// Walks every node recursively, including collapsed and unloaded branches, so each ItemNode
    /// regroups its children for the new filter set.
    /// </summary>
    private void UpdateCheckbox(FilterButton[] arr, FilterButton sender, TreeNodeCollection tnc)
    {
        foreach (TreeNode N in tnc)
        {
            ItemNode n = N as ItemNode;
            if (n != null)
                n.ApplyFilters(arr, sender);
            UpdateCheckbox(arr, sender, N.Nodes);
        }
    }

    /// <summary>
    /// Double-clicking an item node activates its item; filter group nodes and placeholders are
    /// ignored.
    /// </summary>
    private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
    { // Activate the item on double click
        ItemNode C = e.Node as ItemNode;
        if (C != null)
            C.Item.Activate();
    }

    /// <summary>
    /// On right-click the tree's menu becomes the clicked item's ContextMenu2; any other node gets
    /// no menu.
    /// </summary>
    private void treeView1_NodeMouseClick_1(object sender, TreeNodeMouseClickEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            ItemNode n = e.Node as ItemNode;
            if (n == null)
            { _treeView.ContextMenuStrip = null; return; }
            _treeView.ContextMenuStrip = n.Item.ContextMenu2;
        }
    }

    /// <summary>
    /// Enter activates the selected item, the same as a double-click.
    /// </summary>
    private void TreeBrowser_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        { 
            ItemNode C;
            if((C = _treeView.SelectedNode as ItemNode) != null)
                C.Item.Activate();
        }
    }

    /// <summary>
    /// Interface for objects that will be put in the tree
    /// </summary>
    public interface IBrowseItem
    {
        string Label { get; }
        int ImageIndex { get; }
        /// <summary>
        /// Receives a FilterButton index, or -1 when an ItemNode expands with no single filter set.
        /// </summary>
        ILoadOperation GetChildSource(int catID);
        void Activate();
        ContextMenuStrip ContextMenu2 { get; }
    }
    /// <summary>
    /// Interface for a browsable data source
    /// </summary>
    public interface IBrowseSource
    {
        ImageList Icons { get; }
        /// <summary>
        /// Array order gives each filter the Index used to order group nodes and to pick child
        /// sources.
        /// </summary>
        IItemDisplay[] Filters { get; }
        ILoadOperation CreateRootSource();
    }
    /// <summary>
    /// Callback instance for a category (filter) of the items
    /// </summary>
    public interface IItemDisplay
    {
        string GetLabel(IBrowseItem o);
        string Name { get; }
        Image Icon { get; }
    }
    /// <summary>
    /// Operation that loads a list of items
    /// </summary>
    public interface ILoadOperation
    {
        /// <summary>
        /// When true, GetItems runs on the UI thread; otherwise it runs on an AsyncLoader thread.
        /// </summary>
        bool IsSynchronous { get; }
        string StatusText { get; }
        double Progress { get; }
        void Cancel();
        IBrowseItem[] GetItems(bool async);
    }

    /// <summary>
    /// Holds a snapshot of the enumerable taken at construction and returns that same array on
    /// every call, synchronously and with no progress.
    /// </summary>
    public class StaticItemSource : ILoadOperation
    {
        IBrowseItem[] _o;
        public StaticItemSource(IEnumerable<IBrowseItem> o)
        {
            List<IBrowseItem> array = new List<IBrowseItem>();
            foreach (var i in o)
                array.Add(i);
            _o = array.ToArray();
        }
        public bool IsSynchronous { get { return true; } }
        public string StatusText { get { return null; } }
        public double Progress { get { return -1; } }
        public void Cancel() { }
        public IBrowseItem[] GetItems(bool async)
        {
            return _o;
        }
    }
}

public partial class TreeBrowser // Implementation
{
    /// <summary>
    /// Callback class to allow toolstrip check changes
    /// </summary>
    class FilterButton : ToolStripButton
    {
        private TreeBrowser browser;
        /// <summary>
        /// Position in the source's Filters array; it orders ChildNodes and is passed to
        /// GetChildSource.
        /// </summary>
        public readonly int Index;
        public readonly IItemDisplay Display;
        /// <summary>
        /// Index of this filter's icon in the tree's ImageList, or -1 when none was added.
        /// </summary>
        public int IconIndex = -1;
        public FilterButton(int index, IItemDisplay display, TreeBrowser owner) : base(display.Name, display.Icon)
        {
            this.Index = index; this.Display = display;
            Image = display.Icon;
            this.CheckOnClick = true;
            // Every filter starts checked; browser is still null here, so the CheckedChanged this
            // raises returns early.
            this.Checked = true;
            browser = owner;
            if (Image != null)
                this.DisplayStyle = ToolStripItemDisplayStyle.Image;
            else this.DisplayStyle = ToolStripItemDisplayStyle.Text;
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            if (browser == null) return; // When this is called in constructor  
            // The list is built after the toggle, so it holds the new set of checked filters.
            List<FilterButton> arr = new List<FilterButton>(); // First enumerate the checked tsbs into an array
            if (browser._checkboxes != null)
                foreach (var i in browser._checkboxes)
                    if (i.Checked)
                        arr.Add(i);
            // Re-checking raises this method again with one checked button and this.Checked true,
            // so that call returns at the next test and the tree stays as it was.
            if (arr.Count == 0) // Not allowed to uncheck all checkboxes 
            { this.Checked = true; return; }
            // Checking a button always leaves at least two checked, so this case comes only from
            // the re-check above.
            if (this.Checked && arr.Count == 1)
                return;
            browser.UpdateCheckbox(arr.ToArray(), this, (browser._treeView.Nodes));
        }
    }

    /// <summary>
    /// As the only child of a node it marks a level that is not yet loaded and gives the node an
    /// expand glyph.
    /// </summary>
    class LoadingNode : TreeNode
    {
        public LoadingNode() : base("Loading...") { }
    }

    /// <summary>
    /// Labelled by the filter's GetLabel for the item; its placeholder child makes it expandable,
    /// and expanding it loads the item's children for FilterIndex.
    /// </summary>
    class ChildNode : TreeNode // Node holding the children of an item under one filter
    {
        public readonly IItemDisplay Display;
        public readonly int FilterIndex;
        public readonly IBrowseItem Item;

        public ChildNode(IItemDisplay categoryObject, IBrowseItem objectInstance, int i, int ImageIndex)
            : base(categoryObject.GetLabel(objectInstance))
        {
            this.Display = categoryObject;
            this.FilterIndex = i;
            this.Item = objectInstance;
            this.ImageIndex = SelectedImageIndex = ImageIndex;
            Nodes.Add(new LoadingNode());
        }
    }

    /// <summary>
    /// With two or more filters checked, the item gets one ChildNode per checked filter. With
    /// exactly one, the item's children sit directly under it and ChildFilterIndex names that
    /// filter. With none, only a placeholder is added and ChildFilterIndex stays -1.
    /// </summary>
    class ItemNode : TreeNode // Node holding an item; its children are grouped by the checked filters
    {
        public readonly IBrowseItem Item;
        public int ChildFilterIndex = -1; // Filter of the children when only one filter is checked

        public ItemNode(IBrowseItem parent, FilterButton[] _checkboxes)
            : base(parent.Label, parent.ImageIndex, parent.ImageIndex)
        {
            this.Item = parent;

            List<ChildNode> tnc = new List<ChildNode>();
            if (_checkboxes != null)    
                foreach (var i in _checkboxes)
                    if (i.Checked)
                        tnc.Add(new ChildNode(i.Display, parent, i.Index, i.IconIndex));

            if (tnc.Count == 1)
                this.ChildFilterIndex = tnc[0].FilterIndex;

            // With exactly one checked filter its ChildNode is discarded and a placeholder is used
            // instead, so expanding loads GetChildSource(ChildFilterIndex) directly.
            if (tnc.Count > 1) Nodes.AddRange(tnc.ToArray());
            else Nodes.Add(new LoadingNode());
        }

        /// <summary>
        /// Called when a filter button is toggled to update this node's children
        /// </summary>
        /// <param name="f">The checked filters</param>
        /// <param name="toggled">The filter that was toggled</param>
        public void ApplyFilters(FilterButton[] f, FilterButton toggled)
        {
            // For example, with filters 0 and 1 checked and 0 unchecked, f holds only filter 1;
            // that group's children, loaded or still a placeholder, move up to the item, and the
            // item keeps the group's expanded state.
            if (f.Length == 1) // Shift occurs
            {
                ChildNode temp = null;
                foreach (TreeNode T in Nodes)
                    if (T is ChildNode && (T as ChildNode).FilterIndex == f[0].Index)
                    {
                        temp = T as ChildNode; break;
                    }
                Nodes.Clear();
                // With no matching group the item is reset to a placeholder, so its children
                // reload on the next expand.
                if (temp == null)
                {
                    Collapse();
                    Nodes.Add(new LoadingNode());
                    return;
                }
                ChildFilterIndex = temp.FilterIndex;
                while (temp.Nodes.Count > 0)
                {
                    var node = temp.Nodes[0];
                    temp.Nodes.RemoveAt(0);
                    Nodes.Add(node);
                }
                if (temp.IsExpanded)
                    Expand();
                else Collapse();
            }
            else // Shift[same] | SingleCreate | SingleDelete
            {
                // The item's children were direct children for a single filter, and a second
                // filter is now checked, so the existing ItemNodes or placeholder are wrapped into
                // a group node for that earlier filter.
                if (ChildFilterIndex != -1) // Move the current children under a node for the filter that was the only one checked
                {
                    List<TreeNode> limboList = new List<TreeNode>();
                    for (int i = 0; i < Nodes.Count; )
                        if (Nodes[i] is ItemNode || Nodes[i] is LoadingNode)
                        {
                            limboList.Add(Nodes[i]);
                            Nodes.RemoveAt(i);
                        }
                        else i++;

                    FilterButton temp = null;
                    foreach (FilterButton button in f)
                        if (button.Index == ChildFilterIndex)
                        {
                            temp = button; break;
                        }

                    if (temp != null)
                    {
                        ChildNode childNode = new ChildNode(temp.Display, Item, temp.Index, temp.IconIndex);
                        // The new group's own placeholder is removed so that only the moved
                        // children remain.
                        childNode.Nodes.Clear();
                        foreach (TreeNode sn in limboList)
                            childNode.Nodes.Add(sn);
                        Nodes.Add(childNode);
                    }
                    ChildFilterIndex = -1;
                }

                // The new group goes after the last group with a lower filter index; for example,
                // with groups for filters 0 and 2, toggling filter 1 gives j = 1 and inserts it
                // between them.
                if (toggled.Checked) // Single Create
                {
                    int j = 0;
                    for (int i = 0; i < Nodes.Count; i++)
                        if (Nodes[i] is ChildNode && (Nodes[i] as ChildNode).FilterIndex < toggled.Index)
                            j = i + 1;
                    ChildNode childNode = new ChildNode(toggled.Display, Item, toggled.Index, toggled.IconIndex);
                    Nodes.Insert(j, childNode);
                }
                else
                {
                    // Unchecking with at least two filters left removes only that filter's group,
                    // discarding its loaded children.
                    for (int i = 0; i < Nodes.Count; i++)
                        if (Nodes[i] is ChildNode && (Nodes[i] as ChildNode).FilterIndex == toggled.Index)
                        { Nodes.RemoveAt(i); return; }
                }
            }
        }
    }

    /// <summary>
    /// Runs the operation's GetItems on a thread started in the constructor and keeps its items or
    /// exception for the UI thread, which reads them only after Wait has returned true.
    /// </summary>
    class AsyncLoader
    {
        private ILoadOperation operation;
        private Thread thread;
        private IBrowseItem[] objects;
        private Exception exception;
        private TreeNodeCollection tnc;
        private TreeNode belongsTo;

        public AsyncLoader(TreeNodeCollection tnc, ILoadOperation operation, TreeNode belongsTo)
        {
            this.operation = operation;
            this.tnc = tnc; this.belongsTo = belongsTo;
            thread = new Thread(DownloadThread);
            thread.Start();
        }
        private void DownloadThread()
        {
            try
            {
                objects = operation.GetItems(false);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
        /// <summary>
        /// Thread.Join returns true once the worker has ended within the timeout; a timeout of 0
        /// only polls.
        /// </summary>
        public bool Wait(int timeout)
        {
            return thread.Join(timeout);
        }
        public void ApplyResults(FilterButton[] arr)
        {
            // The owning node is collapsed and its placeholder left in place, so expanding it
            // again retries the load.
            if (exception != null)
            {
                if (belongsTo != null) belongsTo.Collapse();
                throw new TargetInvocationException(exception);
            }
            tnc.Clear();
            if (objects != null)
                foreach (IBrowseItem wo in objects)
                    tnc.Add(new ItemNode(wo, arr));
        }

        /// <summary>
        /// Cancellation is forwarded only while the worker thread is running.
        /// </summary>
        public void Cancel()
        {
            if (thread.IsAlive)
                operation.Cancel();
        }
        /// <summary>
        /// Reads the operation's status and progress from the UI thread while the worker runs.
        /// </summary>
        internal KeyValuePair<string, double> GetProgress()
        {
            return new KeyValuePair<string, double>(operation.StatusText, operation.Progress);
        }
    }
}

/*
 * Builds a tree of text items. Each item's children sit in a list collection that tracks each
 * item's index, its depth and the first and last non-hidden positions. The collection reports
 * structural, visibility and expand changes to a listener that is handed down the tree. Static
 * helpers walk a subtree with a predicate or with one to three visitor functions, and they hide an
 * item unless it or a descendant is accepted. CreateState copies an item into a NodeState, and
 * CollectVisibleNodes flattens the shown, expanded items in display order. Children can be loaded
 * lazily through a callback that runs when an item is expanded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public class TreeItem
{
    /// <summary>
    /// Set by the collection's Add or ReplaceRange. While null, Parent is null and IsLastVisible is
    /// false.
    /// </summary>
    internal TreeItemCollection ParentCollection;
    public string Text;
    public object Tag;

    private bool collapsed;
    private bool hidden;
    private int level;
    /// <summary>
    /// Position inside ParentCollection, rewritten by Add, ReplaceRange and ReindexItems. It is
    /// compared against the collection's first and last visible indices.
    /// </summary>
    internal int index;
    public readonly TreeItemCollection Children;
    /// <summary>
    /// Cleared by LoadChildren after it runs. While set, CreateState reports HasChildren even when
    /// no children exist yet.
    /// </summary>
    public NodeLoadedHandler LoadCallback;
    public bool Selected;

    public int Index => index;
    public int Level => level;

    public int SortOrder = -1;

    public TreeItem(string text)
    {
        Text = text;
        Children = new TreeItemCollection(this);
    }

    /// <summary>
    /// Reads the item's display values together with one bit per ancestor that is not the last
    /// visible item in its own collection.
    /// </summary>
    internal NodeState CreateState()
    {
        var state = new NodeState {
            Node = this,
            Text = Text,
            HasChildren = Children.Count > 0 || LoadCallback != null,
            IsFirstVisible = ParentCollection != null && ParentCollection.FirstVisibleIndex == index,
            IsLastVisible = IsLastVisible,
            Depth = Level,
            IsCollapsed = Collapsed,
            Order = SortOrder
        };
        for (TreeItem parent = Parent; parent != null; parent = parent.Parent)
        {
            if (!parent.IsLastVisible)
            {
                int parentLevel = parent.Level;
                // Ancestor levels of 63 or more go into DeepLevels instead of the mask. For
                // example, non-last ancestors at levels 0 and 2 give a VisibilityMask of 5.
                if (parentLevel >= 63)
                {
                    if (state.DeepLevels == null)
                        state.DeepLevels = new List<int>();
                    state.DeepLevels.Add(parentLevel);
                }
                else
                {
                    state.VisibilityMask |= 1ul << parentLevel;
                }
            }
        }
        return state;
    }

    public override string ToString()
    {
        return Text;
    }

    public virtual bool DrawCell(Graphics g, string title, Font font, Brush brush, Rectangle rect, int width, bool selected)
    {
        return false;
    }

    public TreeItem Parent => ParentCollection?.owner;

    public bool Collapsed
    {
        get => collapsed;
        set {
            // Setting the current value returns early, so no event fires and no load runs.
            if (collapsed == value)
                return;
            collapsed = value;
            if (ParentCollection != null && ParentCollection.Listener != null)
            {
                ParentCollection.Listener.OnNodeChanged(
                    new NodeChangeArgs.ExpandedChanged {
                        Node = this
                    }
                );
            }
            // The listener has already been told of the change before expanding runs LoadChildren.
            // A throwing callback is shown in a message box instead of propagating.
            if (!value)
            {
                try
                {
                    LoadChildren();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            OnCollapsedChanged(value);
        }
    }

    protected virtual void OnCollapsedChanged(bool value)
    {
    }

    /// <summary>
    /// If the callback throws, the clearing line is skipped and LoadCallback stays set, so the next
    /// expand calls it again.
    /// </summary>
    public TreeItemCollection LoadChildren()
    {
        LoadCallback?.Invoke(this);
        LoadCallback = null;
        return Children;
    }

    public virtual bool Hidden
    {
        get => hidden;
        set {
            if (hidden == value)
                return;
            hidden = value;
            // The collection moves its first and last visible indices and notifies the listener.
            // An item that has not been added only stores the flag.
            ParentCollection?.OnVisibilityChanged(this, value);
        }
    }

    public bool IsLastVisible => ParentCollection != null && ParentCollection.LastVisibleIndex == index;

    /// <summary>
    /// Recurses through the whole subtree so that a moved branch gets depths relative to its new
    /// parent. For example, adding under a level 1 owner gives the item level 2 and its children
    /// level 3.
    /// </summary>
    internal void SetDepth(int depth)
    {
        level = depth;
        foreach (TreeItem child in Children)
            child.SetDepth(depth + 1);
    }

    public static void ShowSubtree(TreeItem item)
    {
        item.Hidden = false;
        foreach (TreeItem child in item.Children)
            ShowSubtree(child);
    }

    public static void HideSubtree(TreeItem item)
    {
        item.Hidden = true;
        foreach (TreeItem child in item.Children)
            HideSubtree(child);
    }

    /// <summary>
    /// A matching item shows its whole subtree without testing its descendants. Otherwise the item
    /// stays shown only if some descendant matches. The |= does not short-circuit, so every child
    /// is visited and each branch with no match gets hidden.
    /// </summary>
    public static bool ShowMatching(TreeItem item, NodePredicate predicate)
    {
        if (predicate(item))
        {
            ShowSubtree(item);
            return true;
        }
        bool anyMatch = false;
        foreach (TreeItem child in item.Children)
            anyMatch |= ShowMatching(child, predicate);
        item.Hidden = !anyMatch;
        return anyMatch;
    }

    /// <summary>
    /// Include shows the whole subtree, Exclude hides it, and IncludeLeaf shows only this item and
    /// hides its descendants. Any other action, including Continue and Defer, decides from the
    /// children as ShowMatching does. With expandMatches, an item that has a matching descendant is
    /// expanded, which can run its load callback.
    /// </summary>
    public static bool ApplyVisitor(TreeItem item, Func<TreeItem, VisitAction> visitor, bool expandMatches = false)
    {
        switch (visitor(item))
        {
            case VisitAction.Exclude:
                HideSubtree(item);
                return false;
            case VisitAction.Include:
                ShowSubtree(item);
                return true;
            case VisitAction.IncludeLeaf:
                HideSubtree(item);
                item.Hidden = false;
                return true;
            default:
                bool anyMatch = false;
                foreach (TreeItem child in item.Children)
                    anyMatch |= ApplyVisitor(child, visitor, expandMatches);
                item.Hidden = !anyMatch;
                if (anyMatch & expandMatches)
                    item.Collapsed = false;
                return anyMatch;
        }
    }

    /// <summary>
    /// Returns true or false as a final verdict for this item, or null to let the children decide.
    /// The cached value reaches the descendants: after Include, each of them counts as accepted
    /// without calling the visitor. After Exclude or IncludeLeaf, each of them counts as rejected.
    /// Defer accepts this item but leaves its descendants to their own calls.
    /// </summary>
    private static bool? ResolveState(ref bool? cached, TreeItem item, Func<TreeItem, VisitAction> visitor)
    {
        if (cached.HasValue)
            return cached.Value;
        switch (visitor(item))
        {
            case VisitAction.Exclude:
                cached = false;
                return false;
            case VisitAction.Include:
                cached = true;
                return true;
            case VisitAction.IncludeLeaf:
                cached = false;
                return true;
            case VisitAction.Defer:
                return true;
            default:
                return null;
        }
    }

    /// <summary>
    /// An item is shown only when both filters accept it. A filter that returned Continue uses
    /// whether any child was shown. Example: the first filter says Include at the root, and the
    /// second says Continue at the root and Exclude at one child. That child is hidden, and the
    /// root stays shown only if another child passes.
    /// </summary>
    public static bool ResolveTwoStates(TreeItem item, Func<TreeItem, VisitAction> first, Func<TreeItem, VisitAction> second, bool? firstState = null, bool? secondState = null)
    {
        bool? firstResult = ResolveState(ref firstState, item, first);
        bool? secondResult = ResolveState(ref secondState, item, second);
        bool anyMatch = false;
        foreach (TreeItem child in item.Children)
            anyMatch |= ResolveTwoStates(child, first, second, firstState, secondState);
        if (!firstResult.HasValue)
            firstResult = anyMatch;
        if (!secondResult.HasValue)
            secondResult = anyMatch;
        bool match = firstResult.Value && secondResult.Value;
        item.Hidden = !match;
        return match;
    }

    /// <summary>
    /// Works like ResolveTwoStates, with a third filter that must also accept the item.
    /// </summary>
    public static bool ResolveThreeStates(TreeItem item, Func<TreeItem, VisitAction> first, Func<TreeItem, VisitAction> second, Func<TreeItem, VisitAction> third, bool? firstState = null, bool? secondState = null, bool? thirdState = null)
    {
        bool? firstResult = ResolveState(ref firstState, item, first);
        bool? secondResult = ResolveState(ref secondState, item, second);
        bool? thirdResult = ResolveState(ref thirdState, item, third);
        bool anyMatch = false;
        foreach (TreeItem child in item.Children)
            anyMatch |= ResolveThreeStates(child, first, second, third, firstState, secondState, thirdState);
        if (!firstResult.HasValue)
            firstResult = anyMatch;
        if (!secondResult.HasValue)
            secondResult = anyMatch;
        if (!thirdResult.HasValue)
            thirdResult = anyMatch;
        bool match = firstResult.Value && secondResult.Value && thirdResult.Value;
        item.Hidden = !match;
        return match;
    }

    /// <summary>
    /// Snapshot built by CreateState. Node points back to the live item, and the other fields hold
    /// values read when the snapshot was built.
    /// </summary>
    internal struct NodeState
    {
        public TreeItem Node;
        public string Text;
        public bool HasChildren;
        public bool IsFirstVisible;
        public bool IsLastVisible;
        public int Depth;
        public bool IsCollapsed;
        /// <summary>
        /// Bit n is set when the ancestor at level n is not the last visible item of its
        /// collection. Levels from 63 upward are listed in DeepLevels, which stays null when none
        /// occur.
        /// </summary>
        public ulong VisibilityMask;
        public List<int> DeepLevels;
        public int Order;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// A root collection is built with a listener and no owner. A child collection belongs to its
    /// owner item and gets its listener from the parent collection when the owner is added.
    /// </summary>
    public class TreeItemCollection : IList<TreeItem>
    {
        private IGridOwner listener;
        internal readonly TreeItem owner;
        private TreeViewModel viewModel;
        /// <summary>
        /// Child collections walk up to the root's view model. Only a collection with no owner, or
        /// with an owner not yet added, lazily creates its own.
        /// </summary>
        internal TreeViewModel ViewModel => owner?.ParentCollection?.ViewModel ?? (viewModel ?? (viewModel = new TreeViewModel()));

        public int LastVisibleIndex => lastVisible;
        public int FirstVisibleIndex => firstVisible;

        private List<TreeItem> items = new List<TreeItem>();
        /// <summary>
        /// Set to -1 when the collection is empty or no item in it is shown.
        /// </summary>
        private int firstVisible = -1;
        private int lastVisible = -1;

        internal TreeItemCollection(TreeItem owner)
        {
            this.owner = owner;
        }

        internal TreeItemCollection(IGridOwner listener)
        {
            this.listener = listener;
        }

        internal IGridOwner Listener
        {
            get => listener;
            // Passed down the whole subtree so that items added later under any descendant report
            // to the same listener.
            set {
                listener = value;
                foreach (TreeItem item in items)
                    item.Children.Listener = value;
            }
        }

        public int IndexOf(TreeItem item)
        {
            return items.IndexOf(item);
        }

        public void Add(TreeItem item)
        {
            items.Add(item);
            item.Children.Listener = Listener;
            item.ParentCollection = this;
            item.SetDepth(owner == null ? 0 : owner.level + 1);
            item.index = items.Count - 1;
            // The new item has the highest index, so if it is shown it becomes lastVisible. It
            // also becomes firstVisible when nothing was shown before.
            if (!item.Hidden)
            {
                if (firstVisible == -1)
                    firstVisible = item.index;
                lastVisible = item.index;
            }
            Listener?.OnNodeChanged(new NodeChangeArgs.ItemAdded { Node = item });
        }

        /// <summary>
        /// Goes through ReplaceRange so that indices, the visible range and the ItemsReplaced event
        /// are all handled in one place.
        /// </summary>
        public void Insert(int index, TreeItem item)
        {
            ReplaceRange(index, 0, new[] { item });
        }

        public void RemoveAt(int index)
        {
            ReplaceRange(index, 1, new TreeItem[0]);
        }

        public bool Remove(TreeItem item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public bool Contains(TreeItem item)
        {
            return items.Contains(item);
        }

        public void CopyTo(TreeItem[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes removeCount items at start, then inserts newItems at that position. A start or
        /// count out of range makes List.RemoveRange throw before anything changes. The indices and
        /// the visible range are then rebuilt over the whole list.
        /// </summary>
        public void ReplaceRange(int start, int removeCount, params TreeItem[] newItems)
        {
            items.RemoveRange(start, removeCount);
            items.InsertRange(start, newItems);
            foreach (TreeItem item in newItems)
            {
                item.Children.Listener = Listener;
                item.ParentCollection = this;
                item.SetDepth(owner == null ? 0 : owner.level + 1);
            }
            for (int i = start; i < items.Count; i++)
                items[i].index = i;
            ReindexItems();
            Listener?.OnNodeChanged(new NodeChangeArgs.ItemsReplaced(owner, start, removeCount, newItems));
        }

        public TreeItem this[int index]
        {
            get => items[index];
            set => ReplaceRange(index, 1, new[] { value });
        }

        /// <summary>
        /// Indices and the visible range are rebuilt to match the new order before the listener is
        /// told.
        /// </summary>
        public void Sort(Comparison<TreeItem> comparison)
        {
            items.Sort(comparison);
            ReindexItems();
            Listener?.OnNodeChanged(new NodeChangeArgs.ItemsSorted { Node = owner });
        }

        private void ReindexItems()
        {
            firstVisible = lastVisible = -1;
            for (int i = 0; i < items.Count; i++)
            {
                items[i].index = i;
                if (!items[i].Hidden)
                {
                    if (firstVisible == -1)
                        firstVisible = i;
                    lastVisible = i;
                }
            }
        }

        IEnumerator<TreeItem> IEnumerable<TreeItem>.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public void Clear()
        {
            // Resets the visible range together with the list.
            firstVisible = lastVisible = -1;
            items.Clear();
            listener?.OnNodeChanged(new NodeChangeArgs.ItemsCleared { Node = owner });
        }

        /// <summary>
        /// Appends shown items depth first in display order, descending only into expanded items,
        /// so a hidden item keeps its whole subtree out. targetIndex gets target's position in the
        /// result and is left unchanged if target is not reached. Example: A is expanded with
        /// children A1 and a hidden A2, followed by B. The result is [A, A1, B], and target B sets
        /// targetIndex to 2.
        /// </summary>
        internal void CollectVisibleNodes(List<TreeItem> result, TreeItem target, ref int targetIndex)
        {
            foreach (TreeItem item in items)
            {
                if (!item.Hidden)
                {
                    if (item == target)
                        targetIndex = result.Count;
                    result.Add(item);
                    if (!item.Collapsed)
                        item.Children.CollectVisibleNodes(result, target, ref targetIndex);
                }
            }
        }

        /// <summary>
        /// A value of true means the item was just hidden. If it held the first or last visible
        /// slot, that slot moves to the nearest shown item after or before it, or to -1 if there is
        /// none. Showing an item can only widen the range. Example: with shown items at 1, 3 and 4,
        /// hiding 1 moves firstVisible to 3.
        /// </summary>
        internal void OnVisibilityChanged(TreeItem item, bool value)
        {
            if (value)
            {
                if (FirstVisibleIndex == item.index)
                {
                    int next = -1;
                    for (int i = item.index + 1; i < items.Count; i++)
                    {
                        if (!items[i].Hidden)
                        {
                            next = i;
                            break;
                        }
                    }
                    firstVisible = next;
                }
                if (LastVisibleIndex == item.index)
                {
                    int previous = -1;
                    for (int i = item.index - 1; i >= 0; i--)
                    {
                        if (!items[i].Hidden)
                        {
                            previous = i;
                            break;
                        }
                    }
                    lastVisible = previous;
                }
            }
            else
            {
                if (item.index < firstVisible || firstVisible == -1)
                    firstVisible = item.index;
                if (item.index > lastVisible || lastVisible == -1)
                    lastVisible = item.index;
            }
            Listener?.OnNodeChanged(new NodeChangeArgs.VisibilityChanged { Node = item });
        }
    }

    /// <summary>
    /// Continue and Defer both make ApplyVisitor recurse. ResolveState treats Continue as undecided
    /// and Defer as accepting this item alone.
    /// </summary>
    public enum VisitAction
    {
        Include = 0,
        Exclude = 1,
        Continue = 2,
        IncludeLeaf = 3,
        Defer = 4,
    }

    public delegate bool NodePredicate(TreeItem item);
}

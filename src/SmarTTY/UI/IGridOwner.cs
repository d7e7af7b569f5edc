//The grid that shows a TreeItem tree; TreeItem reports every change of the tree to it
internal interface IGridOwner
{
	void OnNodeChanged(NodeChangeArgs e);
}

public delegate void NodeLoadedHandler(TreeItem item);

//What changed in a TreeItem tree
public class NodeChangeArgs
{
	/// <summary>
	/// Each subclass stands for one kind of change, and the grid tells them apart by type.
	/// </summary>
	public class ExpandedChanged : NodeChangeArgs { public TreeItem Node; }
	public class ItemAdded : NodeChangeArgs { public TreeItem Node; }
	public class ItemsSorted : NodeChangeArgs { public TreeItem Node; }
	public class ItemsCleared : NodeChangeArgs { public TreeItem Node; }
	public class VisibilityChanged : NodeChangeArgs { public TreeItem Node; }

	/// <summary>
	/// Owner's children from Start, RemoveCount of them, are replaced by NewItems in one
	/// notification.
	/// </summary>
	public class ItemsReplaced : NodeChangeArgs
	{
		public readonly TreeItem Owner;
		public readonly int Start, RemoveCount;
		public readonly TreeItem[] NewItems;

		public ItemsReplaced(TreeItem owner, int start, int removeCount, TreeItem[] newItems)
		{
			Owner = owner;
			Start = start;
			RemoveCount = removeCount;
			NewItems = newItems;
		}
	}
}

//Data a view keeps per tree (TreeLineElement caches its pens here)
internal class TreeViewModel
{
	public object PenCache;
}

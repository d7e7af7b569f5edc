/*
 * A DataGridView text column that uses TreeCell cells and holds tree display settings: lines, the
 * expander, a node image list and a default image index. LinesSuppressed overrides ShowLines and
 * ShowExpander without losing their stored values. The column is read-only and not sortable by
 * default. Clone copies the tree fields onto the copy made by the base class, so duplicated
 * columns keep them.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

public class TreeColumn : DataGridViewTextBoxColumn
{
    protected bool linesVisible = true;
    protected bool expanderEnabled = true;
    protected int defaultImageIndex;
    protected ImageList nodeImageList;
    protected bool linesSuppressed;

    [Category("Behavior"),
     Description("Indicates whether lines are displayed between nodes.")]
    public bool ShowLines
    {
        // When suppressed, the getter reports false, but the setter still records the value for
        // when suppression is lifted.
        get { return linesSuppressed ? false : linesVisible; }
        set { linesVisible = value; }
    }

    [Category("Behavior"),
    Description("The default image index for nodes.")]
    public int DefaultNodeImageIndex
    {
        get { return defaultImageIndex; }
        set
        {
            defaultImageIndex = value;
            // The value is clamped against the image list assigned at set time. With 3 images,
            // setting 5 gives 2. With an empty list it gives -1, and the next line raises it to 0.
            if (nodeImageList != null && defaultImageIndex >= nodeImageList.Images.Count) defaultImageIndex = nodeImageList.Images.Count - 1;
            if (defaultImageIndex < 0) defaultImageIndex = 0;
        }
    }

    [Category("Behavior"),
    Description("The ImageList control from which node images are taken.")]
    public ImageList NodeImageList
    {
        get { return nodeImageList; }
        set { nodeImageList = value; }
    }

    public bool ShowExpander
    {
        get { return linesSuppressed ? false : expanderEnabled; }
        set { expanderEnabled = value; }
    }

    public bool LinesSuppressed
    {
        get { return linesSuppressed; }
        set { linesSuppressed = value; }
    }

    [DefaultValue("true")]
    public override bool ReadOnly
    {
        get { return base.ReadOnly; }
        set { base.ReadOnly = value; }
    }


    public TreeColumn()
    {
        // Each cell in this column is created from a TreeCell template.
        this.CellTemplate = new TreeCell();
        this.SortMode = DataGridViewColumnSortMode.NotSortable;
        this.ReadOnly = true;
    }

    public override object Clone()
    {
        // The fields are copied by hand so that a copied column keeps its tree settings.
        var clone = (TreeColumn)base.Clone();
        clone.linesVisible = linesVisible;
        clone.expanderEnabled = expanderEnabled;
        clone.nodeImageList = nodeImageList;
        clone.defaultImageIndex = defaultImageIndex;
        clone.linesSuppressed = linesSuppressed;
        return clone;
    }
}

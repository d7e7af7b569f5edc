partial class TreeBrowser
{
    // Required designer variable.
    private System.ComponentModel.IContainer components = null;

    // Clean up any resources being used.
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    // Required method for Designer support - do not modify 
    // the contents of this method with the code editor.
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this._treeView = new System.Windows.Forms.TreeView();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // treeView1
        // 
        this._treeView.Dock = System.Windows.Forms.DockStyle.Fill;
        this._treeView.FullRowSelect = true;
        this._treeView.HideSelection = false;
        this._treeView.Location = new System.Drawing.Point(0, 0);
        this._treeView.Name = "treeView1";
        this._treeView.Size = new System.Drawing.Size(762, 483);
        this._treeView.TabIndex = 2;
        this._treeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterExpand);
        this._treeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseClick_1);
        this._treeView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseClick);
        this._treeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TreeBrowser_KeyDown);
        // 
        // timer1
        // 
        this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
        // 
        // TreeBrowser
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this._treeView);
        this.Name = "DynamicTreeBrowser";
        this.Size = new System.Drawing.Size(762, 483);
        this.ResumeLayout(false);

    }

    private System.Windows.Forms.TreeView _treeView;
    private System.Windows.Forms.Timer timer1;
}

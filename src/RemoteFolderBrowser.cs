/*
 * Modal dialog for picking a directory on a remote host from a tree view. Nodes load lazily: an
 * unloaded node holds one placeholder child with empty text. Expanding it runs ls through the
 * AsyncCommandDelegate and turns the directory entries it returns into child nodes. A listing that
 * finishes within 300 ms is handled inline; otherwise the progress panel is shown and a timer
 * polls PendingCommand until it ends or is cancelled. NodeBeingLoaded and PendingCommand describe
 * the one load in progress and are shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class RemoteFolderBrowser : BaseForm2
{
	public class BrowseOptions
	{
		public bool RelativeChecked;
	}

	protected readonly bool UsesFlagListing;
	private AsyncCommandDelegate system;

	protected IPipeSession PendingCommand;

	protected string InitialFolder;

	protected TreeNode NodeBeingLoaded;

	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.TreeView tvDirectories;

	private System.Windows.Forms.ImageList ilFolderIcons;

	private System.Windows.Forms.Button bCancel;

	private System.Windows.Forms.Button bOK;

	private ProgressPanel iwcProgress;

	private System.Windows.Forms.Timer timer;

	private System.Windows.Forms.Label lblErrorInfo;

	private System.Windows.Forms.TextBox txtFolder;

	private System.Windows.Forms.Label lblFolder;

	private System.Windows.Forms.CheckBox cbRelative;

	public string SelectedFolder => txtFolder.Text;

	protected string SelectedPath
	{
		get
		{
			if (tvDirectories.SelectedNode == null)
			{
				return null;
			}
			// FullPath joins node texts with "/", and the root's text is itself "/", so "usr"
			// under the root gives "//usr" and Substring(1) yields "/usr"; the root alone yields
			// "".
			return tvDirectories.SelectedNode.FullPath.Substring(1);
		}
	}

	private RemoteFolderBrowser(bool isPowerShell)
	{
		InitializeComponent();
		UsesFlagListing = isPowerShell;
	}

	public static string SelectFolder(AsyncCommandDelegate system, bool isPowerShell, string initialPath = null, string deviceOwner = null, BrowseOptions options = null)
	{
		if (string.IsNullOrEmpty(initialPath))
		{
			// An empty starting path is replaced by the remote working directory.
			initialPath = RemoteFileDialog.GetRemoteWorkingDirectory(system);
		}
		RemoteFolderBrowser remoteFolderBrowser = new RemoteFolderBrowser(isPowerShell)
		{
			system = system,
			InitialFolder = initialPath,
			Text = "Select a Folder on " + (deviceOwner ?? "remote host")
		};
		if (options != null)
		{
			remoteFolderBrowser.cbRelative.Visible = true;
			remoteFolderBrowser.cbRelative.Checked = options.RelativeChecked;
		}
		else
		{
			remoteFolderBrowser.cbRelative.Visible = false;
		}
		// Cancel returns null, and RelativeChecked is written back only on OK.
		if (remoteFolderBrowser.ShowModal() != DialogResult.OK)
		{
			return null;
		}
		if (options != null)
		{
			options.RelativeChecked = remoteFolderBrowser.cbRelative.Checked;
		}
		return remoteFolderBrowser.SelectedFolder;
	}

	protected void ShowProgress()
	{
		if (!iwcProgress.Visible)
		{
			iwcProgress.Visible = true;
			// The tree shrinks by the panel height plus its top margin; HideProgress adds the same
			// amount back, and the Visible checks keep the two balanced.
			tvDirectories.Height -= iwcProgress.Height + iwcProgress.Margin.Top;
			tvDirectories.Enabled = (bOK.Enabled = (bCancel.Enabled = false));
		}
	}

	protected void HideProgress()
	{
		if (iwcProgress.Visible)
		{
			iwcProgress.Visible = false;
			tvDirectories.Height += iwcProgress.Height + iwcProgress.Margin.Top;
			tvDirectories.Enabled = (bOK.Enabled = (bCancel.Enabled = true));
		}
	}

	protected void LoadRoot(bool doExpand = false)
	{
		TreeNode treeNode = tvDirectories.Nodes.Add("/", "/", 0);
		// The placeholder child makes the root expandable and marks it as not yet loaded.
		treeNode.Nodes.Add("", "");
		treeNode.Expand();
		LoadChildren(treeNode, forceRefresh: true);
	}

	protected void LoadChildren(TreeNode node, bool forceRefresh = false)
	{
		// Only a node whose sole child is the placeholder is loaded; a node already filled is left
		// alone.
		if (node == null || system == null || node.Nodes.Count != 1 || !(node.Nodes[0].Text == ""))
		{
			return;
		}
		if (forceRefresh)
		{
			node.Nodes.Clear();
		}
		string text = node.FullPath;
		// Normalises the tree path: "//usr" becomes "/usr" and the root's "/" stays "/".
		text = "/" + text.TrimStart('/');
		NodeBeingLoaded = node;
		try
		{
			IPipeSession asyncHandle = null;
			string commandLine = "-1pLA";
			if (UsesFlagListing)
			{
				commandLine = "-F";
			}
			string quotedPath = "\"" + text + "\"";
			if (!UsesFlagListing)
			{
				// Any single quote is closed, escaped and reopened, so it's becomes 'it'\''s'.
				quotedPath = "'" + text.Replace("'", "'\\''") + "'";
			}
			system.Invoke("ls", commandLine + " " + quotedPath, ref asyncHandle);
			if (asyncHandle == null)
			{
				return;
			}
			// A short blocking wait; a command that finishes in time is handled and disposed here
			// without the timer.
			if (asyncHandle.WaitForExit(300))
			{
				using (asyncHandle)
				{
					// A non-zero exit still counts as success when any stdout lines came back.
					if (asyncHandle.ExitCode == 0 || (asyncHandle.Lines != null && asyncHandle.Lines.Count != 0))
					{
						if (UsesFlagListing && asyncHandle.Lines != null && asyncHandle.Lines.Count != 0 && asyncHandle.Lines[0].StartsWith("opendir failed"))
						{
							ShowListing(asyncHandle.Lines, asyncHandle.ErrorOutput);
							throw new Exception(asyncHandle.Lines[0]);
						}
						timer.Enabled = false;
						ShowListing(asyncHandle.Lines, asyncHandle.ErrorOutput);
						NodeBeingLoaded = null;
						PendingCommand = null;
					}
					else
					{
						timer.Enabled = false;
						string errorOutput = asyncHandle.ErrorOutput;
						if (string.IsNullOrEmpty(errorOutput))
						{
							MessageBox.Show("'ls -1' failed with code: " + asyncHandle.ExitCode.ToString() + ". Non-existent directory?", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						else
						{
							MessageBox.Show(errorOutput, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						PendingCommand = null;
						NodeBeingLoaded = null;
					}
					return;
				}
			}
			ShowProgress();
			// A slow command is kept undisposed so checkTimer_Tick can poll it.
			PendingCommand = asyncHandle;
			timer.Enabled = true;
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			HideProgress();
			PendingCommand = null;
			timer.Enabled = false;
			NodeBeingLoaded = null;
		}
	}

	private void checkTimer_Tick(object sender, EventArgs e)
	{
		if (PendingCommand == null)
		{
			timer.Enabled = false;
			NodeBeingLoaded = null;
			HideProgress();
			return;
		}
		// A zero timeout polls without blocking the UI thread.
		if (PendingCommand.WaitForExit(0))
		{
			HideProgress();
			if (PendingCommand.ExitCode == 0 || (PendingCommand.Lines != null && PendingCommand.Lines.Count != 0))
			{
				timer.Enabled = false;
				ShowListing(PendingCommand.Lines, PendingCommand.ErrorOutput);
				NodeBeingLoaded = null;
			}
			else
			{
				timer.Enabled = false;
				MessageBox.Show("Command returned with code: " + PendingCommand.ExitCode, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				NodeBeingLoaded = null;
			}
			// The handle is disposed after either outcome, and then cleared so later ticks stop
			// the timer.
			PendingCommand.Dispose();
			PendingCommand = null;
		}
	}

	protected void ShowListing(List<string> lines, string errorMessage)
	{
		if (NodeBeingLoaded == null)
		{
			return;
		}
		// The placeholder is removed only if it is still present, so entries added earlier are not
		// wiped.
		if (NodeBeingLoaded.Nodes.Count == 1 && NodeBeingLoaded.Nodes[0].Text == "")
		{
			NodeBeingLoaded.Nodes.Clear();
		}
		if (string.IsNullOrEmpty(errorMessage))
		{
			lblErrorInfo.Visible = false;
		}
		else
		{
			lblErrorInfo.Visible = true;
			lblErrorInfo.Text = errorMessage;
		}
		if (lines == null)
		{
			return;
		}
		if (UsesFlagListing)
		{
			lines = RemoteFileDialog.SortListing(lines, true);
		}
		foreach (string line in lines)
		{
			if (UsesFlagListing)
			{
				// Flag listing marks directories with a "d " prefix: "d src" gives a node "src".
				// Each new child gets its own placeholder.
				if (line.StartsWith("d "))
				{
					TreeNode child = NodeBeingLoaded.Nodes.Add(line.Substring(2, line.Length - 2), line.Substring(2, line.Length - 2));
					child.Nodes.Add("", "");
				}
			}
			else if (line.EndsWith("/"))
			{
				// With -p, directories end in "/": "src/" gives a node "src".
				TreeNode child = NodeBeingLoaded.Nodes.Add(line.Substring(0, line.Length - 1), line.Substring(0, line.Length - 1));
				child.Nodes.Add("", "");
			}
		}
	}

	protected void NavigateTo(string path)
	{
		if (system == null)
		{
			return;
		}
		if (tvDirectories.Nodes.Count < 1)
		{
			LoadRoot();
		}
		// "/usr/lib" splits into "", "usr" and "lib"; the empty segments from a leading or doubled
		// slash are skipped.
		string[] array = path.Split('/');
		TreeNodeCollection treeNodeCollection = tvDirectories.Nodes[0].Nodes;
		foreach (string text in array)
		{
			if (!(text == ""))
			{
				int index = treeNodeCollection.IndexOfKey(text);
				// Lookup sees only children already loaded, so the walk also ends here when the
				// parent's listing went to the timer. txtFolder is then left unchanged.
				if (index < 0)
				{
					return;
				}
				treeNodeCollection[index].Expand();
				tvDirectories.SelectedNode = treeNodeCollection[index];
				LoadChildren(treeNodeCollection[index]);
				treeNodeCollection = treeNodeCollection[index].Nodes;
			}
		}
		txtFolder.Text = path;
	}

	private void RemoteFolderBrowserForm_Load(object sender, EventArgs e)
	{
		LoadRoot();
		if (InitialFolder != null && InitialFolder != "")
		{
			NavigateTo(InitialFolder);
		}
	}

	private void tvDirectories_BeforeExpand(object sender, TreeViewCancelEventArgs e)
	{
		LoadChildren(e.Node);
	}

	private void iwcProgress_CancelClicked(object sender, EventArgs e)
	{
		// Cancelling disposes the pending handle and clears the load state, so a late listing is
		// not attached to the node.
		HideProgress();
		timer.Enabled = false;
		if (PendingCommand != null)
		{
			PendingCommand.Dispose();
		}
		PendingCommand = null;
		NodeBeingLoaded = null;
	}

	private bool TimerEnabled
	{
		set
		{
			timer.Enabled = value;
		}
	}

	private void txtFolder_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Return)
		{
			NavigateTo(txtFolder.Text);
		}
	}

	private void tvDirectories_AfterSelect(object sender, TreeViewEventArgs e)
	{
		// Keeps the text box in step with the tree selection; selecting the root gives an empty
		// string.
		txtFolder.Text = SelectedPath;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "ilFolderIcons")]
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteFolderBrowser));
		this.ilFolderIcons = new System.Windows.Forms.ImageList(this.components);
		this.bOK = new System.Windows.Forms.Button();
		this.bCancel = new System.Windows.Forms.Button();
		this.tvDirectories = new System.Windows.Forms.TreeView();
		this.timer = new System.Windows.Forms.Timer(this.components);
		this.lblErrorInfo = new System.Windows.Forms.Label();
		this.txtFolder = new System.Windows.Forms.TextBox();
		this.lblFolder = new System.Windows.Forms.Label();
		this.iwcProgress = new ProgressPanel();
		this.cbRelative = new System.Windows.Forms.CheckBox();
		base.SuspendLayout();
		this.ilFolderIcons.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("ilFolderIcons.ImageStream");
		this.ilFolderIcons.TransparentColor = System.Drawing.Color.Transparent;
		this.ilFolderIcons.Images.SetKeyName(0, "FolderOpen_16x16_72.png");
		this.bOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
		this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.bOK.Location = new System.Drawing.Point(184, 273);
		this.bOK.Name = "bOK";
		this.bOK.Size = new System.Drawing.Size(75, 23);
		this.bOK.TabIndex = 100;
		this.bOK.Text = "OK";
		this.bOK.UseVisualStyleBackColor = true;
		this.bCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
		this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.bCancel.Location = new System.Drawing.Point(265, 273);
		this.bCancel.Name = "bCancel";
		this.bCancel.Size = new System.Drawing.Size(75, 23);
		this.bCancel.TabIndex = 101;
		this.bCancel.Text = "Cancel";
		this.bCancel.UseVisualStyleBackColor = true;
		this.tvDirectories.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
		this.tvDirectories.HideSelection = false;
		this.tvDirectories.ImageIndex = 0;
		this.tvDirectories.ImageList = this.ilFolderIcons;
		this.tvDirectories.Location = new System.Drawing.Point(13, 13);
		this.tvDirectories.Name = "tvDirectories";
		this.tvDirectories.PathSeparator = "/";
		this.tvDirectories.SelectedImageIndex = 0;
		this.tvDirectories.ShowRootLines = false;
		this.tvDirectories.Size = new System.Drawing.Size(327, 203);
		this.tvDirectories.TabIndex = 0;
		this.tvDirectories.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(tvDirectories_BeforeExpand);
		this.tvDirectories.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(tvDirectories_AfterSelect);
		this.timer.Tick += new System.EventHandler(checkTimer_Tick);
		this.lblErrorInfo.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
		this.lblErrorInfo.ForeColor = System.Drawing.Color.Red;
		this.lblErrorInfo.Location = new System.Drawing.Point(12, 270);
		this.lblErrorInfo.Name = "lblErrorInfo";
		this.lblErrorInfo.Size = new System.Drawing.Size(166, 28);
		this.lblErrorInfo.TabIndex = 8;
		this.lblErrorInfo.Text = "Error information";
		this.lblErrorInfo.Visible = false;
		this.txtFolder.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
		this.txtFolder.Location = new System.Drawing.Point(57, 222);
		this.txtFolder.Name = "txtFolder";
		this.txtFolder.Size = new System.Drawing.Size(283, 20);
		this.txtFolder.TabIndex = 3;
		this.txtFolder.KeyDown += new System.Windows.Forms.KeyEventHandler(txtFolder_KeyDown);
		this.lblFolder.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
		this.lblFolder.AutoSize = true;
		this.lblFolder.Location = new System.Drawing.Point(12, 225);
		this.lblFolder.Name = "lblFolder";
		this.lblFolder.Size = new System.Drawing.Size(39, 13);
		this.lblFolder.TabIndex = 10;
		this.lblFolder.Text = "Folder:";
		this.iwcProgress.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
		this.iwcProgress.AnimateImage = true;
		this.iwcProgress.Caption = "Waiting to complete...";
		this.iwcProgress.Location = new System.Drawing.Point(13, 169);
		this.iwcProgress.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
		this.iwcProgress.MinimumSize = new System.Drawing.Size(300, 47);
		this.iwcProgress.Name = "iwcProgress";
		this.iwcProgress.Size = new System.Drawing.Size(327, 47);
		this.iwcProgress.TabIndex = 2;
		this.iwcProgress.Visible = false;
		this.iwcProgress.CancelClicked += new System.EventHandler(iwcProgress_CancelClicked);
		this.cbRelative.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
		this.cbRelative.AutoSize = true;
		this.cbRelative.Location = new System.Drawing.Point(13, 248);
		this.cbRelative.Name = "cbRelative";
		this.cbRelative.Size = new System.Drawing.Size(185, 17);
		this.cbRelative.TabIndex = 102;
		this.cbRelative.Text = "Save relatively to project directory";
		this.cbRelative.UseVisualStyleBackColor = true;
		base.CancelButton = this.bCancel;
		base.ClientSize = new System.Drawing.Size(352, 308);
		base.Controls.Add(this.cbRelative);
		base.Controls.Add(this.lblFolder);
		base.Controls.Add(this.txtFolder);
		base.Controls.Add(this.lblErrorInfo);
		base.Controls.Add(this.iwcProgress);
		base.Controls.Add(this.bOK);
		base.Controls.Add(this.bCancel);
		base.Controls.Add(this.tvDirectories);
		base.MinimumSize = new System.Drawing.Size(368, 160);
		base.Name = "RemoteFolderBrowserForm";
		base.ShowIcon = false;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Browse For Folder";
		base.Load += new System.EventHandler(RemoteFolderBrowserForm_Load);
		base.ResumeLayout(performLayout: false);
		base.PerformLayout();
	}
}

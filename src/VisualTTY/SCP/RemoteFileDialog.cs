/*
 * Runs a modal Windows Forms dialog that browses a remote file system by sending ls and pwd
 * through an AsyncCommandDelegate, and returns the path the user picks. ShowBrowseDialog works out
 * a start directory and builds the form, and the form's Load event calls Navigate to list it. If
 * ls finishes within 300 ms, the list is filled at once. Otherwise the session is kept in
 * _CommandExecution and a timer polls it, while a progress panel disables the controls.
 * PopulateList then moves RequestedDirectory into CurrentDirectory, puts directories first, and
 * picks an icon for each entry. A small tab control at the end ignores Ctrl+Tab key presses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

public partial class RemoteFileDialog : BaseForm2
{
  // Don't forget to update ajust sizes on WinForm properties when modifying the controls!

  AsyncCommandDelegate         _Connection;

  /// <summary>
  /// When true, Navigate runs ls with -F only, and SortListing and PopulateList read each line as a
  /// type tag, a space and a name (such as "d " or "l- ") instead of a name with a type suffix at
  /// the end.
  /// </summary>
  protected bool LongListing = false;

  /// <summary>
  /// Directory that Navigate lists when called with no argument; set by ShowBrowseDialog or by the
  /// SelectedPath setter.
  /// </summary>
  protected string             StartDirectory;
  /// <summary>
  /// Name to select after the next listing is shown; PopulateList clears it after one use.
  /// </summary>
  protected string             PendingFocusName;
  /// <summary>
  /// Directory now shown in the list. It is assigned only in PopulateList, so it keeps the previous
  /// directory while an ls is running or after one fails.
  /// </summary>
  protected string             CurrentDirectory;
  /// <summary>
  /// Absolute path of the listing in progress; reset to null on completion, failure or cancel.
  /// </summary>
  protected string             RequestedDirectory;

  /// <summary>
  /// Slow ls session that the timer polls; null when no listing is outstanding.
  /// </summary>
  IPipeSession                 _CommandExecution;

  /// <summary>
  /// Path accepted from the file name box; when set, it takes precedence over the list selection in
  /// SelectedPath.
  /// </summary>
  protected string                   ChosenPath;
  protected BrowseMode               CurrentMode;

  private enum EntryKind
  {
    /// <summary>
    /// Each value is also an index into ilFileSmallIcons, whose four images are keyed in this same
    /// order.
    /// </summary>
    Folder2 = 0,
    File = 1,
    Executable = 2,
    Link = 3,
  }

  public enum BrowseMode
  {
    Open = 0,
    Save = 1,
  }

  #region - Public Methods and Properties -

  public string SelectedPath
  {
    get 
    {
      if (ChosenPath != null)
      {
        // This is a remote file name for sure.
        if (!ChosenPath.StartsWith("/"))
        {
          // A relative typed name is joined to the shown directory with its trailing slashes
          // trimmed, e.g. "/home/u/" and "a.txt" give "/home/u/a.txt".
          return CurrentDirectory.TrimEnd(new char[]{'/'}) + "/" + ChosenPath;
        }

        return ChosenPath;
      }
      else
      {
        if (lvFiles.SelectedItems == null || lvFiles.SelectedItems.Count == 0)
          return null;      

        // At the root, this avoids producing "//name".
        if (CurrentDirectory == "/")
          return "/" + lvFiles.SelectedItems[0].Text;
        else
          return CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;
      }
    }
    // Only records StartDirectory and PendingFocusName and does not list anything itself, so it
    // takes effect at the next Navigate called without an argument, such as on Load.
    set 
    {
      if (value == null)
        return;

      string dirName = SlashPath.GetDirectory(value);
      if (dirName == null)
        return;

      StartDirectory = dirName;
      
      string filenameOnly = SlashPath.GetFileName(value);
      if (filenameOnly == null)
        return;

      PendingFocusName = filenameOnly;
    }
  }

  [DefaultValue(BrowseMode.Open)]
  public BrowseMode Mode
  {
    get { return CurrentMode; }
    set 
    { 
      // In Save mode, tbFileName_Proc also accepts a typed name that does not exist remotely.
      CurrentMode = value;
      if (CurrentMode == BrowseMode.Save)
      {
        btnOpen.Text = "&Save";
      }
      else
      {
        btnOpen.Text = "&Open";
      }
    }
  }
  #endregion - Public Methods and Properties -

  /// <summary>
  /// Only ShowBrowseDialog creates instances.
  /// </summary>
  private RemoteFileDialog(AsyncCommandDelegate connection)
  {
    InitializeComponent();

    _Connection = connection;
    BaseForm2.SetToolStripRenderer(tsControls, true);
  }

  #region - Overridden event methods on form -
  protected override void OnShown(EventArgs e)
  {
    base.OnShown(e);
    lvFiles.Focus();
  }

  protected override void OnClosed(EventArgs e)
  {
    // Disposes a listing that is still running when the dialog closes.
    base.OnClosed(e);
    if (_CommandExecution != null)
      _CommandExecution.Dispose();
  }

  protected override bool ProcessDialogKey(Keys keyData)
  {
    // Returning false lets Enter reach the combo box's or list's own key handlers, which navigate,
    // instead of triggering the AcceptButton.
    if (keyData == Keys.Return)
    {
      if (this.ActiveControl == tscbDir.Control)
        return false;
      if (this.ActiveControl == lvFiles)
        return false;
    }
    return base.ProcessDialogKey(keyData);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }
  #endregion - Overridden event methods on form -

  #region - Overridable Methods-
  /// <summary>
  /// Runs pwd, waits up to 5000 ms, and returns the first output line; returns null on timeout or
  /// empty output.
  /// </summary>
  internal static string GetRemoteWorkingDirectory(AsyncCommandDelegate connection)
  {
    IPipeSession execution = null;
    connection.Invoke("pwd", "", ref execution);
    using (execution)
    {
      if (execution.WaitForExit(5000))
      {
        var output = execution.Lines;
        if (output != null && output.Count > 0)
          return output[0];
      }
    }
    return null;

  }
  #endregion - Overridable Methods-

  /// <summary>
  /// Start directory comes from the explicit argument first, then the directory part of
  /// initialPath, then the remote pwd. Returns null unless the dialog ends with OK.
  /// </summary>
  public static string ShowBrowseDialog(AsyncCommandDelegate connection, string initialPath = null, string startDirectory = null, string hostName = null, BrowseMode mode = BrowseMode.Open, bool longListing = false)
  {
    if (startDirectory == null && initialPath != null)
      startDirectory = SlashPath.GetDirectory(initialPath);

    if (string.IsNullOrEmpty(startDirectory))
      startDirectory = GetRemoteWorkingDirectory(connection);

    RemoteFileDialog dialog = new RemoteFileDialog(connection)
    {
      StartDirectory = startDirectory,
      Text = "Browse File System on " + (hostName ?? "Remote Host"),
      Mode = mode,
      PendingFocusName = SlashPath.GetFileName(initialPath),
      LongListing = longListing
    };

    if (dialog.ShowDialog() != DialogResult.OK)
      return null;

    return dialog.SelectedPath;
  }

  private static string QuoteForShell(string value)
  {
    // Wraps the value in single quotes and rewrites each embedded quote as close, escaped quote,
    // reopen, so it's becomes 'it'\''s'.
    return "'" + value.Replace("'", "'\\''") + "'";
  }

  // True if SCP is downloading or it is waiting for a file information.
  protected bool ShowProgress
  {
    set 
    {
      // The early return keeps repeated calls with the same value from shifting the controls
      // twice.
      if (iwcProgress.Visible == value)
        return;

      if (value)
      {
        iwcProgress.Visible = true;
        // Showing the panel shrinks the list and moves the file name row up by the panel height
        // plus its top margin; hiding reverses both moves.
        lvFiles.Height -= iwcProgress.Height + iwcProgress.Margin.Top;
        tbFileName.Location = new Point(tbFileName.Location.X, tbFileName.Location.Y - iwcProgress.Height - iwcProgress.Margin.Top);
        lFileName.Location = new Point(lFileName.Location.X, lFileName.Location.Y - iwcProgress.Height - iwcProgress.Margin.Top);
        lvFiles.Enabled =
          tbFileName.Enabled =
          btnOpen.Enabled =  
          btnCancel.Enabled = 
          tsControls.Enabled = false;
      }
      else
      {
        iwcProgress.Visible = false;
        lvFiles.Height += iwcProgress.Height + iwcProgress.Margin.Top;
        tbFileName.Location = new Point(tbFileName.Location.X, tbFileName.Location.Y + iwcProgress.Height + iwcProgress.Margin.Top);
        lFileName.Location = new Point(lFileName.Location.X, lFileName.Location.Y + iwcProgress.Height + iwcProgress.Margin.Top);
        lvFiles.Enabled = 
          tbFileName.Enabled = 
          btnOpen.Enabled = 
          btnCancel.Enabled = 
          tsControls.Enabled = true;
      }
    }
  }

  /// <summary>
  /// Relative paths are resolved under CurrentDirectory. -d lists the entry itself, -L follows
  /// links and -F appends "/" to directories, so IsDir comes from the single output line. Returns
  /// true only on exit code 0 with exactly one line.
  /// </summary>
  protected bool TryProbePath(string path, out bool IsDir)
  {
    IsDir = false;

    // Relative path
    if (!path.StartsWith("/"))
      path = CurrentDirectory + "/" + path;

    // Confirm it is a file
    IPipeSession execution = null;
    _Connection.Invoke("ls", string.Format("{0} {1}", "-1dLF", QuoteForShell(path)), ref execution);

    if (execution == null)
      return false;

    using (execution)
    {
      execution.WaitForExit(-1);
      if (execution.ExitCode != 0)
        return false;

      List<string> lines = execution.Lines;
      if (lines == null || lines.Count != 1)
        return false;

      IsDir = lines[0].EndsWith("/");

      return true;
    }
  }

  /// <summary>
  /// Stable partition: directories come first and each group keeps ls order, e.g.
  /// ["a.txt","b/","c"] becomes ["b/","a.txt","c"]. A short-form directory ends in "/"; a long-form
  /// one starts with "d " or "ld ".
  /// </summary>
  public static List<string> SortListing(List<string> lst, bool longlist = false)
  {
    List<string> dirs = new List<string>();
    List<string> files = new List<string>();

    foreach (string line in lst)
    {
      if (longlist)
      {
        if (line.StartsWith(@"d ") || line.StartsWith(@"ld "))
          // Dir
          dirs.Add(line);
        else
          files.Add(line);
      }
      else
      {
        if (line.EndsWith(@"/"))
          // Dir
          dirs.Add(line);
        else
          files.Add(line);
      }
    }

    // Add files
    dirs.AddRange(files);

    return dirs;
  }

  /// <summary>
  /// Adds the path, then each result of SlashPath.GetDirectory in turn, until a null or
  /// one-character path is reached, then adds "/".
  /// </summary>
  protected void FillDirectoryBox(string path)
  {
    tscbDir.Items.Clear();
    string textPath = path;
    while (path != null && path.Length > 1)
    {
      tscbDir.Items.Add(path);
      path = SlashPath.GetDirectory(path);
    }

    tscbDir.Items.Add("/");
    // Setting Text may raise SelectedIndexChanged; this one-shot flag stops that event from
    // starting another Navigate.
    IgnoreChangeTscbDir = true;
    tscbDir.Text = textPath;
  }

  protected void Navigate(string tryPath = null)
  {
    if (_Connection == null)
      return;

    // Normalize INPUT
    string normalized;
    if (tryPath == null)
    {
      if (StartDirectory == null)
        normalized = @"/";
      else
      normalized = StartDirectory == null ? "" : StartDirectory;
    }
    else
      normalized = tryPath;

    // A relative path is joined to CurrentDirectory, the last directory successfully shown.
    if (!normalized.StartsWith(@"/"))
      normalized = CurrentDirectory + @"/" + normalized;

    RequestedDirectory = normalized;

    try
    {
      // Start the command execution.
      IPipeSession execution = null;
      try
      {
        // -1 gives one name per line, -A adds dot files without . and .., -L follows links, and -F
        // adds the type suffix that PopulateList reads.
        string option = @"-1ALF"; 
        if( this.LongListing) option = @"-F";
        _Connection.Invoke("ls", string.Format("{0} {1}", option, QuoteForShell(normalized)), ref execution);
        if (execution == null)
        {
          return;
        }
      }
      catch
      {
        return;
      }

      // Show the result if the command exited so fast.
      if (execution.WaitForExit(300))
      {
        using (execution)
        {
          // A nonzero exit still counts as success if any lines came out; the error text is then
          // shown in lblErrorInfo.
          if (execution.ExitCode == 0 || execution.Lines != null && execution.Lines.Count > 0)
          {
            PopulateList(execution.Lines, execution.ErrorOutput);
          }
          else
          {
            tmCommandExecution.Enabled = false;

            string cmdErr = execution.ErrorOutput;
            if (string.IsNullOrEmpty(cmdErr))
              MessageBox.Show("'ls -1' failed with code: " + execution.ExitCode + ". Non-existent directory?", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
              MessageBox.Show(cmdErr, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            this._CommandExecution = null;
            this.RequestedDirectory = null;
            // If no directory has been shown yet, falls back to listing the root so the dialog is
            // not left empty.
            if (CurrentDirectory == null)
              Navigate("/");
          }
          return;
        }
      }

      // Show the result after asynchronous processing.
      this.ShowProgress = true;
      // A newer request replaces and disposes an older pending one, so only the latest listing
      // reaches the timer, matching the RequestedDirectory just set.
      if (_CommandExecution != null)
        _CommandExecution.Dispose();
      _CommandExecution = execution;   // may replace the execution being processed.
      tmCommandExecution.Enabled = true;

    }
    catch (Exception e)
    {
      MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      this.ShowProgress = false;
      this._CommandExecution = null;
      tmCommandExecution.Enabled = false;
      this.RequestedDirectory = null;
    }
  }

  private void tmCommandExecution_Tick(object sender, EventArgs e)
  {
    if (_CommandExecution == null)
    {
      tmCommandExecution.Enabled = false;
      this.RequestedDirectory = null;
      this.ShowProgress = false;
      return;
    }

    // Zero wait makes each tick a non-blocking poll.
    if (_CommandExecution.WaitForExit(0))
    {
      this.ShowProgress = false;	// Prior to directory showing to allow directory change on double-click
      if (_CommandExecution.ExitCode == 0 || _CommandExecution.Lines.Count != 0)
      {
        tmCommandExecution.Enabled = false;
        PopulateList(_CommandExecution.Lines, _CommandExecution.ErrorOutput);

        this.RequestedDirectory = null;
      }
      else
      {
        tmCommandExecution.Enabled = false;
        MessageBox.Show("Command returned with code: " + _CommandExecution.ExitCode, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        this.RequestedDirectory = null;
      }

      this._CommandExecution.Dispose();
      this._CommandExecution = null;
    }
  }

  protected void PopulateList(List<string> lst, string commandErrorMessage)
  {
    if (lst == null)
      lst = new List<string>();

    if (string.IsNullOrEmpty(commandErrorMessage))
    {
      lblErrorInfo.Visible = false;
    }
    else
    {
      lblErrorInfo.Visible = true;
      lblErrorInfo.Text = commandErrorMessage;
    }

    // The directory box and CurrentDirectory must take RequestedDirectory before items are added,
    // because later navigation joins item names to CurrentDirectory.
    this.FillDirectoryBox(RequestedDirectory);

    CurrentDirectory = RequestedDirectory;

    // Clear ListView and Start Updating
    lvFiles.Items.Clear();

    if (lst == null)
      return;

    lst = SortListing(lst, this.LongListing);

    // Type suffixes that ls -F appends in the short form; they are stripped from displayed names.
    char[] suffixes = new char[]{'/','*','@','|','='};

    // -:  regular
    // d:  directory
    // l:  symlink(-)/directory(d)
    // s:  socket
    Regex reSocket = new Regex("stat '(.*)' failed:.*");
    
    // Tracks the widest displayed name to size the single column, at least 100 plus 20 padding.
    Graphics g = Graphics.FromHwnd(this.Handle);
    int maxWidth = 100;

    foreach (string line in lst)
    {
      int imageIndex = (int)EntryKind.File;
      string filename = line;

      if (string.IsNullOrEmpty(line))
        continue;

      if (!this.LongListing)
      {
        // Only the final character picks the icon: "/" folder, "*" executable, "|", "@" or "=" the
        // Link icon; anything else keeps File.
        switch(line[line.Length - 1])
        {
          case '/':
            imageIndex = (int)EntryKind.Folder2;
            break;
          case '*':
            imageIndex = (int)EntryKind.Executable;
            break;
          case '|':
          case '@':
          case '=':
            imageIndex = (int)EntryKind.Link;
            break;
        }
        filename = line.TrimEnd(suffixes);
      }
      else
      {
        // Long form: the tag before the space picks the icon and is removed from the name, with
        // "ld " shown as a folder and "l- " or "l? " as files. Lines matching reSocket are dropped
        // entirely, and other unknown lines are shown unchanged with the File icon.
        switch(line[0])
        {
          case '-':
            if (!line.StartsWith("- "))
              break;
            filename = line.Substring(2);
            imageIndex = (int)EntryKind.File;
            break;
          case 'd':
            if (!line.StartsWith("d "))
              break;
            filename = line.Substring(2);
            imageIndex = (int)EntryKind.Folder2;
            break;
          case 'l':
            if (line.StartsWith("ld "))
            {
              filename = line.Substring(3);
              imageIndex = (int)EntryKind.Folder2;
            }
            else if (line.StartsWith("l- "))
            {
              filename = line.Substring(3);
              imageIndex = (int)EntryKind.File;
            }
            else if (line.StartsWith("l? "))
            {
              filename = line.Substring(3);
              imageIndex = (int)EntryKind.File;
            }
            break;
          case 's':
            if (reSocket.Match(line).Success)
              continue;
            break;
          default:
            break;
        }
      }

      SizeF filenameWidth = g.MeasureString(filename, lvFiles.Font);
      int tempwidth = (int)filenameWidth.Width;
      maxWidth = Math.Max(maxWidth, tempwidth);
      lvFiles.Items.Add(filename, imageIndex);
    }


    // Otherwise only focus, not selection, goes to the first item.
    if (PendingFocusName != null)
    {
      SelectEntry(PendingFocusName);
      PendingFocusName = null;
    }
    else if (lvFiles.Items.Count > 0)
    {
      lvFiles.Items[0].Focused = true;
    }

    // Resize for the file name
    lvFiles.Columns[0].Width = maxWidth + 20;
  }

  /// <summary>
  /// Selects the first item whose text matches exactly, with case sensitivity, and scrolls it into
  /// view.
  /// </summary>
  protected void SelectEntry(string selection)
  {
    if (selection == null || lvFiles.Items.Count == 0)
      return;

    foreach (ListViewItem lvi in lvFiles.Items)
    {
      if (lvi.Text == selection)
      {
        lvi.Focused = true;
        lvi.Selected = true;
        lvFiles.EnsureVisible(lvi.Index);
        break;
      }
    }
  }

  private void RemoteFileDialog_Load(object sender, EventArgs e)
  {
    Navigate();
  }

  /// <summary>
  /// E.g. "/home/u": pos is 5, so it goes to "/home" and preselects "u". For "/home", pos is 0,
  /// which maps to "/".
  /// </summary>
  private void tspUp_Click(object sender, EventArgs e)
  {
    if (CurrentDirectory == null || CurrentDirectory.Length <= 1)
      return;

    int pos = CurrentDirectory.LastIndexOf('/');

    string dirName = CurrentDirectory.Substring(0, pos);  // Retreat to a dir
    dirName = dirName.TrimEnd(new char[]{'/'});

    if (pos == 0) // pos == 0 means the path-separator is in front of the name, such as "/home".
      dirName = "/";

    // Request to select the sub-dir after moved updir
    PendingFocusName = CurrentDirectory.Substring(pos + 1);
    Navigate(dirName);
  }

  private void lvFiles_DoubleClick(object sender, EventArgs e)
  {
    if ((lvFiles.SelectedItems != null && lvFiles.SelectedItems.Count == 1) && lvFiles.SelectedItems[0].ImageIndex == (int)EntryKind.Folder2)
    {
      // Under current directory
      if (CurrentDirectory == null)
        return;

      // Change the current dir
      string inputDir = CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;

      // At the root, the join yields "//name"; dropping one character leaves "/name".
      if (CurrentDirectory == "/")
        inputDir = inputDir.Substring(1);

      inputDir = inputDir.TrimEnd(new char[]{'/'});

      // ls command
      Navigate(inputDir);
    }
    else
    {
      // Non-folders go through the same accept path as the Open button.
      tbFileName_Enter(sender, e);
    }
  }

  private void lvFiles_SelectedIndexChanged(object sender, EventArgs e)
  {
    // Folder selections are not copied into the file name box, so the box only ever receives file
    // names from the list.
    if (lvFiles.SelectedItems.Count != 1 || lvFiles.SelectedItems[0].ImageIndex == (int)EntryKind.Folder2)
      return;

    tbFileName.Text = lvFiles.SelectedItems[0].Text;
  }

  private void lvFiles_KeyPress(object sender, KeyPressEventArgs e)
  {
    // Enter behaves like a double-click, and Backspace goes up one directory.
    if (e.KeyChar == '\r')
    {
      lvFiles_DoubleClick(sender, e);
      return;
    }

    if (e.KeyChar == '\b')
      tspUp_Click(sender, e);
  }

  /// <summary>
  /// Also the Click handler of btnOpen. With an empty box, a selected non-folder closes the dialog
  /// with OK, and SelectedPath then reads the list selection because ChosenPath is still null.
  /// </summary>
  private void tbFileName_Enter(object sender, EventArgs e)
  {
    // if there is an entered text, it is wrong to select the file on which the cursor is without entering
    if (tbFileName.Text != "")
    {
      tbFileName_Proc();
      return;
    }

    if (lvFiles.SelectedItems == null || lvFiles.SelectedItems.Count == 0)
      return;

    if (lvFiles.SelectedItems[0].ImageIndex != (int)EntryKind.Folder2)
    {
      this.DialogResult = DialogResult.OK;
    }
    else
    {
      // Under current directory
      string inputDir = CurrentDirectory + "/" + lvFiles.SelectedItems[0].Text;
      // ls command
      Navigate(inputDir);
    }
  }

  /// <summary>
  /// Returns false only when the path does not exist in Open mode, which the Enter key handler
  /// reports as an error. A directory is opened in the list, and a file is accepted as ChosenPath.
  /// </summary>
  private bool tbFileName_Proc()
  {
    bool isDir;
    if (!TryProbePath(tbFileName.Text, out isDir))
    {
      if (this.CurrentMode == BrowseMode.Save)
      {
        // No check is applied to the file type, save a new file.
        ChosenPath = tbFileName.Text;
        this.DialogResult = DialogResult.OK;
        return true;
      }
      else
      {
        return false;
      }
    }

    if (isDir)
    {
      //* Got into the child directory
      Navigate(tbFileName.Text);	// Move to the directory in the field
      tbFileName.Text = "";			// Init the field
      // None keeps the modal dialog open after entering the directory.
      this.DialogResult = DialogResult.None;
    }
    else
    {
      ChosenPath = tbFileName.Text;
      this.DialogResult = DialogResult.OK;
    }

    return true;
  }

  private void tbFileName_KeyDown(object sender, KeyEventArgs e)
  {
    if (e.KeyCode != Keys.Return) // Enter -> Proc
      return;

    if (!tbFileName_Proc())
    {
      MessageBox.Show(tbFileName.Text + " does not exist", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  private void tscbDir_KeyDown(object sender, KeyEventArgs e)
  {
    if (e.KeyCode != Keys.Return)
      return;

    // Trailing slashes are removed from everything except the root "/".
    if (tscbDir.Text.Length > 1 && tscbDir.Text.EndsWith("/"))
      tscbDir.Text = tscbDir.Text.TrimEnd(new char[]{'/'});

    Navigate(tscbDir.Text);
    tscbDir.SelectionStart = tscbDir.Text.Length;
    tscbDir.SelectionLength = 0;
  }

  private void tscbDir_SelectedIndexChanged(object sender, EventArgs e)
  {
    // Skips the single change raised by FillDirectoryBox.
    if (IgnoreChangeTscbDir)
    {
      IgnoreChangeTscbDir = false;
      return;
    }

    if (tscbDir.SelectedIndex < 0)
      return;

    Navigate(tscbDir.SelectedItem.ToString());
  }

  private void tsControls_Layout(object sender, LayoutEventArgs e)
  {
    // The combo box takes whatever width the other items and their margins leave, and never goes
    // below zero.
    int width = tsControls.DisplayRectangle.Width;
    foreach (ToolStripItem item in tsControls.Items)
    {
      if (item != tscbDir)
      {
        width -= item.Width;
        width -= item.Margin.Horizontal;
      }
    }

    tscbDir.Width = Math.Max(0, width - tscbDir.Margin.Horizontal);
  }

  private void RemoteFileDialog_Resize(object sender, EventArgs e)
  {
    // Reruns the toolbar layout so the combo box stretches with the form.
    tsControls.PerformLayout();
  }

  private void iwcProgress_Cancel(object sender, EventArgs e)
  {
    // Stops polling and drops the pending session; the list stays on the previous directory.
    tmCommandExecution.Enabled = false;
    this.ShowProgress = false;
    this.RequestedDirectory = null;
    this._CommandExecution = null;
  }

  #region - Form components -
  private System.ComponentModel.IContainer components;
  private ToolStrip tsControls;
  private ImageList ilFileSmallIcons;
  private ToolStripComboBox tscbDir;
  private ToolStripButton tspUp;
  private Button btnOpen;
  private Button btnCancel;
  private TextBox tbFileName;
  private Label lFileName;
  private ColumnHeader chName;
  private Timer tmCommandExecution;
  private ProgressPanel iwcProgress;
  private bool IgnoreChangeTscbDir;
  private FileListView lvFiles;
  private Label lblErrorInfo;
  /// <summary>
  /// Designer setup. The image keys are added in EntryKind order. btnOpen has DialogResult None, so
  /// it closes the dialog only when its handler sets a result, while btnCancel closes with Cancel.
  /// Load and Resize start the first listing and the toolbar layout.
  /// </summary>
  private void InitializeComponent()
  {
    this.components = new System.ComponentModel.Container();
    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteFileDialog));
    this.ilFileSmallIcons = new System.Windows.Forms.ImageList(this.components);
    this.tsControls = new System.Windows.Forms.ToolStrip();
    this.tscbDir = new System.Windows.Forms.ToolStripComboBox();
    this.tspUp = new System.Windows.Forms.ToolStripButton();
    this.btnOpen = new System.Windows.Forms.Button();
    this.btnCancel = new System.Windows.Forms.Button();
    this.tbFileName = new System.Windows.Forms.TextBox();
    this.lFileName = new System.Windows.Forms.Label();
    this.tmCommandExecution = new System.Windows.Forms.Timer(this.components);
    this.iwcProgress = new ProgressPanel();
    this.lvFiles = new FileListView();
    this.chName = new System.Windows.Forms.ColumnHeader();
    this.lblErrorInfo = new System.Windows.Forms.Label();
    this.tsControls.SuspendLayout();
    this.SuspendLayout();
    // 
    // ilFileSmallIcons
    // 
    this.ilFileSmallIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilFileSmallIcons.ImageStream")));
    this.ilFileSmallIcons.TransparentColor = System.Drawing.Color.Transparent;
    this.ilFileSmallIcons.Images.SetKeyName(0, "FolderOpen_16x16_72.png");
    this.ilFileSmallIcons.Images.SetKeyName(1, "DocumentHS.png");
    this.ilFileSmallIcons.Images.SetKeyName(2, "Generic_Application.ico");
    this.ilFileSmallIcons.Images.SetKeyName(3, "gear16.png");
    // 
    // tsControls
    // 
    this.tsControls.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
    this.tsControls.AutoSize = false;
    this.tsControls.Dock = System.Windows.Forms.DockStyle.None;
    this.tsControls.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
    this.tsControls.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tscbDir,
            this.tspUp});
    this.tsControls.Location = new System.Drawing.Point(12, 9);
    this.tsControls.Name = "tsControls";
    this.tsControls.Size = new System.Drawing.Size(460, 25);
    this.tsControls.TabIndex = 1;
    this.tsControls.TabStop = true;
    this.tsControls.Text = "toolStrip1";
    this.tsControls.Layout += new System.Windows.Forms.LayoutEventHandler(this.tsControls_Layout);
    // 
    // tscbDir
    // 
    this.tscbDir.AutoSize = false;
    this.tscbDir.DropDownWidth = 121;
    this.tscbDir.Name = "tscbDir";
    this.tscbDir.Size = new System.Drawing.Size(121, 23);
    this.tscbDir.SelectedIndexChanged += new System.EventHandler(this.tscbDir_SelectedIndexChanged);
    this.tscbDir.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tscbDir_KeyDown);
    // 
    // tspUp
    // 
    this.tspUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
    this.tspUp.Image = ((System.Drawing.Image)(resources.GetObject("tspUp.Image")));
    this.tspUp.ImageTransparentColor = System.Drawing.Color.Magenta;
    this.tspUp.Name = "tspUp";
    this.tspUp.Size = new System.Drawing.Size(23, 22);
    this.tspUp.Text = "Up";
    this.tspUp.Click += new System.EventHandler(this.tspUp_Click);
    // 
    // btnOpen
    // 
    this.btnOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
    this.btnOpen.DialogResult = System.Windows.Forms.DialogResult.None;
    this.btnOpen.Location = new System.Drawing.Point(316, 227);
    this.btnOpen.Name = "btnOpen";
    this.btnOpen.Size = new System.Drawing.Size(75, 23);
    this.btnOpen.TabIndex = 4;
    this.btnOpen.Text = "&Open";
    this.btnOpen.UseVisualStyleBackColor = true;
    this.btnOpen.Click += new System.EventHandler(this.tbFileName_Enter);
    // 
    // btnCancel
    // 
    this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
    this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
    this.btnCancel.Location = new System.Drawing.Point(397, 227);
    this.btnCancel.Name = "btnCancel";
    this.btnCancel.Size = new System.Drawing.Size(75, 23);
    this.btnCancel.TabIndex = 5;
    this.btnCancel.Text = "Cancel";
    this.btnCancel.UseVisualStyleBackColor = true;
    // 
    // tbFileName
    // 
    this.tbFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.tbFileName.Location = new System.Drawing.Point(70, 201);
    this.tbFileName.Name = "tbFileName";
    this.tbFileName.Size = new System.Drawing.Size(402, 20);
    this.tbFileName.TabIndex = 5;
    this.tbFileName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbFileName_KeyDown);
    // 
    // lFileName
    // 
    this.lFileName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
    this.lFileName.AutoSize = true;
    this.lFileName.Location = new System.Drawing.Point(9, 204);
    this.lFileName.Name = "lFileName";
    this.lFileName.Size = new System.Drawing.Size(55, 13);
    this.lFileName.TabIndex = 6;
    this.lFileName.Text = "File name:";
    // 
    // tmCommandExecution
    // 
    this.tmCommandExecution.Tick += new System.EventHandler(this.tmCommandExecution_Tick);
    // 
    // iwcProgress
    // 
    this.iwcProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.iwcProgress.IndicatorVisible = true;
    this.iwcProgress.Label = "Waiting to complete...";
    this.iwcProgress.Location = new System.Drawing.Point(12, 174);
    this.iwcProgress.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
    this.iwcProgress.MinimumSize = new System.Drawing.Size(300, 47);
    this.iwcProgress.Name = "iwcProgress";
    this.iwcProgress.Size = new System.Drawing.Size(460, 47);
    this.iwcProgress.TabIndex = 3;
    this.iwcProgress.Visible = false;
    this.iwcProgress.Cancel += new System.EventHandler(this.iwcProgress_Cancel);
    // 
    // lvFiles
    // 
    this.lvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.lvFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName});
    this.lvFiles.GridLines = true;
    this.lvFiles.HideSelection = false;
    this.lvFiles.Location = new System.Drawing.Point(12, 37);
    this.lvFiles.MultiSelect = false;
    this.lvFiles.Name = "lvFiles";
    this.lvFiles.Size = new System.Drawing.Size(460, 158);
    this.lvFiles.SmallImageList = this.ilFileSmallIcons;
    this.lvFiles.TabIndex = 2;
    this.lvFiles.UseCompatibleStateImageBehavior = false;
    this.lvFiles.View = System.Windows.Forms.View.List;
    this.lvFiles.SelectedIndexChanged += new System.EventHandler(this.lvFiles_SelectedIndexChanged);
    this.lvFiles.DoubleClick += new System.EventHandler(this.lvFiles_DoubleClick);
    this.lvFiles.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.lvFiles_KeyPress);
    // 
    // chName
    // 
    this.chName.Text = "Name";
    this.chName.Width = 100;
    // 
    // lblErrorInfo
    // 
    this.lblErrorInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.lblErrorInfo.ForeColor = System.Drawing.Color.Red;
    this.lblErrorInfo.Location = new System.Drawing.Point(12, 227);
    this.lblErrorInfo.Name = "lblErrorInfo";
    this.lblErrorInfo.Size = new System.Drawing.Size(298, 28);
    this.lblErrorInfo.TabIndex = 7;
    this.lblErrorInfo.Text = "Error information";
    this.lblErrorInfo.Visible = false;
    // 
    // RemoteFileDialog
    // 
    this.AcceptButton = this.btnOpen;
    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
    this.CancelButton = this.btnCancel;
    this.ClientSize = new System.Drawing.Size(484, 262);
    this.Controls.Add(this.lblErrorInfo);
    this.Controls.Add(this.iwcProgress);
    this.Controls.Add(this.lFileName);
    this.Controls.Add(this.tbFileName);
    this.Controls.Add(this.btnCancel);
    this.Controls.Add(this.btnOpen);
    this.Controls.Add(this.tsControls);
    this.Controls.Add(this.lvFiles);
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.MinimumSize = new System.Drawing.Size(340, 218);
    this.Name = "RemoteOpenFileForm";
    this.ShowIcon = false;
    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
    this.Text = "Download a File with SCP";
    this.Load += new System.EventHandler(this.RemoteFileDialog_Load);
    this.Resize += new System.EventHandler(this.RemoteFileDialog_Resize);
    this.tsControls.ResumeLayout(false);
    this.tsControls.PerformLayout();
    this.ResumeLayout(false);
    this.PerformLayout();

  }
  #endregion    
}

/// <summary>
/// Returns before base handling for a Tab key down with Control held, so Ctrl+Tab is not processed
/// by the base TabControl; all other keys pass through.
/// </summary>
internal class NoCtrlTabTabControl : System.Windows.Forms.TabControl
{
  protected override void OnKeyDown(KeyEventArgs ke)
  {
    if (ke.KeyCode == Keys.Tab && (ke.KeyData & Keys.Control) != 0)
      return;
    base.OnKeyDown(ke);
  }
}

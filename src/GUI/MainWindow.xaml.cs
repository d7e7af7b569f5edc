/*
 * Code-behind for the main SSH client window. The constructor applies the dark theme, restores
 * saved window preferences and builds a MainWindowController that also serves as DataContext. It
 * registers the first session and opens the first terminal page, asking once through an intro
 * dialog whether to use the virtual terminal. Menu, search, transfer-panel and file-list handlers
 * mostly forward to the controller or to the clicked element's DataContext. Resizing is debounced
 * with a timer that keeps the controller's terminal-resize events suppressed until the size
 * settles. On close, preferences are exported and saved before the controller is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SmarTTY.GUI.Backend;
using VisualTTY;
using Application = System.Windows.Forms.Application;

namespace SmarTTY.GUI
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Built from the constructor arguments. It decides whether the virtual-terminal intro may
        /// appear and what the first terminal page runs.
        /// </summary>
        private readonly InitialCommand _InitialCommand;
        public readonly MainWindowController Controller;

        /// <summary>
        /// Remembered so that closing the popup can uncheck the same button that opened it. It also
        /// serves as the popup's placement target.
        /// </summary>
        private ToggleButton _LastActiveNewConnectionButton;

        /// <summary>
        /// Debounce timer that starts disabled. Every size change restarts it, so Tick fires only
        /// after 300 ms pass with no further resize.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _ResizeTimer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(300),
            IsEnabled = false
        };

        public MainWindow(SshConnection session, SSHConnectionSettings connectionSettings, string initialCommand = null, bool echoInitialCommand = false)
        {

            // Always dark at this point, and done before InitializeComponent so the styles the
            // XAML refers to are already merged when it loads.
            ApplyTheme(this, SmarTTYTheme.Dark, ref _ThemeDictionary);
            InitializeComponent();

            var prefs = GuiPreferencesStore.Current;
            // Any failure while applying stored window preferences is swallowed so a bad record
            // cannot stop the window from opening. A null store is skipped by the
            // null-conditional.
            try { prefs?.MainWindow.Apply(this); } catch { }

            _InitialCommand = new InitialCommand(initialCommand, echoInitialCommand);
            // The controller is also the DataContext, so XAML bindings resolve against it.
            DataContext = Controller = new MainWindowController(this);

            Controller.CloseNewConnectionPopup += () => NewConnectionPopup.IsOpen = false;
            Controller.OnLastSessionClosed += Close;
            // The returned connection is used below to open the first page.
            var conn = Controller.AddSession(session, connectionSettings, false);
            var vtMode = Controller.Settings.VirtualTerminal.DefaultMode;
            // The intro appears only with no initial command and no stored choice. If the dialog
            // returns null, vtMode stays NotSet and the else branch below opens a plain page. The
            // choice is persisted only when "remember" is checked.
            if (_InitialCommand.Command == null && vtMode == VirtualTerminalMode.NotSet)
            {
                var intro = new VirtualTerminalIntroWindow(Controller.Settings);
                var dlgres = intro.ShowDialog();
                if (dlgres != null) {
                    vtMode = dlgres.Value ? VirtualTerminalMode.Enabled : VirtualTerminalMode.Disabled;
                    if (intro.cbRemember.IsChecked == true)
                    {
                        Controller.Settings.VirtualTerminal.DefaultMode = vtMode;
                        Controller.Settings.Save();
                    }
                }
            }
            // The virtual-terminal page gets an empty command. With any initial command, for
            // example "ls", a plain page is used even if the mode is Enabled.
            if (_InitialCommand.Command == null && vtMode == VirtualTerminalMode.Enabled)
                conn.CreateNewTerminalPage(true, new InitialCommand());
            else
                conn.CreateNewTerminalPage(false, _InitialCommand);
            _ResizeTimer.Tick += _ResizeTimer_Tick;

        }

        /// <summary>
        /// The theme dictionary currently merged into this window. ApplyTheme receives it by ref so
        /// it can remove it before adding a replacement.
        /// </summary>
        internal ResourceDictionary _ThemeDictionary;

        private void _ResizeTimer_Tick(object sender, EventArgs e)
        {
            // Disabling the timer makes it fire once per burst of resizes and ends the
            // suppression.
            _ResizeTimer.IsEnabled = false;
            if (Controller != null)
                Controller.SuppressTerminalResizeEvents = false;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Stop followed by Start restarts the 300 ms interval. Suppression stays on while
            // sizes keep changing, so the terminal is not resized for every intermediate size.
            _ResizeTimer.Stop();
            _ResizeTimer.Start();
            if (Controller != null)
                Controller.SuppressTerminalResizeEvents = true;
        }

        /// <summary>
        /// Reloads the list on every opening. Clearing the selection lets the same entry be picked
        /// again and still raise SelectionChanged.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            _LastActiveNewConnectionButton = sender as ToggleButton;
            if (_LastActiveNewConnectionButton == null)
                return;
            Controller.LoadConnectionList();
            NewConnectionPopup.PlacementTarget = _LastActiveNewConnectionButton;
            lstConnections.SelectedItem = null;
            NewConnectionPopup.IsOpen = true;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            NewConnectionPopup.IsOpen = false;
        }

        /// <summary>
        /// Keeps the toggle state in line with the popup, whether it closed by clicking away or
        /// through the controller's CloseNewConnectionPopup event.
        /// </summary>
        private void NewConnectionPopup_Closed(object sender, EventArgs e)
        {
            if (_LastActiveNewConnectionButton != null)
                _LastActiveNewConnectionButton.IsChecked = false;
        }

        /// <summary>
        /// SelectionChanged also fires when the selection is cleared to null on opening. The
        /// pattern match skips that case.
        /// </summary>
        private void NewConnectionSelected(object sender, SelectionChangedEventArgs e)
        {
            var lst = sender as ListBox;
            if (lst?.SelectedItem is ConnectionSelectionWindow.IConnectionSettingsWrapper val)
                Controller.NewConnectionController.ConnectWithSettings(val);
        }

        /// <summary>
        /// Preferences are exported and saved only when a store exists. The controller is disposed
        /// in either case.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            var p = GuiPreferencesStore.Current;
            if (p != null)
            {
                Controller.ExportPreferences(p);
                p.MainWindow.Save(this);
                GuiPreferencesStore.Save();
            }
            Controller.Dispose();
        }

        private void NewTab_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no active session.
            Controller.ActiveSession?.CreateNewTerminalPage(false, new InitialCommand());
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.OpenFile(null);
        }

        private void SaveFile_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.SaveFile();
        }

        private void NewSession_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.NewSession();
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.CloseTab();
        }

        private void ReplayLog_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.ReplayLog();
        }

        private void MakeLog_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.MakeLog();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.Search();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.Copy();
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.Paste();
        }

        private void SCPTransfers_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.SCPTransfers();
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.CopyAll();
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.DownloadFile();
        }

        private void QuickDownload_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.QuickDownload(null);
        }

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.UploadFile();
        }

        private void DownloadDir_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.DownloadDir();
        }

        private void UploadDir_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.UploadDir();
        }

        private void PublicKey_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.SetupPublicKey();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.Settings();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            Controller.MenuCommandHandlers.About();
        }

        /// <summary>
        /// Searches upward. The search box's Return key uses Search(false), the same as the down
        /// button.
        /// </summary>
        private void SearchUp_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as TextSearcher)?.Search(true);
        }

        private void SearchDown_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as TextSearcher)?.Search(false);
        }

        /// <summary>
        /// Reacts only when the border becomes visible and a TextBox inside it already holds
        /// logical focus. Refocusing at ContextIdle runs after pending layout and input work, so
        /// focus is set once the border is actually shown.
        /// </summary>
        private void Border_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is Border brd && e.NewValue is bool vis && vis))
                return;
            if (!(FocusManager.GetFocusedElement(brd) is TextBox edit))
                return;
            edit.SelectAll();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FocusManager.SetFocusedElement(this, edit);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void CloseSearch_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as TextSearcher)?.Hide();
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                ((sender as FrameworkElement)?.DataContext as TextSearcher)?.Search(false);
            else if (e.Key == Key.Escape)
                ((sender as FrameworkElement)?.DataContext as TextSearcher)?.Hide();
        }

        /// <summary>
        /// Files dropped anywhere on the window are uploaded to the active session and ignored when
        /// there is none.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[]) e.Data.GetData(DataFormats.FileDrop);
                Controller.ActiveSession?.UploadFiles(files);
            }
        }

        /// <summary>
        /// Offers the copy cursor only for file drops. Everything else shows as not droppable.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Closes whatever ICloseableElement the clicked tab is bound to. Errors are shown in a
        /// message box.
        /// </summary>
        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((sender as FrameworkElement)?.DataContext as ICloseableElement)?.Close();
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        /// <summary>
        /// Loads the Dark or Light style from its pack URI. Any other enum value leaves Source
        /// unset, so an empty dictionary still replaces the old one. Through the ref parameter the
        /// caller's field always tracks the dictionary now merged.
        /// </summary>
        public static void ApplyTheme(Window wnd, SmarTTYTheme theme, ref ResourceDictionary themeDictionary)
        {
            var rd = new ResourceDictionary();
            switch (theme)
            {
                case SmarTTYTheme.Dark:
                    rd.Source = new Uri("pack://application:,,,/GUI/Styles/Dark/Style.xaml");
                    break;
                case SmarTTYTheme.Light:
                    rd.Source = new Uri("pack://application:,,,/GUI/Styles/Light/Style.xaml");
                    break;
            }
            if (themeDictionary != null)
                wnd.Resources.MergedDictionaries.Remove(themeDictionary);
            themeDictionary = rd;
            wnd.Resources.MergedDictionaries.Add(rd);
        }

        /// <summary>
        /// Last visible size of the transfer row and the file column, restored when the panel is
        /// shown again. Both start at 200.
        /// </summary>
        private GridLength? _SCPHeight = new GridLength(200);
        private GridLength? _FilesWidth = new GridLength(200);

        #region SCP panel

        /// <summary>
        /// On hide, the current height is stored and the row is collapsed to 0. On show, the stored
        /// height is put back.
        /// </summary>
        private void SCPVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool state && state)
            {
                if (_SCPHeight != null)
                    SCPRow.Height = _SCPHeight.Value;
            }
            else
            {
                _SCPHeight = SCPRow.Height;
                SCPRow.Height = new GridLength(0);
            }
        }

        /// <summary>
        /// Same scheme as the transfer row, applied to the file column's width.
        /// </summary>
        private void FilesVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool state && state)
            {
                if (_FilesWidth != null)
                    FilesColumn.Width = _FilesWidth.Value;
            }
            else
            {
                _FilesWidth = FilesColumn.Width;
                FilesColumn.Width = new GridLength(0);
            }

        }

        /// <summary>
        /// Cancels the single transfer the clicked element is bound to.
        /// </summary>
        private void CancelTransfer(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as SCPController.TransferObject)?.Cancel();
        }

        /// <summary>
        /// Delete cancels every selected transfer. ToArray takes a snapshot so the loop does not
        /// walk the live selection while cancellations change it.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Delete)
                    foreach (var item in (sender as ListView).SelectedItems.OfType<SCPController.TransferObject>().ToArray())
                        item.Cancel();
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        private void RemoveCompleted_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as SCPController)?.RemoveCompleted();
        }

        /// <summary>
        /// Runs the action on each selected transfer in selection order, or only on the first one
        /// when onlyFirst is set. An empty selection does nothing.
        /// </summary>
        private void RunForSelectedXfers(Action<SCPController.TransferObject> action, bool onlyFirst = false)
        {
            foreach (var item in TransferList.SelectedItems.OfType<SCPController.TransferObject>().ToArray())
            {
                action.Invoke(item);
                if (onlyFirst)
                    break;
            }
        }

        private void SelectedXfers_Cancel(object sender, RoutedEventArgs e)
        {
            RunForSelectedXfers((xf) => xf.Cancel());
        }

        private void SelectedXfers_Retry(object sender, RoutedEventArgs e)
        {
            RunForSelectedXfers((xf) => xf.Retry());
        }

        /// <summary>
        /// Opening files or folders and copying paths use just the first selected transfer.
        /// </summary>
        private void SelectedXfers_OpenLocal(object sender, RoutedEventArgs e)
        {
            RunForSelectedXfers((xf) => xf.OpenLocal(), true);
        }

        private void SelectedXfers_OpenFolder(object sender, RoutedEventArgs e)
        {
            RunForSelectedXfers((xf) => xf.OpenFolder(), true);
        }

        private void SelectedXfers_CopyLocalPath(object sender, RoutedEventArgs e)
        {
            RunForSelectedXfers((xf) => xf.CopyLocalPath(), true);
        }

        /// <summary>
        /// Ignores both arguments, so UpdateContextMenu can call it with nulls. The menu is hidden
        /// for an empty selection. Cancel shows if any selected transfer is queued or in progress,
        /// and Retry shows if any has failed.
        /// </summary>
        private void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sel = TransferList.SelectedItems.OfType<SCPController.TransferObject>().ToArray();
            if (sel.Length == 0)
            {
                xferMenu.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            xferMenu.Visibility = System.Windows.Visibility.Visible;
            cmdCancel.Visibility = sel.FirstOrDefault(c => c.Status == FileTransferManager.TransferStatus.InProgress || c.Status == FileTransferManager.TransferStatus.Queued) != null ? Visibility.Visible : Visibility.Collapsed;
            cmdRetry.Visibility = sel.FirstOrDefault(c => c.Status == FileTransferManager.TransferStatus.Failed) != null ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        /// <summary>
        /// Lets outside code refresh the transfer menu when statuses change without any change in
        /// selection.
        /// </summary>
        public void UpdateContextMenu()
        {
            TransferList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Open starts an editor tab at the default text position, and Download starts a quick
        /// download of that path. Other events are ignored.
        /// </summary>
        private void FileListControl_FileActionRequested(object sender, FileListControl.FileEventArgs e)
        {
            try
            {
                switch (e.Event)
                {
                    case FileListControl.FileEvent.Open:
                        Controller.MenuCommandHandlers.CreateNewEditorTab(
                            Controller.ActiveSession, e.FullPath, default(TextDocument.TextPosition));
                        break;
                    case FileListControl.FileEvent.Download:
                        Controller.MenuCommandHandlers.QuickDownload(e.FullPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        private void FileListControl_FocusRequested(object sender, EventArgs e)
        {
            if (sender is FileListControl fileList)
                FocusManager.SetFocusedElement(this, fileList);
        }

        /// <summary>
        /// Needs an active session. If the dialog is accepted with a command line, the command runs
        /// in the current tab when that tab is a SmartTerminal that accepts it. Otherwise a new
        /// terminal page runs it with echo.
        /// </summary>
        private void ManagePackages_Click(object sender, RoutedEventArgs e)
        {
            var s = Controller.ActiveSession;
            if (s == null)
                return;
            try
            {
                PackageManagerWindow wnd = new PackageManagerWindow(s)
                {
                    Owner = this
                };
                ApplyTheme(wnd, Controller.Settings.Theme, ref wnd._ThemeDictionary);
                if (wnd.ShowDialog() == true && wnd.CommandLine != null)
                {
                    var ed = s.ActiveTab.EditorControl as SmartTerminal;
                    if (ed == null || !ed.Execute(wnd.CommandLine))
                        s.CreateNewTerminalPage(false,
                            new InitialCommand(wnd.CommandLine, true));
                }
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        /// <summary>
        /// Applies only when the active tab holds a TerminalEmulator. Alt combinations and F10
        /// arrive in WPF as Key.System, with the real key in SystemKey.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (Controller.ActiveSession?.ActiveTab?.EditorControl is TerminalEmulator tty)
            {
                // F10 goes to the terminal instead of activating the window menu. It then also
                // passes the next check but maps to no character.
                if (e.Key == Key.System && e.SystemKey == Key.F10)
                {
                    e.Handled = true;
                    tty.SendKey(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.F10));
                }

                if (e.Key == Key.System && e.SystemKey != Key.LeftAlt && e.SystemKey != Key.LeftShift)
                {
                    char chrcode = '\0';
                    // For example, Alt+C gives C - A = 2, and 'a' + 2 gives 'c'. Alt+7 gives '7'.
                    // Letters are always sent in lowercase.
                    if (e.SystemKey >= Key.A && e.SystemKey <= Key.Z)
                    {
                        int chr = e.SystemKey - Key.A;
                        chrcode = (char)('a' + chr);
                    }
                    else if (e.SystemKey >= Key.D0 && e.SystemKey <= Key.D9)
                    {
                        int chr = e.SystemKey - Key.D0;
                        chrcode = (char)('0' + chr);
                    }

                    // The key is consumed only when the terminal accepts the letter. Otherwise
                    // base handling runs and menu access keys still work.
                    if (chrcode != '\0' && tty.SendAltLetter(chrcode))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            base.OnPreviewKeyDown(e);
        }
    }

    

}

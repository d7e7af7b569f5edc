/*
 * Runs the main terminal window. It keeps the ordered list of sessions and tracks which session
 * and tab are active. It builds terminal and editor controls and routes their keyboard, mouse,
 * resize and input events back into itself. It also exposes window state to bindings through
 * PropertyChanged: full-screen, minimalistic mode, header docking, menu visibility and save
 * commands. AllSessions starts with one wrapper that has no connection. Live sessions are inserted
 * before the first such pseudo page, so the live ones sit at indices 0 through FirstPseudoPage-1.
 * Menu commands live in MenuCommandHandlersImpl, and ToolStripImpl refreshes status text and sends
 * keepalives on a 250 ms timer. The constructor must create ToolStrip before applying stored
 * preferences, because the MinimalisticMode setter writes to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using SmarTTY.GUI;
using VisualTTY;

namespace SmarTTY.GUI.Backend
{
    /// <summary>
    /// Binding source for the main window; every bindable property raises PropertyChanged with its
    /// own name, except HideHeadersAnyway, which notifies HideHeaders instead.
    /// </summary>
    public class MainWindowController : INotifyPropertyChanged
    {
        /// <summary>
        /// The WPF window whose geometry, style, theme and focus this controller changes directly.
        /// </summary>
        private readonly MainWindow _Window;
        /// <summary>
        /// Copied from the window in the constructor; used to queue work such as index corrections
        /// and focus changes until the UI is idle.
        /// </summary>
        public readonly System.Windows.Threading.Dispatcher Dispatcher;
        /// <summary>
        /// One menu instance is assigned to every terminal from CreateNewTerminal, so its items act
        /// on the active session's active tab rather than on the control that was right-clicked.
        /// </summary>
        ContextMenuStrip _TerminalContextMenu;
        /// <summary>
        /// Last tab passed to OnActiveTabChanged; lets that method skip repeated reports and unhook
        /// LostFocus from the terminal that loses active status.
        /// </summary>
        ITabContext _ActiveTab;

        private GlobalSettings _Settings;
        
        /// <summary>
        /// Loaded once in the constructor, with defaults when loading yields null; other code
        /// changes it in place and calls Save, but nothing outside this class can replace the
        /// instance.
        /// </summary>
        public GlobalSettings Settings
        {
            get => _Settings;
            private set => _Settings = value;
        }

        public MenuCommandHandlersImpl MenuCommandHandlers { get; }

        /// <summary>
        /// Opens a suggestion entry: a directory gets a new terminal page on the active session for
        /// that path, and a file gets an editor tab. Errors go to a message box so they do not
        /// escape into the calling popup.
        /// </summary>
        public void HandleShortcut(VirtualTerminalPopupSummary.FileOrDirectoryInfo fdi)
        {
            try
            {
                if (fdi.IsDirectory)
                    ActiveSession?.CreateNewTerminalPage(true, default(InitialCommand), fdi.FullPath);
                else
                    MenuCommandHandlers.CreateNewEditorTab(ActiveSession, fdi.FullPath);
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        /// <summary>
        /// Copies the current full-screen and minimalistic flags into the caller's preferences
        /// object; no other preference field is written here.
        /// </summary>
        public void ExportPreferences(CommonGUIPreferences prefs)
        {
            RegistryKey key = OpenSettingsKey();

            prefs.FullScreen = FullScreenMode;
            prefs.Minimalistic = MinimalisticMode;
        }

        /// <summary>
        /// CreateSubKey opens the per-user key, creating it if missing; the caller receives the
        /// open key and is responsible for it.
        /// </summary>
        public static RegistryKey OpenSettingsKey()
        {
            return Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\SmarTTY\\Settings");
        }

        /// <summary>
        /// Full-screen wins and forbids resizing. Otherwise minimalistic mode keeps plain resizing,
        /// and normal mode adds the grip. MenuCommandHandlers.MinimalisticMode reads this
        /// controller's own flag, so both setters that call this see the current value.
        /// </summary>
        void UpdateResizeMode()
        {
            if (FullScreenMode)
                _Window.ResizeMode = ResizeMode.NoResize;
            else
                _Window.ResizeMode = MenuCommandHandlers.MinimalisticMode ? System.Windows.ResizeMode.CanResize : System.Windows.ResizeMode.CanResizeWithGrip;
        }

        /// <summary>
        /// Used both when an editor is created and after the settings dialog closes, so changes
        /// reach open editors. Colors are resolved for the current theme, each call makes new
        /// brushes, and the margin is suppressed exactly when line numbers are turned off.
        /// </summary>
        private void ApplyEditorSettings(RemoteFileSaver edit)
        {
            var colors = Settings.Editor.GetEffectiveColors(Settings.Theme);
            edit.BackColor = colors.BackColor;
            edit.ForeColor = colors.TextColor;
            edit.ButtonFaceBrush = new System.Drawing.SolidBrush(colors.LineNumberBackground);
            edit.SeparatorBrush = new System.Drawing.SolidBrush(colors.LineNumberForeground);
            edit.TabSize = Settings.Editor.TabSize;
            edit.SuppressMargins = !Settings.Editor.ShowLineNumbers;
            edit.TabSize = Settings.Editor.TabSize;
        }

        /// <summary>
        /// One popup is reused for every completion request; its DataContext and placement callback
        /// are replaced per request in MainWindowController_VirtualTerminalPopupRequested.
        /// </summary>
        System.Windows.Controls.Primitives.Popup _VirtualTerminalPopup;
        public ToolStripImpl ToolStrip { get; }

        /// <summary>
        /// Given to every terminal as its UiDispatcher and disposed with the controller.
        /// </summary>
        private IUiDispatcher _Worker = new IUiDispatcher();

        /// <summary>
        /// Ordered session list bound to the session headers; live sessions come first, followed by
        /// pseudo entries whose Session is null.
        /// </summary>
        public ObservableCollection<SessionWrapper> AllSessions { get; } = new ObservableCollection<SessionWrapper>();
        public MainWindowController(MainWindow wnd)
        {
            _Window = wnd;
            _VirtualTerminalPopup = new System.Windows.Controls.Primitives.Popup() { Child = new System.Windows.Controls.Border() { Child = new VirtualTerminalPopup(this) }, StaysOpen = true, Focusable = false };
            // Settings must exist before anything below reads them, including the preference
            // setters and ApplyGlobalVisualSettings.
            _Settings = GlobalSettings.Load() ?? new GlobalSettings();
            MenuCommandHandlers = new MenuCommandHandlersImpl(this);
            // The ToolStrip constructor starts its refresh timer right away, and the ToolStrip
            // must exist before MinimalisticMode is assigned below, since that setter sets
            // ToolStrip.StatusBarVisibility.
            ToolStrip = new ToolStripImpl(this, wnd.Dispatcher);
            Dispatcher = wnd.Dispatcher;
            _TerminalContextMenu = new ContextMenuStrip();
            // Each menu handler looks up ActiveSession when clicked, so a missing session or tab
            // does nothing instead of throwing.
            _TerminalContextMenu.Items.Add("Copy", Properties.Resources.CopyHS, (s, e) => ActiveSession?.ActiveTab?.EditorControl?.CopySelection(true));
            _TerminalContextMenu.Items.Add("Paste", Properties.Resources.PasteHS, (s, e) => ActiveSession?.ActiveTab?.EditorControl?.PasteFromClipboard());
            _TerminalContextMenu.Items.Add("Copy All", null, (s, e) => CopyAll());
            _TerminalContextMenu.Items.Add("New Tab", Properties.Resources.add16, (s, e) => ActiveSession?.CreateNewTerminalPage(false, default(InitialCommand), null));
            _TerminalContextMenu.Items.Add("Close Tab", Properties.Resources.delete16, (s, e) => CloseActivePage());

            // The initial pseudo page with no connection; AddSession inserts before it. It is
            // added before CollectionChanged is hooked, so that handler does not run for it.
            AllSessions.Add(new SessionWrapper(this, null, null));
            AllSessions.CollectionChanged += AllSessions_CollectionChanged;
            // Stored preferences are applied only when present; both setters call
            // UpdateResizeMode, so the final resize mode reflects both flags.
            var prefs = GuiPreferencesStore.Current;
            if (prefs != null)
            {
                MinimalisticMode = prefs.Minimalistic;
                FullScreenMode = prefs.FullScreen;
            }

            // Converts the header orientations to Dock values and applies the theme, which raises
            // the header location notifications once at startup.
            ApplyGlobalVisualSettings();
        }
        public event PropertyChangedEventHandler PropertyChanged;

        Dock _SessionHeaderLocation;
        /// <summary>
        /// Dock side of the session headers; set from settings in ApplyGlobalVisualSettings and
        /// always raises PropertyChanged, even when the value is the same.
        /// </summary>
        public Dock SessionHeaderLocation
        {
            get => _SessionHeaderLocation; set
            {
                _SessionHeaderLocation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionHeaderLocation)));
            }
        }

        Dock _TabHeaderLocation;
        public Dock TabHeaderLocation
        {
            get => _TabHeaderLocation; set
            {
                _TabHeaderLocation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TabHeaderLocation)));
            }
        }
        bool _HideHeadersAnyway;
        /// <summary>
        /// Headers are hidden while there are fewer than three entries. With the pseudo page
        /// present, that means at most one live session: [A, pseudo] has count 2 and stays hidden,
        /// while [A, B, pseudo] has count 3 and shows headers unless HideHeadersAnyway is set.
        /// </summary>
        public bool HideHeaders => AllSessions.Count < 3 || _HideHeadersAnyway;
        /// <summary>
        /// Write-only flag set from mouse movement in minimalistic mode; it notifies HideHeaders
        /// because bindings read the combined value.
        /// </summary>
        public bool HideHeadersAnyway
        {
            set
            {
                _HideHeadersAnyway = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
            }
        }
        /// <summary>
        /// Maps the settings enum to a WPF Dock; Bottom and any unlisted value both give
        /// Dock.Bottom.
        /// </summary>
        static Dock HeaderOrientationToDock(HeaderOrientation orient)
        {
            switch (orient)
            {
                case HeaderOrientation.Top:
                    return Dock.Top;
                case HeaderOrientation.Left:
                    return Dock.Left;
                case HeaderOrientation.Right:
                    return Dock.Right;
                case HeaderOrientation.Bottom:
                default:
                    return Dock.Bottom;
            }
        }
        private void ApplyGlobalVisualSettings()
        {
            TabHeaderLocation = HeaderOrientationToDock(Settings.TabHeaderOrientation);
            SessionHeaderLocation = HeaderOrientationToDock(Settings.SessionHeaderOrientation);

            // Passes the window's theme dictionary by reference so ApplyTheme can swap it for the
            // dictionary of the chosen theme.
            MainWindow.ApplyTheme(_Window, Settings.Theme, ref _Window._ThemeDictionary);
        }

        /// <summary>
        /// Only tabs that implement ICloseableElement can be closed here; other tab kinds and a
        /// missing session are ignored silently.
        /// </summary>
        private void CloseActivePage()
        {
            var aSession = ActiveSession;
            if (aSession == null)
                return;

            var tc = aSession.ActiveTab as ICloseableElement;
            tc?.Close();

        }

        /// <summary>
        /// Copies the whole content of the active tab's editor control; nothing happens when no tab
        /// or control is active.
        /// </summary>
        private void CopyAll()
        {
            var ct = ActiveSession?.ActiveTab?.EditorControl;
            if (ct == null)
                return;
            ct.CopyToClipboard();
        }

        /// <summary>
        /// May briefly point at a pseudo page when the UI selects one; the setter queues a revert
        /// to the last live index.
        /// </summary>
        int _ActiveSessionIndex;
        public int ActiveSessionIndex
        {
            get => _ActiveSessionIndex;
            set
            {
                // Clamps the old index into the live range before overwriting it. With [A, B,
                // pseudo], FirstPseudoPage is 2, so an old index of 5 gives min(5, 1) = 1. With
                // only the pseudo page, min gives -1 and max lifts it to 0.
                var prevValue = Math.Max(Math.Min(_ActiveSessionIndex, FirstPseudoPage - 1), 0);
                _ActiveSessionIndex = value;
                var aSession = ActiveSession;
                // A pseudo page has no connection and cannot stay selected. The revert is queued
                // at ContextIdle instead of done inline, so this change and its notifications
                // finish first, and the later assignment then runs this setter again with a live
                // index.
                if (aSession != null && aSession.Session == null)
                {
                    Dispatcher.BeginInvoke(new Action(() => ActiveSessionIndex = prevValue), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSessionIndex)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSession)));
                // Lets the active-tab logic move caret, focus and scrollbar state to the new
                // session's tab; it then asks the session's SCP controller to send updates and
                // refreshes the status bar at once instead of waiting for the timer.
                OnActiveTabChanged(ActiveSession, ActiveSession?.ActiveTab);
                ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics();
                if(ToolStrip != null)
                    ToolStrip.RefreshAndSendKeepalives();
            }

        }
        /// <summary>
        /// Null whenever the index is out of range, for example -1 or past the end after removals;
        /// callers use null-conditional access for this reason.
        /// </summary>
        public SessionWrapper ActiveSession
        {
            get
            {
                if (_ActiveSessionIndex < 0 || _ActiveSessionIndex >= AllSessions.Count)
                    return null;
                return AllSessions[_ActiveSessionIndex];
            }
        }

        /// <summary>
        /// Delegates X11 connection setup to the launch window helper, giving it the dispatcher,
        /// settings and window it needs.
        /// </summary>
        internal TcpClient CreateX11Connection()
        {
            return XServerLaunchWindow.CreateX11ConnectionFromArbitraryThread(Dispatcher, Settings, _Window);
        }

        /// <summary>
        /// Index of the first wrapper without a session, e.g. 2 for [A, B, pseudo]. FirstOrDefault
        /// on an int sequence returns 0 when no pseudo page exists.
        /// </summary>
        private int FirstPseudoPage => Enumerable.Range(0, AllSessions.Count).FirstOrDefault(i => AllSessions[i].Session == null);
        /// <summary>
        /// Inserts a new live session just before the first pseudo page and makes it active. The
        /// first terminal page is created before insertion. ShowNewSessionTab is true only when the
        /// list held a single entry, i.e. just the pseudo page.
        /// </summary>
        internal SessionWrapper AddSession(SshConnection session, SSHConnectionSettings connectionSettings, bool createFirstPage)
        {
            int position = FirstPseudoPage;
            var newSession = new SessionWrapper(this, session, connectionSettings);
            if (createFirstPage)
                newSession.CreateNewTerminalPage(false, default(InitialCommand), null);
            newSession.ShowNewSessionTab = AllSessions.Count == 1;
            AllSessions.Insert(position, newSession);
            // Assigning the index runs the full setter, so the new session's first tab becomes
            // active and the status bar refreshes.
            ActiveSessionIndex = position;

            return newSession;
        }

        /// <summary>
        /// Keeps derived header state in step with the list size. With exactly one live session
        /// followed by one more entry, that session shows its own new-session tab. With three or
        /// more entries the headers are visible and the tab is turned off.
        /// </summary>
        private void AllSessions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
            if (AllSessions.Count == 2 && AllSessions[0].Session != null)
                AllSessions[0].ShowNewSessionTab = true;
            else if (AllSessions.Count > 2 && AllSessions[0].Session != null)
                AllSessions[0].ShowNewSessionTab = false;
        }

        /// <summary>
        /// Queues the action on the window dispatcher at default priority and returns without
        /// waiting.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            Dispatcher.BeginInvoke(a);
        }
        /// <summary>
        /// Builds one terminal control for a session. Virtual mode creates a SmartTerminal with an
        /// optional starting directory and no channel. Normal mode opens a channel on the session's
        /// connection and routes typed bytes and size changes to it through the control's Tag. Both
        /// kinds then get the same shared handlers, menu, dispatcher, settings and font.
        /// </summary>
        public TerminalEmulator CreateNewTerminal(SessionWrapper session, InitialCommand initialCommand, bool virtualMode, string initialDirForVirtualMode = null)
        {
            TerminalEmulator res;
            if (virtualMode)
			{
                // The tag records the owning session so later handlers can find it from the
                // control alone.
                var vt = new SmartTerminal(session, initialDirForVirtualMode) { Tag = new TerminalTag() { Session = session } };
                // A close request removes the page holding this control from its session.
                vt.CloseRequested += delegate (object s, EventArgs e)
                {
                    session.CloseTabPageForControl(vt, false);
                };
                vt.SuggestionsRequested += MainWindowController_VirtualTerminalPopupRequested;
                vt.FileOpenRequested += Vt_FileOpenRequested;
                res = vt;
            }
            else
            {
                res = new TerminalEmulator();
                // Opens a channel that runs the initial command, using TermName as the terminal
                // type; extended data is then set to Application mode.
                var channel = session.Session.OpenChannel(initialCommand.Command, TermName, ChannelMode.Normal);
                channel.ExtendedDataMode = ChannelMode.Application;
                res.DataSent += new TerminalEmulator.DataSentHandler(terminalEmulatorControl1_HandleTerminalInput);
                res.SizeChanged += new TerminalEmulator.SizeChangedHandler(terminalEmulatorControl1_TerminalSizeChanged);
                // The tag carries the channel, and the input and resize handlers below find the
                // channel by reading it back from the sender's Tag.
                res.Tag = new TerminalTag() { Channel = channel, Session = session };
                // The last argument tells the session whether this channel was started with an
                // explicit command.
                session.AttachChannelToControl(res, channel, initialCommand.Command != null);
            }
            // Carets start off; OnActiveTabChanged turns the caret on only for the terminal of the
            // active tab.
            res.CaretEnabled = false;
            res.MouseMove += anyctl_MouseMove;
            res.UiDispatcher = _Worker;
            res.ContextMenuStrip = _TerminalContextMenu;
            res.Settings = Settings;
            res.KeyDown += ctl_KeyDown;
            res.ShiftStateChanged += anyctl_CtrlTabPressed;
            res.KeyUp += anyctl_KeyUp;
            
            // Echo writes the initial command locally, ending in CRLF, before any remote output
            // arrives; an empty or null command is never echoed.
            if (initialCommand.Echo && !string.IsNullOrEmpty(initialCommand.Command))
                res.WriteText(initialCommand.Command + "\r\n");
            res.AutoWrap = Settings.AutoWrapLines;
            ApplyTerminalSettings(res);
            // A custom font is applied only when both name and a nonzero size are set; if
            // constructing it throws, the terminal keeps its default font.
            try
            {
                if (Settings.FontName != null && Settings.FontSize != 0)
                    res.Font = new System.Drawing.Font(Settings.FontName, Settings.FontSize);
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Opens the requested path in an editor at the given anchor and cursor, using 0 for
        /// whichever is missing; errors are shown in a message box.
        /// </summary>
        private void Vt_FileOpenRequested(object sender, SmartTerminal.LineChangedEventArgs e)
        {
            try
            {
                MenuCommandHandlers.CreateNewEditorTab(ActiveSession, e.Text, new TextDocument.TextPosition(e.Anchor ?? 0, e.Cursor ?? 0));
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        /// <summary>
        /// Shows the shared completion popup for a virtual terminal. Each request gets a new
        /// SuggestionPopupController, which becomes the popup's DataContext and placement callback.
        /// Choosing an item closes the popup and queues focus back to the active tab, and the
        /// controller is returned through e.Popup.
        /// </summary>
        private void MainWindowController_VirtualTerminalPopupRequested(object sender, CompletionRequest e)
        {
            _VirtualTerminalPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
            _VirtualTerminalPopup.PlacementTarget = _Window;
            SuggestionPopupController suggestions = new SuggestionPopupController(this, e, _VirtualTerminalPopup);
            _VirtualTerminalPopup.DataContext = suggestions;
            _VirtualTerminalPopup.CustomPopupPlacementCallback = suggestions.PlacePopup;
            _VirtualTerminalPopup.IsOpen = true;
            suggestions.ItemSelected += (i, isEnter) => { _VirtualTerminalPopup.IsOpen = false; FocusMainControlDelayed(null); };
            e.Popup = suggestions;
        }

        /// <summary>
        /// Copies terminal-related settings onto one control; called at creation and again for
        /// every terminal after the settings dialog. A text color with zero alpha means no
        /// override, and a null palette override falls back to the PuTTY palette.
        /// </summary>
        private void ApplyTerminalSettings(TerminalEmulator trm)
        {
            trm.ShowUnrecognizedAsHex = Settings.ShowUnrecognizedCharactersAsHex;
            trm.MaxBufferLength = Settings.LargeBlockCutoffPoint;
            trm.BellMode = Settings.BeepMode;
            trm.WaveFilePath = Settings.BeepFileName;
            trm.copyOnSelect = Settings.CopyOnSelection;
            if (Settings.DefaultTextColor.Alpha != 0)
                trm.ForeColor = Settings.DefaultTextColor;
            if (Settings.PaletteOverride == null)
                trm.SetPalette(ConsolePalette.PuTTY);
            else
                trm.SetPalette(Settings.PaletteOverride);
        }

        /// <summary>
        /// Raised when closing leaves no live session, so the window can react, for example by
        /// shutting down.
        /// </summary>
        public event Action OnLastSessionClosed;
        /// <summary>
        /// Removes and disposes a session. If live sessions remain, an index fix is queued at
        /// ContextIdle. For [A, B, pseudo] with index 1, closing B gives [A, pseudo], where
        /// FirstPseudoPage is 1 and index 1 is not below it, so the index moves to 0.
        /// </summary>
        public void CloseSession(SessionWrapper session)
        {
            AllSessions.Remove(session);
            if (AllSessions.Count(s => s.Session != null) == 0)
                OnLastSessionClosed?.Invoke();
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var firstPseudoPage = FirstPseudoPage;
                    if (ActiveSessionIndex >= firstPseudoPage || ActiveSessionIndex < 0)
                        ActiveSessionIndex = Math.Max(0, firstPseudoPage - 1);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            // Disposal happens after removal, so list handlers and bindings no longer reach the
            // wrapper when it is torn down.
            session.Dispose();
        }

        /// <summary>
        /// Releasing Ctrl ends a Ctrl+Tab cycle in the active session; shared by terminals and
        /// editors.
        /// </summary>
        private void anyctl_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                ActiveSession?.OnCtrlReleased();
            }
        }

        /// <summary>
        /// Handler for ShiftStateChanged on terminals and editors; passes the Shift flag to the
        /// active session so it can step forward or backward between tabs.
        /// </summary>
        private void anyctl_CtrlTabPressed(ReadonlyTextBrowser browser, bool bShift)
        {
            var aSession = ActiveSession;
            if (aSession == null)
                return;

            aSession.OnCtrlTabPressed(bShift);
        }

        /// <summary>
        /// Shortcut handling for terminals only; the sender is cast once and the same control
        /// receives the clipboard actions.
        /// </summary>
        private void ctl_KeyDown(object sender, KeyEventArgs e)
        {
            var ctl = sender as TerminalEmulator;

            // With Ctrl shortcuts on, Ctrl+W closes this control's page and Ctrl+Shift+T or
            // Ctrl+Shift+N opens a plain terminal page.
            if (Settings.UseCtrlShortcuts)
            {
                if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.W)
                {
                    ActiveSession?.CloseTabPageForControl(ctl, false);
                }
                else if (e.Control && !e.Alt && e.Shift)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.T: case Keys.N:
                            ActiveSession?.CreateNewTerminalPage(false, default(InitialCommand), null);
                            break;
                    }
                }
            }

            if (Settings.InterceptCtrlClipboardShortcuts)
            {
                // Ctrl+C, X and V are taken over unless the control is a SmartTerminal in edit
                // mode. SuppressKeyPress keeps the control's own keypress handling from also
                // seeing the combination.
                if ((ctl as SmartTerminal)?.CanEdit != true && e.Control && !e.Alt && !e.Shift)
                    switch (e.KeyCode)
                    {
                        case Keys.C:
                            ctl.CopySelection(true);
                            e.SuppressKeyPress = true;
                            break;
                        case Keys.X:
                            ctl.CutSelection();
                            e.SuppressKeyPress = true;
                            break;
                        case Keys.V:
                            ctl.PasteFromClipboard();
                            e.SuppressKeyPress = true;
                            break;
                    }
            }

            // Alt+Enter toggles full-screen no matter which shortcut settings are on.
            if (!e.Control && e.Alt && !e.Shift && e.KeyCode == Keys.Enter)
                FullScreenMode = !FullScreenMode;
        }

        /// <summary>
        /// Sends the new column and row counts to the channel's pseudo-terminal; this handler is
        /// attached only in normal mode, where the tag holds a channel.
        /// </summary>
        private void terminalEmulatorControl1_TerminalSizeChanged(TerminalEmulator sender, int newWidth, int newHeight)
        {
            (sender.Tag as TerminalTag).Channel.ResizePty(newWidth, newHeight, 0, 0);
        }

        /// <summary>
        /// Writes every byte the terminal produces, whether from keys or pastes, to the channel
        /// stored in the sender's tag.
        /// </summary>
        private void terminalEmulatorControl1_HandleTerminalInput(object sender, byte[] input, TerminalEmulator.SendSource type)
        {
            ((TerminalTag)((TerminalEmulator)sender).Tag).Channel.WriteControlStream(input, 0, input.Length);
        }
        /// <summary>
        /// Runs on every mouse move over a terminal or editor. Edges within 30 pixels of the
        /// pointer are found once and reused. In Auto mode they decide scrollbar visibility, and in
        /// minimalistic mode they decide whether the menu and headers appear. Outside minimalistic
        /// mode the menu and both header kinds are always shown.
        /// </summary>
        private void anyctl_MouseMove(object sender, MouseEventArgs e)
        {
            var edges = ResizeHitTest.HitTestEdges(sender as System.Windows.Forms.Control, e.Location, 30);
            var trm = sender as TerminalEmulator;
            if (trm != null)
            {
                switch (Settings.VerticalScrollbarMode)
                {
                    case GlobalSettings.ScrollbarMode.Show:
                        trm.ShowVerticalScrollBar = true;
                        break;
                    case GlobalSettings.ScrollbarMode.Hide:
                        trm.ShowVerticalScrollBar = false;
                        break;
                    case GlobalSettings.ScrollbarMode.Auto:
                        // Auto mode shows the vertical scrollbar only while the pointer is near
                        // the right edge.
                        trm.ShowVerticalScrollBar = (edges & ResizeHitTest.HitEdges.Right) != 0;
                        break;
                }
                switch (Settings.HorizontalScrollbarMode)
                {
                    case GlobalSettings.ScrollbarMode.Show:
                        trm.ShowHorizontalScrollBar = true;
                        break;
                    case GlobalSettings.ScrollbarMode.Hide:
                        trm.ShowHorizontalScrollBar = false;
                        break;
                    case GlobalSettings.ScrollbarMode.Auto:
                        trm.ShowHorizontalScrollBar = (edges & ResizeHitTest.HitEdges.Bottom) != 0;
                        break;
                }
            }

            if (!MinimalisticMode)
            {
                MainMenuVisibility = BoolToVisibility(true);
                HideTabHeaders = false;
                HideHeadersAnyway = false;
            }
            else
            {
                // In minimalistic mode the main menu appears only near the top edge, and each
                // header kind only near the edge it is docked to.
                MainMenuVisibility = BoolToVisibility((edges & ResizeHitTest.HitEdges.Top) != 0);
                HideTabHeaders = !IsNearRelatedEdge(Settings.TabHeaderOrientation, edges);
                HideHeadersAnyway = !IsNearRelatedEdge(Settings.SessionHeaderOrientation, edges);
            }
        }

        private static Visibility BoolToVisibility(bool v)
        {
            return v ? Visibility.Visible : Visibility.Collapsed;
        }

        bool _HideTabHeaders;
        /// <summary>
        /// Hides tab headers in the active session; unchanged values return early, so frequent
        /// mouse moves do not repeat notifications, and the active session is told to refresh its
        /// own header binding.
        /// </summary>
        public bool HideTabHeaders
        {
            get => _HideTabHeaders;
            set
            {
                if (_HideTabHeaders == value)
                    return;
                _HideTabHeaders = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideTabHeaders)));
                ActiveSession?.RaiseHideHeadersChanged();
            }
        }

        /// <summary>
        /// True when the hit edges include the side matching the header orientation; an unlisted
        /// orientation gives false, so those headers stay hidden in minimalistic mode.
        /// </summary>
        private bool IsNearRelatedEdge(HeaderOrientation orientation, ResizeHitTest.HitEdges edges)
        {
            switch (orientation)
            {
                case HeaderOrientation.Top: return (edges & ResizeHitTest.HitEdges.Top) != 0;
                case HeaderOrientation.Left: return (edges & ResizeHitTest.HitEdges.Left) != 0;
                case HeaderOrientation.Right: return (edges & ResizeHitTest.HitEdges.Right) != 0;
                case HeaderOrientation.Bottom: return (edges & ResizeHitTest.HitEdges.Bottom) != 0;
            }
            return false;
        }

        Visibility _MainMenuVisibility;
        
        /// <summary>
        /// Bound to the main menu; written on every mouse move and always notifies, even when the
        /// value is unchanged.
        /// </summary>
        public Visibility MainMenuVisibility
        {
            get => _MainMenuVisibility;
            set
            {
                _MainMenuVisibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainMenuVisibility)));
            }
        }

        /// <summary>
        /// Created once by LoadConnectionList and kept for later calls; null until then.
        /// </summary>
        public ConnectionSelectionWindow.ControllerImpl NewConnectionController { get; private set; }


        public Visibility DebugVisibility => Visibility.Collapsed;

        /// <summary>
        /// "Save" plus the file name of the active editor tab, or null when the active tab is not
        /// an editor; OnActiveTabChanged notifies it by name.
        /// </summary>
        public string RemoteFileSaveHeader
        {
            get
            {
                var asEditor = ActiveSession?.ActiveTab as EditorTabContext;
                if (asEditor == null)
                    return null;
                return "Save " + SlashPath.GetFileName(asEditor.FilePath);
            }
        }

        /// <summary>
        /// Visible exactly when RemoteFileSaveHeader is non-empty, which ties the save command to
        /// an active editor tab.
        /// </summary>
        public Visibility SaveCommandVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(RemoteFileSaveHeader))
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Window position and size read and written as one rectangle, in the window's own
        /// Left/Top/Width/Height units.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                return new Rect(_Window.Left, _Window.Top, _Window.Width, _Window.Height);
            }
            set
            {
                _Window.Left = value.Left;
                _Window.Top = value.Top;
                _Window.Width = value.Width;
                _Window.Height = value.Height;
            }
        }
        bool _FullScreenMode;
        Rect _PreFullScreenRect;
        /// <summary>
        /// Entering saves the current bounds, then covers the screen that contains the window's
        /// top-left corner. The window state is reset to Normal and the border removed before the
        /// new bounds are set. Leaving restores the border, and the saved bounds only if they have
        /// positive size, so leaving without having entered keeps the current bounds.
        /// </summary>
        public bool FullScreenMode
        {
            get => _FullScreenMode; set
            {
                _FullScreenMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullScreenMode)));
                if (value)
                {
                    _PreFullScreenRect = Bounds;
                    // The screen lookup uses the top-left point truncated to integers, so a window
                    // straddling monitors goes full-screen on the one holding that corner.
                    var bounds = Screen.FromPoint(new System.Drawing.Point((int)_Window.Left, (int)_Window.Top)).Bounds;
                    _Window.WindowState = WindowState.Normal;
                    _Window.WindowStyle = WindowStyle.None;
                    Bounds = new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
                }
                else
                {
                    _Window.WindowStyle = WindowStyle.SingleBorderWindow;
                    if (_PreFullScreenRect.Width > 0 && _PreFullScreenRect.Height > 0)
                        Bounds = _PreFullScreenRect;
                }

                // Resize mode is recomputed for both directions, since full-screen forbids
                // resizing and leaving it depends on minimalistic mode.
                UpdateResizeMode();
            }
        }
        bool _MinimalisticMode;
        /// <summary>
        /// Minimalistic mode hides the status bar and changes the resize grip; the menu and headers
        /// then follow the pointer in anyctl_MouseMove.
        /// </summary>
        public bool MinimalisticMode
        {
            get => _MinimalisticMode; set
            {
                _MinimalisticMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));
                ToolStrip.StatusBarVisibility = BoolToVisibility(!value);
                UpdateResizeMode();
            }
        }

        bool _SuppressTerminalResizeEvents;
        /// <summary>
        /// Passed to the active normal terminal as IsLayoutDeferred. OnActiveTabChanged copies the
        /// flag onto each newly active terminal and clears it on the one losing focus, so only one
        /// terminal defers at a time.
        /// </summary>
        public bool SuppressTerminalResizeEvents
        {
            get => _SuppressTerminalResizeEvents;
            set
            {
                _SuppressTerminalResizeEvents = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuppressTerminalResizeEvents)));
                var ctl = (ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
                if (ctl != null)
                    ctl.IsLayoutDeferred = value;
            }
        }
        /// <summary>
        /// Creates the embedded connection list once, limited to SSH. It copies probe and sort
        /// preferences from the stored preferences and notifies bindings that the controller now
        /// exists.
        /// </summary>
        public void LoadConnectionList()
        {
            if (NewConnectionController == null)
            {
                var prefs = GuiPreferencesStore.Current;
                NewConnectionController = new ConnectionSelectionWindow.ControllerImpl(Dispatcher, false, null, new CommonGUIPreferences()
                {
                    ProbeConnections = prefs.ProbeConnections,
                    SortMode = prefs.SortMode,
                    ShownConnections = new ShownConnectionTypes() { SSH = true }
                }, true);
                NewConnectionController.SessionCreated += NewConnectionController_SessionCreated;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewConnectionController)));
            }
        }

        public event Action CloseNewConnectionPopup;
        /// <summary>
        /// The created session is added on the UI thread with a first terminal page, and the popup
        /// that hosted the connection list is asked to close.
        /// </summary>
        private void NewConnectionController_SessionCreated()
        {
            BeginInvoke(new Action(() =>
            {
                AddSession(NewConnectionController.CreatedSession, NewConnectionController.SelectedSettings, true);
                CloseNewConnectionPopup?.Invoke();
            }));
        }
        /// <summary>
        /// Handles tab switches reported by sessions. Reports from sessions other than the active
        /// one, and repeats of the current tab, are ignored. The caret, LostFocus hook and layout
        /// deferral move from the old terminal to the new one. Scrollbars reset to the Show
        /// setting, so Auto starts hidden until the pointer nears an edge. Save bindings are
        /// refreshed, the completion popup closes, and focus is queued for the new tab.
        /// </summary>
        public void OnActiveTabChanged(SessionWrapper session, ITabContext activeTab)
        {
            if(session != ActiveSession)
            {
                return;
            }
            if (_ActiveTab == activeTab)
                return;
            var oldAsTerm = (_ActiveTab as NormalTabContext)?.Terminal;
            var newAsTerm = (activeTab as NormalTabContext)?.Terminal;
            _ActiveTab = activeTab;
            if (oldAsTerm != null)
            {
                oldAsTerm.CaretEnabled = false;
                oldAsTerm.IsLayoutDeferred = false;
                oldAsTerm.LostFocus -= ActiveTerminal_LostFocus;
            }
            if (newAsTerm != null)
            {
                newAsTerm.CaretEnabled = true;

                newAsTerm.ShowVerticalScrollBar = Settings.VerticalScrollbarMode == GlobalSettings.ScrollbarMode.Show;
                newAsTerm.ShowHorizontalScrollBar = Settings.HorizontalScrollbarMode == GlobalSettings.ScrollbarMode.Show;

                newAsTerm.IsLayoutDeferred = SuppressTerminalResizeEvents;

                newAsTerm.LostFocus += ActiveTerminal_LostFocus;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RemoteFileSaveHeader"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SaveCommandVisibility"));
            _VirtualTerminalPopup.IsOpen = false;
            FocusMainControlDelayed(activeTab);
        }

        /// <summary>
        /// Falls back to the active session's tab when none is passed, and does nothing if there is
        /// still none. Focus is set at ContextIdle so it happens after pending input and layout
        /// work. Errors from the welcome text are ignored so they cannot block focusing.
        /// </summary>
        private void FocusMainControlDelayed(ITabContext activeTab)
        {
            if (activeTab == null)
                activeTab = ActiveSession?.ActiveTab;
            if (activeTab == null)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (activeTab?.Control != null)
                {
                    System.Windows.Input.FocusManager.GetFocusedElement(_Window);
                    System.Windows.Input.FocusManager.SetFocusedElement(_Window, activeTab.Control);
                }
                activeTab?.FocusMainControl();
                try
                {
                    (activeTab.EditorControl as SmartTerminal)?.ShowWelcome();
                }
                catch
                {
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The completion popup closes when the active terminal loses focus, so it is never left
        /// open over another control.
        /// </summary>
        private void ActiveTerminal_LostFocus(object sender, EventArgs e)
        {
            _VirtualTerminalPopup.IsOpen = false;
        }

        /// <summary>
        /// Disposes live sessions from a snapshot of the list, so the loop does not depend on the
        /// collection staying unchanged; pseudo pages are skipped. The dispatcher worker,
        /// connection list and status timer are released last.
        /// </summary>
        public void Dispose()
        {
            foreach (var session in AllSessions.ToArray())
            {
                if (session.Session != null)
                    session.Dispose();
            }
            _Worker.Dispose();
            NewConnectionController?.Dispose();
            ToolStrip?.Dispose();
        }
        /// <summary>
        /// Converts screen coordinates to the main window's coordinates.
        /// </summary>
        public System.Windows.Point PointFromScreen(System.Windows.Point point)
        {
            return _Window.PointFromScreen(point);
        }
        /// <summary>
        /// Targets for menu commands. Each command finds the active session or tab through the
        /// controller and shows failures with MessageBoxes.Exception rather than throwing to the
        /// caller. The settings-backed properties save settings as soon as they change.
        /// </summary>
        public class MenuCommandHandlersImpl : INotifyPropertyChanged
        {
            MainWindowController _Controller;
            public MenuCommandHandlersImpl(MainWindowController mainWindowController)
            {
                _Controller = mainWindowController;
            }
            /// <summary>
            /// One logging flag for all terminals: MakeLog flips it after starting or stopping a
            /// log on whichever terminal is active at that moment.
            /// </summary>
            bool _LogInProgress;

            /// <summary>
            /// The exception for a missing editor tab is caught right here, only to show the
            /// message.
            /// </summary>
            internal void SaveFile()
            {
                try
                {
                    var editorTab = _Controller.ActiveSession?.ActiveTab as EditorTabContext;
                    if (editorTab == null)
                        throw new Exception("No active editor tab");
                    editorTab.Editor.Save();
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }

            /// <summary>
            /// Modal connection dialog; a session is added only when the dialog returns true and
            /// actually produced a session.
            /// </summary>
            internal void NewSession()
            {
                var dlg = new ConnectionSelectionWindow(false, null);
                if(dlg.ShowDialog() == true && dlg.Controller.CreatedSession != null)
                    _Controller.AddSession(dlg.Controller.CreatedSession, dlg.Controller.SelectedSettings, true);
            }

            internal void CloseTab()
            {
                _Controller.CloseActivePage();
            }

            /// <summary>
            /// Reads the chosen local file fully into memory, decodes it as UTF-8 and opens a
            /// replay window that drives the active terminal.
            /// </summary>
            internal void ReplayLog()
            {
                try
                {
                    var terminal = (_Controller.ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
                    if (terminal == null)
                        throw new Exception("No active terminal");
                    var fd = new System.Windows.Forms.OpenFileDialog();
                    if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        using (var file = File.OpenRead(fd.FileName))
                        {
                            var data = new byte[file.Length];
                            file.Read(data, 0, data.Length);

                            new LogReplayWindow(Encoding.UTF8.GetString(data), terminal).Show();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }
            /// <summary>
            /// Toggles logging. While logging, the next call stops it without showing a dialog.
            /// Otherwise a save dialog picks the file, and cancelling returns before the flag
            /// flips, so the state stays the same.
            /// </summary>
            internal void MakeLog()
            {
                try
                {
                    var terminal = (_Controller.ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
                    if (terminal == null)
                        throw new Exception("No active terminal");
                    System.Windows.Forms.SaveFileDialog fd = new System.Windows.Forms.SaveFileDialog();
                    if (_LogInProgress)
                        terminal.SetLogFile(null);
                    else if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        terminal.SetLogFile(fd.FileName);
                    else
                        return;
                    _LogInProgress = !_LogInProgress;
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }

            /// <summary>
            /// Picks the remote dialog's starting folder. A SmartTerminal tab uses its current
            /// directory. Otherwise, if the extracted directory matches the one recorded at the
            /// last open and a folder was remembered, that folder is reused; if not, the current
            /// directory (or the last download directory) is used. A confirmed choice records both
            /// values for next time.
            /// </summary>
            internal void OpenFile(ITabContext tabWithCurrentDir = null)
            {
                try
                {
                    var session = _Controller.ActiveSession;
                    if (session == null)
                        throw new Exception("No session is active");
                    tabWithCurrentDir = tabWithCurrentDir ?? session.ActiveTab;

                    var fd = session.CreateRemoteOpenFileDialog();
                    var currentDir = session.TryExtractCurrentDir(tabWithCurrentDir) ?? session.LastDownloadDir;
                    if ((tabWithCurrentDir as NormalTabContext)?.Terminal is SmartTerminal vt)
                        fd.InitialDir = vt.CurrentDirectory;
                    else if (currentDir == session.CurrentDirDuringLastOpen && !string.IsNullOrEmpty(session.LastUsedOpenDir))
                        fd.InitialDir = session.LastUsedOpenDir;
                    else
                        fd.InitialDir = currentDir;
                    var filename = fd.ShowFileDialog();
                    if (filename != null)
                    {
                        session.LastUsedOpenDir = SlashPath.GetDirectory(filename);
                        session.CurrentDirDuringLastOpen = currentDir;
                        CreateNewEditorTab(session, filename);
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }
            /// <summary>
            /// Reuses an open editor for the same file, moving its caret to the requested position
            /// and ignoring errors from that move. Otherwise it creates a remote editor and hooks
            /// it into the shared keyboard and mouse handlers. A failed load closes the editor's
            /// own page, and the tab context returned on registration is stored in Tag for the
            /// title and F3 handlers.
            /// </summary>
            public void CreateNewEditorTab(SessionWrapper session, string fn, TextDocument.TextPosition initialLoc = default)
            {
                var asExisting = session.TryActivateEditorForFile(fn);
                if (asExisting != null)
                {
                    try
                    {
                        asExisting.Editor.MoveCaret(initialLoc, ReadonlyTextBrowser.SelectionOrigin.None);
                    }
                    catch
                    {
                    }
                    return;
                }
                var editor = new RemoteFileSaver(session, fn, _Controller.Settings, initialLoc, MessageBoxes.Exception);
                editor.ScrollFromTop = false;
                editor.ShiftStateChanged += _Controller.anyctl_CtrlTabPressed;
                editor.KeyUp += _Controller.anyctl_KeyUp;
                editor.KeyDown += editor_KeyDown;
                editor.MouseMove += _Controller.anyctl_MouseMove;
                editor.ModifiedChanged += editor_UnsavedChanged;
                editor.LoadFailed += delegate (object s, EventArgs e)
                {
                    session.CloseFirstMatchingPage((p) => p.EditorControl == editor, false);
                };
                _Controller.ApplyEditorSettings(editor);

                editor.Tag = session.AddNewFileEditorOrThrow(editor, fn);
            }

            internal void Search()
            {
                _Controller.ActiveSession?.ActiveTab?.Searcher?.Activate();
            }

            /// <summary>
            /// Keeps the title's trailing " *" in step with the modified state by trimming trailing
            /// spaces and asterisks first; "main.c *" becomes "main.c" and back again.
            /// </summary>
            private void editor_UnsavedChanged(UndoableEditor editor, bool newValue)
            {
                var eft = editor.Tag as EditorTabContext;
                if (eft != null)
                {
                    var oldTitle = eft.Title.TrimEnd(' ', '*');
                    if (editor.IsModified)
                        eft.Title = oldTitle + " *";
                    else
                        eft.Title = oldTitle;
                }
            }

            /// <summary>
            /// Editor shortcuts: Ctrl+S, O, W and F run save, open, close and search. F3 without
            /// Ctrl or Alt repeats the search on the editor's tab, with Shift passed on as a flag.
            /// </summary>
            private void editor_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.Control && !e.Alt && !e.Shift)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.S:
                            SaveFile();
                            break;
                        case Keys.O:
                            OpenFile();
                            break;
                        case Keys.W:
                            CloseTab();
                            break;
                        case Keys.F:
                            Search();
                            break;
                    }
                }
                else if (!e.Control && !e.Alt)
                {
                    if (e.KeyCode == Keys.F3)
                    {
                        var tx = (sender as System.Windows.Forms.Control)?.Tag as EditorTabContext;
                        if (tx != null)
                            tx?.Searcher?.Search(e.Shift);
                    }
                }
            }

            /// <summary>
            /// Saves the settings on every change before notifying.
            /// </summary>
            public bool AutoCloseTabs
            {
                get => _Controller.Settings.AutoCloseTabs;
                set
                {
                    _Controller.Settings.AutoCloseTabs = value;
                    _Controller.Settings.Save();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoCloseTabs)));
                }
            }
            internal void Copy()
            {
                _Controller.ActiveSession?.ActiveTab?.EditorControl?.CopySelection(true);
            }

            internal void Paste()
            {
                _Controller.ActiveSession?.ActiveTab?.EditorControl?.PasteFromClipboard();
            }

            internal void CopyAll()
            {
                _Controller.CopyAll();
            }

            internal void SCPTransfers()
            {
                _Controller.ActiveSession?.SCPController?.Show();
            }

            /// <summary>
            /// Saves the setting and applies it right away to every normal terminal in every
            /// session; terminals created later read it in CreateNewTerminal.
            /// </summary>
            public bool AutoWrapLines
            {
                get => _Controller.Settings.AutoWrapLines;
                set
                {
                    _Controller.Settings.AutoWrapLines = value;
                    _Controller.Settings.Save();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoWrapLines)));
                    foreach (var s in _Controller.AllSessions)
                    {
                        foreach (var tab in s.Tabs.OfType<NormalTabContext>())
                            if (tab.Terminal != null)
                                tab.Terminal.AutoWrap = value;
                    }

                }
            }

            /// <summary>
            /// Runs the upload dialog starting at the saved remote folder. On OK, the chosen path
            /// has its home directory expanded through the session, is saved as the new default,
            /// and then the upload starts.
            /// </summary>
            internal void UploadFile()
            {
                try
                {
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                        throw new Exception("No session active");

                    var dlg = new UploadDialog(new AsyncCommandDelegate(aSession.ExecuteAsyncCommand));
                    dlg.RemotePath = _Controller.Settings.DefaultUploadDirectory;
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    _Controller.Settings.DefaultUploadDirectory = dlg.RemotePath;

                    var remotePath = _Controller.Settings.DefaultUploadDirectory;

                    aSession.ExpandHomeDirIfNeeded(ref remotePath);
                    _Controller.Settings.DefaultUploadDirectory = remotePath;
                    _Controller.Settings.Save();

                    aSession.DoUploadFile(dlg.LocalPath, _Controller.Settings.DefaultUploadDirectory);
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }
            /// <summary>
            /// After the dialog returns true, saves settings and applies them everywhere. A font
            /// that cannot be built becomes null. Every terminal gets the font and terminal
            /// settings and is re-laid out and redrawn, and every editor gets editor settings.
            /// Header docking and theme are applied last.
            /// </summary>
            internal void Settings()
            {
                if (new GlobalSettingsWindow(_Controller.Settings) { Owner = _Controller._Window }.ShowDialog() == true)
                {
                    _Controller.Settings.Save();
                    System.Drawing.Font font = null;
                    try
                    {
                        font = _Controller.Settings.EffectiveFont;
                    }
                    catch
                    {
                    }
                    foreach (var aSession in _Controller.AllSessions)
                    {
                        foreach (var page in aSession.Tabs)
                        {
                            if (page is NormalTabContext aTerm)
                            {
                                var trm = aTerm.Terminal;
                                trm.Font = font; _Controller.ApplyTerminalSettings(trm);
                                trm.RecalculateLayout();
                                trm.Redraw();
                            }
                            else if (page is EditorTabContext anEditor)
                            {
                                _Controller.ApplyEditorSettings(anEditor.Editor);
                            }
                        }
                    }
                    _Controller.ApplyGlobalVisualSettings();
                }
            }

            /// <summary>
            /// Opens the key manager modally for the active session; does nothing when no live
            /// session is active.
            /// </summary>
            internal void SetupPublicKey()
            {
                var aSession = _Controller.ActiveSession;
                if (aSession?.Session == null)
                    return;
                var form = new PublicKeyManagerForm(aSession.Session, aSession.Settings);
                form.ShowDialog();
            }

            internal void About()
            {
                new AboutForm().ShowDialog();
            }

            /// <summary>
            /// Shows a modeless download form seeded with the saved local folder; Frm_FormClosed
            /// stores the folder chosen there when it closes.
            /// </summary>
            internal void DownloadDir()
            {
                try
                {
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                        throw new Exception("No session active");
                    var frm = new DirectoryTransferForm(aSession.Session, false) { LocalDirectory = _Controller.Settings.DefaultDownloadDirectory };
                    frm.FormClosed += Frm_FormClosed;
                    frm.Show();
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
                return;
            }

            /// <summary>
            /// Shared close handler for both directory forms: uploads remember the remote folder,
            /// downloads the local one, and the settings are saved either way.
            /// </summary>
            private void Frm_FormClosed(object sender, FormClosedEventArgs e)
            {
                var tw = (DirectoryTransferForm)sender;
                if (tw.IsUpload)
                    _Controller.Settings.DefaultUploadDirectory = tw.RemoteDirectory;
                else
                    _Controller.Settings.DefaultDownloadDirectory = tw.LocalDirectory;
                _Controller.Settings.Save();
            }

            /// <summary>
            /// Modeless upload form seeded with the saved remote folder; its choice is stored on
            /// close like a download.
            /// </summary>
            internal void UploadDir()
            {
                try
                {
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                        throw new Exception("No session active");
                    var frm = new DirectoryTransferForm(aSession.Session, true) { RemoteDirectory = _Controller.Settings.DefaultUploadDirectory };
                    frm.FormClosed += Frm_FormClosed;
                    frm.Show();
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
                return;
            }
            /// <summary>
            /// Downloads one file without the full dialog. With no name given, a remote file dialog
            /// picks one, and cancelling stops. If the saved local folder is empty or missing, a
            /// folder browser asks for one; that pick is used only for this download and is not
            /// saved.
            /// </summary>
            public void QuickDownload(string fn = null)
            {
                try
                {
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                        throw new Exception("No session active");
                    if (fn == null)
                    {
                        fn = aSession.CreateRemoteOpenFileDialog().ShowFileDialog();
                        if (fn == null)
                            return;
                    }

                    var localPath = _Controller.Settings.DefaultDownloadDirectory;
                    if (string.IsNullOrEmpty(localPath) || !Directory.Exists(localPath))
                    {
                        var dlg = new FolderBrowserDialog() { Description = "Select download directory" };
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            return;
                        localPath = dlg.SelectedPath;
                    }

                    DoDownloadFile(fn, localPath, _Controller.Settings.OpenLocalDirAfterDownload);
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }
            /// <summary>
            /// Full download dialog seeded with the session's current or last download directory;
            /// the chosen local folder is saved before the transfer starts.
            /// </summary>
            internal void DownloadFile()
            {
                try
                {
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                        throw new Exception("No session active");
                    var currentDir = aSession.TryExtractCurrentDir(null) ?? aSession.LastDownloadDir;
                    var dlg = new DownloadFileDialog(new AsyncCommandDelegate(aSession.ExecuteAsyncCommand), currentDir, true) { OpenLocalDirAfterDownload = _Controller.Settings.OpenLocalDirAfterDownload };
                    dlg.LocalPath = _Controller.Settings.DefaultDownloadDirectory;
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;

                    _Controller.Settings.DefaultDownloadDirectory = dlg.LocalPath;
                    _Controller.Settings.Save();

                    DoDownloadFile(dlg.RemotePath, dlg.LocalPath, dlg.OpenLocalDirAfterDownload);
                }
                catch (Exception ex)
                {
                    MessageBoxes.Exception(ex);
                }
            }

            /// <summary>
            /// Hands the transfer to whichever session is active when this runs; nothing happens if
            /// none is.
            /// </summary>
            private void DoDownloadFile(string file, string localDir, bool openWhenDone)
            {
                _Controller.ActiveSession?.DoDownloadFile(file, localDir, openWhenDone);
            }

            /// <summary>
            /// Enabling shows the warning dialog each time until the user ticks its hide option,
            /// which is then saved; the controller's own setter has already hidden the status bar
            /// by then.
            /// </summary>
            public bool MinimalisticMode
            {
                get => _Controller.MinimalisticMode;
                set
                {
                    _Controller.MinimalisticMode = value;
                    if (value && _Controller.Settings.ShowMinimalisticModeWarning)
                    {
                        using (var dlg = new MinimalisticWarningDialog())
                        {
                            dlg.ShowDialog();
                            _Controller.Settings.ShowMinimalisticModeWarning = !dlg.HideNextTime;
                            _Controller.Settings.Save();
                        }
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Forwards to the controller, which raises its own notification; this class raises
            /// none for it.
            /// </summary>
            public bool FullScreenMode { get => _Controller.FullScreenMode; set => _Controller.FullScreenMode = value; }
        }

        /// <summary>
        /// Status bar model. A 250 ms dispatcher timer calls RefreshAndSendKeepalives, which
        /// rebuilds the status text and transfer progress for the active session and sends
        /// keepalives on every session.
        /// </summary>
        public class ToolStripImpl : INotifyPropertyChanged, IDisposable
        {
            string _Status1;
            public event PropertyChangedEventHandler PropertyChanged;
            public string Status1 { get => _Status1; set { _Status1 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status1")); } }

            string _Status2;
            public string Status2 { get => _Status2; set { _Status2 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status2")); } }
            Visibility _ProgressVisibility;
            public Visibility ProgressVisibility { get => _ProgressVisibility; set { _ProgressVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressVisibility")); } }
            readonly MainWindowController _Controller;
            readonly System.Windows.Threading.DispatcherTimer _Timer;

            public ToolStripImpl(MainWindowController controller, System.Windows.Threading.Dispatcher dispatcher)
            {
                _Controller = controller;
                // The timer runs from construction until Dispose turns it off, so refreshes and
                // keepalives happen about four times per second.
                _Timer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(250), IsEnabled = true };
                _Timer.Tick += (s, e) => RefreshAndSendKeepalives();
            }

            Visibility _StatusBarVisibility;
            public Visibility StatusBarVisibility { get => _StatusBarVisibility; set { _StatusBarVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StatusBarVisibility")); } }
            /// <summary>
            /// Also called directly on session switches. With no live session it shows a fixed
            /// message and stops. Otherwise it builds SCP progress and byte counters, then pings
            /// every session. Errors there are ignored per session, and any other error is shown as
            /// Status1.
            /// </summary>
            public void RefreshAndSendKeepalives()
            {
                try
                {
                    _Controller._Window.UpdateContextMenu();
                    var aSession = _Controller.ActiveSession;
                    if (aSession?.Session == null)
                    {
                        Status1 = "No active session";
                        Status2 = null;
                        ProgressVisibility = Visibility.Collapsed;
                        return;
                    }

                    // Without an SCP controller the default statistics count zero transfers, which
                    // takes the "No transfers" branch.
                    var stats = _Controller.ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics() ?? default(SCPController.SCPStatistics);

                    if (stats.TotalActiveOrQueuedTransfers == 0)
                    {
                        Status1 = $"SCP: No transfers";
                        ProgressVisibility = Visibility.Collapsed;
                    }
                    else
                    {
                        ProgressVisibility = Visibility.Visible;
                        if (aSession.TransferManager.IsPaused)
                            Status1 = $"SCP: paused ({TextHelpers.FormatByteSize(stats.TotalDone, false)}/{TextHelpers.FormatByteSize(stats.TotalSize, false)})";
                        else
                        {
                            Status1 = $"SCP: {stats.TotalTransfers} transfers ({TextHelpers.FormatByteSize(stats.TotalDone, false)}/{TextHelpers.FormatByteSize(stats.TotalSize, false)})";
                            // Keeps the ratio in range: a total of 0 becomes 1 to avoid dividing
                            // by zero, and done larger than total resets to 0. For example, 300 of
                            // 1200 bytes gives 0.25.
                            if (stats.TotalSize == 0)
                                stats.TotalSize = 1;
                            if (stats.TotalDone > stats.TotalSize)
                                stats.TotalDone = 0;
                        }

                        Progress = (double)stats.TotalDone / stats.TotalSize;
                    }

                    // Status2 shows the connection's total bytes written and read, independent of
                    // SCP transfers.
                    var st = aSession.Session.TransferCounters;
                    Status2 = $"{TextHelpers.FormatByteSize(st.Written, false)}B sent, {TextHelpers.FormatByteSize(st.Read, false)}B received";
                    foreach (var session in _Controller.AllSessions)
                    {
                        try
                        {
                            session.Session?.SendKeepalive();
                        }
                        catch
                        {
                        }
                    }

                }
                catch(Exception ex)
                {
                    Status1 = ex.Message;
                    Status2 = null;
                    ProgressVisibility = Visibility.Collapsed;
                }
            }


            double _Progress;
            public double Progress
            {
                get => _Progress; set
                {
                    _Progress = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Progress"));
                }
            }

            /// <summary>
            /// Disposal only stops the timer; the controller and bindings are left as they are.
            /// </summary>
            public void Dispose()
            {
                _Timer.IsEnabled = false;
            }
        }
        /// <summary>
        /// Terminal type string passed when opening shell channels in CreateNewTerminal.
        /// </summary>
        const string TermName = "xterm";
    }
}

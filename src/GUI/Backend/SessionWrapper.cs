/*
 * Wraps one SSH connection as a host for tabs: terminal pages, editor pages, and pseudo tabs that
 * act as buttons and run a handler when selected. Real pages are always inserted before the first
 * pseudo tab, so the shortcuts stay at the end. The _TabUpdateInProgress counter stops pseudo-tab
 * handlers from firing while tabs are inserted or removed by code. When the connection drops, a
 * SessionFixer marks the session inactive and hides the shortcuts; a successful reconnect goes
 * back through AttachNewSession. Ctrl+Tab moves through a most-recently-used list that is kept up
 * to date from collection-change events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using VisualTTY;

namespace SmarTTY.GUI.Backend
{
	public class SessionWrapper : INotifyPropertyChanged, IDisposable, ICloseableElement, ISessionContext, ISSHCommandRunner
	{
		readonly MainWindowController _Controller;

		public string Title => Settings?.HostName;
		public string TitleWithStatus
		{
			get
			{
				string result = Title;
				if (IsInactive)
					result += " [inactive]";
				return result;
			}
		}

		public IconType Icon => Session == null ? IconType.Add : IconType.Terminal;

		public SshConnection Session { get; private set; }

		public FileTransferManager TransferManager { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public bool HideHeaders => _Controller.HideTabHeaders;
		public void RaiseHideHeadersChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));

		public SSHConnectionSettings Settings;

		private int _ActiveTabIndex;

		/// <summary>
		/// The previous tab is captured before the index changes, so that a pseudo tab's handler
		/// receives the tab that was selected before it. The value is not range-checked; an
		/// out-of-range index just makes ActiveTab null.
		/// </summary>
		public int ActiveTabIndex
		{
			get { return _ActiveTabIndex; }
			set
			{
				ITabContext oldSelection = null;
				if ((_ActiveTabIndex >= 0) && (_ActiveTabIndex < Tabs.Count))
					oldSelection = Tabs[_ActiveTabIndex];

				_ActiveTabIndex = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTabIndex)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTab)));
				// Handlers fire only for selections made by the user, never while
				// CreateNewTerminalPage, AddNewFileEditorOrThrow or CloseFirstMatchingPage is
				// moving tabs.
				if (_TabUpdateInProgress == 0)
					(ActiveTab as PseudoTabContext)?.ActivationHandler?.Invoke(oldSelection);
				_Controller.OnActiveTabChanged(this, ActiveTab);
			}
		}

		public ITabContext ActiveTab => ((_ActiveTabIndex >= 0) && (_ActiveTabIndex < Tabs.Count)) ? Tabs[_ActiveTabIndex] : null;
		public SCPController SCPController { get; }
		public ObservableCollection<ITabContext> Tabs { get; } = new ObservableCollection<ITabContext>();
		/// <summary>
		/// This is a nesting counter rather than a flag, so overlapping updates only re-enable
		/// handlers once every one of them has finished.
		/// </summary>
		private int _TabUpdateInProgress;
		/// <summary>
		/// Index 0 is the most recently used page. Pseudo tabs are never added here.
		/// </summary>
		List<ITabContext> _PagesInLastUsedOrder = new List<ITabContext>();
		PseudoTabContext[] _NewTabShortcuts;

		private bool _IsInactive;
		object _Sync = new object();

		public SessionWrapper(MainWindowController controllerImpl, SshConnection session, SSHConnectionSettings connectionSettings)
		{
			SCPController = new SCPController(this);
			_Controller = controllerImpl;
			if (session != null)
				AttachNewSession(session);
			Settings = connectionSettings;
			Tabs.CollectionChanged += Tabs_CollectionChanged;
			// The Open shortcut passes the previously active tab to OpenFile, which comes from the
			// oldSelection argument in the ActiveTabIndex setter.
			_NewTabShortcuts = new[]
			{
					new PseudoTabContext
					{
						Icon = IconType.Add,
						ActivationHandler = t => CreateNewTerminalPage(),
						ToolTip = "Open another terminal tab within session"
					},
					new PseudoTabContext
					{
						Icon = IconType.AddVirtual,
						ActivationHandler = t => CreateNewTerminalPage(virtualMode:true),
						ToolTip = "Open another Smart Terminal tab"
					},
					new PseudoTabContext
					{
						Icon = IconType.Open,
						ActivationHandler = t => _Controller.MenuCommandHandlers.OpenFile(t),
						ToolTip = "Edit a file on the remote machine"
					}
				};
			foreach (var t in _NewTabShortcuts)
				Tabs.Add(t);
		}


		/// <summary>
		/// Returns early for the same connection, so the live connection is not disposed. Otherwise
		/// it replaces and disposes the old connection and transfer manager, then tells every tab
		/// to rebind.
		/// </summary>
		private void AttachNewSession(SshConnection session)
		{
			if (session == Session)
				return;
			Session?.Dispose();
			Session = session;
			TransferManager?.Dispose();
			TransferManager = new FileTransferManager { Connection = session, AskWarning = MessageBoxes.AskWarn };
			session.ClientFactory = _Controller.CreateX11Connection;
			session.Disconnected += (s, e) =>
			{
				// The disconnect callback posts its work through the controller's BeginInvoke.
				// Creating the fixer sets IsInactive to true.
				_Controller.BeginInvoke(new Action(() =>
				{
					Fixer = new SessionFixer(this);
				}));
			};
			foreach (var tab in Tabs)
			   tab.OnSessionReconnected(session);
			// The analyzer is rebuilt only if one was already requested. Otherwise ProvideAnalyzer
			// creates it lazily against the current Session.
			if (_Analyzer != null)
				lock (_Sync)
					_Analyzer = new SessionAnalyzer(this, session);
			// Marking the session active again restores the shortcut tabs after a reconnect.
			IsInactive = false;
		}

		public bool IsInactive
		{
			get => _IsInactive;
			set
			{
				// The equality check keeps the shortcuts from being added or removed twice.
				if (_IsInactive == value)
					return;
				_IsInactive = value;
				if (!value)
				{
					foreach (var t in _NewTabShortcuts)
						Tabs.Add(t);
				}
				else
				{
					foreach (var t in _NewTabShortcuts)
						Tabs.Remove(t);
				}
				foreach (var tab in Tabs)
					tab.OnSessionInactiveChanged(value);
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInactive)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleWithStatus)));
			}
		}

		//Sets up the event handlers for the given channels
		public void AttachChannelToControl(TerminalEmulator ctl, Libssh2Channel chn, bool isAutoLaunchedCommand)
		{
			// One decoder instance serves every chunk from this channel, so any state it keeps
			// carries from one chunk to the next.
			var textReader = new Utf8ChunkDecoder();
			chn.DataReceived += (s, d, o, l, i) =>
			{
				AppendText(ctl, textReader.Decode(d, o, l), d, o, l);
			};
			// A command that was launched automatically asks before its tab closes. An interactive
			// shell closes its tab subject to the AutoCloseTabs setting.
			if (isAutoLaunchedCommand)
			{
				chn.Closed += s => _Controller.BeginInvoke(new Action(() =>
				{
					if(MessageBoxes.Ask("The command has exited. Close tab?"))
						CloseTabPageForControl(ctl);
				}));
			}
			else
			{
				chn.Closed += s => _Controller.BeginInvoke(new Action(() =>
				{
					CloseTabPageForControl(ctl, true);
				}));
			}
			// Asynchronous reading is switched on only after the data and close handlers are
			// attached.
			chn.ReadAsyncEnabled = true;
			chn.ResizePty(ctl.CellGridSize.Width, ctl.CellGridSize.Height, 0, 0);
		}

		public EditorTabContext TryActivateEditorForFile(string fn)
		{
			// Matching uses exact string equality on the normalized path. The first editor found
			// is activated.
			fn = SlashPath.NormalizePath(fn);
			for (var index = 0; index < Tabs.Count; index++)
			{
				if (!(Tabs[index] is EditorTabContext editorTab))
					continue;
				if (editorTab.FilePath == fn)
				{
					ActiveTabIndex = index;
					return editorTab;
				}
			}

			return null;
		}

		void AppendText(TerminalEmulator ctl, string text, byte[] data, int offset, int length)
		{
			// Any exception from the terminal or its log is discarded, so the channel's data
			// callback keeps running.
			try
			{
				ctl.EnqueueText(text);
				ctl.WriteLog(data, offset, length);
			}
			catch
			{ }
		}

		public void ExpandHomeDirIfNeeded(ref string dir)
		{
			// Only a bare "~" is expanded, by running pwd on a fresh channel. If that fails, dir
			// stays "~".
			if (dir == "~")
			{
				try
				{
					using (var proc = Session.OpenChannel("pwd", null, ChannelMode.Default))
					using (var reader = new StreamReader(proc.StandardOutput))
						dir = reader.ReadLine();
				}
				catch
				{ }
			}
		}

		public void DoUploadFile(string file, string remoteDir)
		{
			LastDownloadDir = SlashPath.GetDirectory(file);
			string fileName = Path.GetFileName(file);
			// TrimEnd removes every trailing slash, so "/home/u/" with "a.txt" gives
			// "/home/u/a.txt", and "/" gives "/a.txt".
			string target = remoteDir.TrimEnd('/') + "/" + fileName;

			var transfer = TransferManager.CreateSimpleUploadTransfer(file, target, null, true);
			if (transfer == null)
				return;

			SCPController.AddTransfer(transfer);
		}


		public void ExecuteAsyncCommand(string command, string args, ref IPipeSession job)
		{
			// Command and arguments are joined with one space. job is assigned only when a channel
			// opens; otherwise it is left as it was.
			var process = Session.OpenChannel(command + " " + args, null, ChannelMode.Default);
			if (process != null)
				job = new CapturedCommand(process);
		}

		public void CloseTabPageForControl(TerminalEmulator ctl, bool autoInvoked = false)
		{
			// Closes triggered by the channel itself honour AutoCloseTabs. Closing the last real
			// page also closes the session.
			if (autoInvoked && !_Controller.Settings.AutoCloseTabs)
				return;
			CloseFirstMatchingPage(tab => (tab as NormalTabContext)?.Terminal == ctl, closeSessionIfEmpty:true);
		}

		public void UploadFiles(string[] files)
		{
			// The expanded default directory is saved back to the settings, but the active
			// terminal's current directory takes priority when one can be found.
			string dir = _Controller.Settings.DefaultUploadDirectory;
			ExpandHomeDirIfNeeded(ref dir);
			_Controller.Settings.DefaultUploadDirectory = dir;
			string targetDir = TryExtractCurrentDir(null);
			if (targetDir == null)
				targetDir = _Controller.Settings.DefaultUploadDirectory;
			foreach (var file in files)
			   DoUploadFile(file, targetDir);
		}

		public string TryExtractCurrentDir(ITabContext activeTab = null)
		{
			// Only terminal pages have a terminal; editor and pseudo tabs give null.
			// _CachedHomeDir is passed by ref so the resolver can fill and reuse it.
			var terminal = ((activeTab ?? ActiveTab) as NormalTabContext)?.Terminal;
			if (terminal == null)
				return null;
			return DirectoryResolver.TryExtract(terminal, Session, ref _CachedHomeDir);
		}

		public string LastUsedOpenDir;
		public string CurrentDirDuringLastOpen;

		public string LastDownloadDir;
		SessionFixer _Fixer;
		private string _CachedHomeDir;

		public SessionFixer Fixer
		{
			get { return _Fixer; }
			set
			{
				_Fixer?.Dispose();
				_Fixer = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Fixer)));
			}
		}

		private void Tabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{

			// New real pages go to the front of the MRU list and removed pages are dropped from
			// it. Replace, Move and Reset actions are ignored.
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (var t in e.NewItems.OfType<ITabContext>().Where(i => !(i is PseudoTabContext)))
						_PagesInLastUsedOrder.Insert(0, t);
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (var t in e.OldItems.OfType<ITabContext>())
						_PagesInLastUsedOrder.Remove(t);
					break;
			}
		}

		internal RemoteOpenFileDialog CreateRemoteOpenFileDialog()
		{
			string dir = TryExtractCurrentDir() ?? LastDownloadDir;

			var dialog = new RemoteOpenFileDialog
			{
				InitialDir = dir
			};
			dialog.CreateProcess += ExecuteAsyncCommand;
			return dialog;
		}

		/// <summary>
		/// Index of the first pseudo tab, or Tabs.Count if there is none. For example, [terminal,
		/// editor, +, +virtual, open] gives 2.
		/// </summary>
		int FirstPseudoPage => Enumerable.Range(0, Tabs.Count).Where(i => Tabs[i] is PseudoTabContext).DefaultIfEmpty(Tabs.Count).First();

		private bool _ShowNewSessionTab;
		public bool ShowNewSessionTab
		{
			get => _ShowNewSessionTab;
			set
			{
				if (_ShowNewSessionTab == value)
					return;
				_ShowNewSessionTab = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowNewSessionTab)));
				// The new-session shortcut is appended after the existing shortcuts. Removing it
				// never closes the session.
				if (value)
					Tabs.Add(new PseudoTabContext
					{
						IsNewSessionShortcut = true,
						Icon = IconType.New,
						ToolTip = "Connect to another target"
					});
				else
					CloseFirstMatchingPage(p => (p as PseudoTabContext)?.IsNewSessionShortcut == true, false);
			}
		}

		public string TitleWithUserName => Settings?.UserName + "@" + Settings?.HostName;
		public VirtualTerminalSettings VTSettings => _Controller.Settings.VirtualTerminal;

		public bool IsRoot => Settings.UserName == "root";

		/// <summary>
		/// Exceptions are shown to the user rather than passed on. The counter is restored in
		/// finally either way.
		/// </summary>
		public void CreateNewTerminalPage(bool virtualMode = false, InitialCommand command = default, string initialDirForVirtualMode = null)
		{
			try
			{
				_TabUpdateInProgress++;
				var ctl = _Controller.CreateNewTerminal(this, command, virtualMode, initialDirForVirtualMode);
				var item = new NormalTabContext(this, ctl);
				int index = FirstPseudoPage;
				Tabs.Insert(index, item);
				ActiveTabIndex = index;
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
			finally
			{
				_TabUpdateInProgress--;
			}
		}

		/// <summary>
		/// Unlike CreateNewTerminalPage, this lets exceptions reach the caller, as the name says.
		/// </summary>
		public EditorTabContext AddNewFileEditorOrThrow(RemoteFileSaver editor, string filePath)
		{
			try
			{
				_TabUpdateInProgress++;
				var item = new EditorTabContext(this, editor, filePath);
				int index = FirstPseudoPage;
				Tabs.Insert(index, item);
				ActiveTabIndex = index;
				return item;
			}
			finally
			{
				_TabUpdateInProgress--;
			}
		}


		public void DoDownloadFile(string file, string localDir, bool openWhenDone)
		{
			LastDownloadDir = SlashPath.GetDirectory(file);
			string fileName = Path.GetFileName(file);
			string fn = Path.Combine(localDir, fileName);
			// Downloading onto an existing local file goes ahead only if the user confirms the
			// overwrite.
			if (File.Exists(fn) && !MessageBoxes.AskWarn(fn + " already exists. Overwrite it?"))
				return;
			var transfer = TransferManager.CreateSimpleDownloadTransfer(file, fn, null, openWhenDone);
			if (transfer == null)
				return;
			SCPController.AddTransfer(transfer);
		}

		/// <summary>
		/// Only the first match is removed. It is disposed after it leaves the collection.
		/// </summary>
		public void CloseFirstMatchingPage(Predicate<ITabContext> pred, bool closeSessionIfEmpty)
		{
			for (int i = 0; i < Tabs.Count; i++)
			{
				var t = Tabs[i];
				if (pred(t))
				{
					// When the active tab is closed, selection moves one place left: closing index
					// 2 selects 1. At index 0 the selection stays at 0, which then points to the
					// following tab.
					if (ActiveTabIndex == i)
						ActiveTabIndex = Math.Max(0, ActiveTabIndex - 1);
					try
					{
						_TabUpdateInProgress++;
						Tabs.RemoveAt(i);
					}
					finally
					{
						_TabUpdateInProgress--;
					}
					t.Dispose();
					break;
				}
			}
			// This check runs even when nothing matched. FirstPseudoPage is 0 when no real pages
			// remain before the shortcuts, or when Tabs is empty.
			if (closeSessionIfEmpty && FirstPseudoPage == 0)
				_Controller.CloseSession(this);
		}

		public void Dispose()
		{
			Session?.Dispose();
			TransferManager?.Dispose();
		}

		bool m_bCtrlTabActive;
		int m_CtrlTabScrollIndex = 0;

		/// <summary>
		/// Entry 0 is the current page, so one forward press selects the page used before it. With
		/// three entries, forward goes 0→1→2→0 and Shift from 0 goes to 2. The MRU order is left
		/// unchanged until Ctrl is released.
		/// </summary>
		internal void OnCtrlTabPressed(bool bShift)
		{
			if (_PagesInLastUsedOrder.Count == 0)
			{
				return;
			}

			if (!bShift)
			{
				++m_CtrlTabScrollIndex;
				if (m_CtrlTabScrollIndex >= _PagesInLastUsedOrder.Count)
					m_CtrlTabScrollIndex = 0;
			}
			else
			{
				--m_CtrlTabScrollIndex;
				if (m_CtrlTabScrollIndex < 0)
					m_CtrlTabScrollIndex = _PagesInLastUsedOrder.Count - 1;
			}

			m_bCtrlTabActive = true;

			var index = Tabs.IndexOf(_PagesInLastUsedOrder[m_CtrlTabScrollIndex]);
			if (index != -1)
			{
				ActiveTabIndex = index;
			}
		}

		/// <summary>
		/// The page chosen while Ctrl was held moves to the front. With [A,B,C] and index 2, the
		/// list becomes [C,A,B] and the index resets to 0.
		/// </summary>
		internal void OnCtrlReleased()
		{
			if (!m_bCtrlTabActive)
			{
				return;
			}

			if (_PagesInLastUsedOrder.Count > 0 && m_CtrlTabScrollIndex >= 0 && m_CtrlTabScrollIndex < _PagesInLastUsedOrder.Count)
			{
				var tab = _PagesInLastUsedOrder[m_CtrlTabScrollIndex];
				_PagesInLastUsedOrder.RemoveAt(m_CtrlTabScrollIndex);
				_PagesInLastUsedOrder.Insert(0, tab);
			}
			m_CtrlTabScrollIndex = 0;
			m_bCtrlTabActive = false;
		}

		public void Close()
		{
			_Controller.CloseSession(this);
			_Analyzer?.Dispose();
		}

		SessionAnalyzer _Analyzer = null;
		/// <summary>
		/// Created once under the lock, which it shares with AttachNewSession's rebuild.
		/// </summary>
		public SessionAnalyzer ProvideAnalyzer()
		{
			lock (_Sync)
			{
				if (_Analyzer == null)
					_Analyzer = new SessionAnalyzer(this, Session);
			}
			return _Analyzer;
		}

		/// <summary>
		/// Returns null when RunCommandLines returns null.
		/// </summary>
		public string[] RunCommand(string command)
			=> Session.RunCommandLines(command, true, null)?.ToArray();

		/// <summary>
		/// Created when the connection drops, and its constructor marks the session inactive.
		/// Ignore clears Fixer, which disposes this instance but leaves the session inactive.
		/// </summary>
		public class SessionFixer : IDisposable, INotifyPropertyChanged
		{
			SessionWrapper _Session;

			public SessionFixer(SessionWrapper sessionWrapper)
			{
				_Session = sessionWrapper;
				sessionWrapper.IsInactive = true;
			}

			public string HostName => _Session.Title;

			public void Close() => _Session._Controller.CloseSession(_Session);
			public void Ignore() => _Session.Fixer = null;

			public event PropertyChangedEventHandler PropertyChanged;

			ConnectionSelectionWindow.ControllerImpl _ReconnectionController;
			public ConnectionSelectionWindow.ControllerImpl Reconnector => _ReconnectionController;

			/// <summary>
			/// The reconnection controller is created once and reused for repeated attempts.
			/// Raising Reconnector lets the UI show it after the first attempt.
			/// </summary>
			public void Reconnect()
			{
				if (_ReconnectionController == null)
				{
					_ReconnectionController = new ConnectionSelectionWindow.ControllerImpl(_Session._Controller.Dispatcher,
						false, null, new CommonGUIPreferences { ProbeConnections = false }, true);
					_ReconnectionController.SessionCreated += _ReconnectionController_SessionCreated;
				}
				_ReconnectionController.BeginSSHConnection(_Session.Settings);
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reconnector)));
			}

			/// <summary>
			/// The work is posted to the controller's thread. Attaching the new connection makes
			/// the session active again. Clearing Fixer then disposes this fixer and its
			/// reconnection controller.
			/// </summary>
			private void _ReconnectionController_SessionCreated()
			{
				if (_ReconnectionController?.CreatedSession != null)
				{
					_Session._Controller.BeginInvoke(new System.Action(() =>
					{
						_Session.AttachNewSession(_ReconnectionController.CreatedSession);
						_Session.Fixer = null;
					}));
				}
			}

			public void Dispose()
			{
				_ReconnectionController?.Dispose();
			}
		}
	}
}

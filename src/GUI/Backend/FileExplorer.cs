/*
 * Backs a file-list panel for a terminal session by listing the terminal's current remote
 * directory over an SSH channel and exposing a filtered, sorted view for data binding. A
 * ListOperation gathers the channel's output. When the channel closes, a background thread parses
 * and sorts the output and passes it to ProcessListResult. A listing starts only when the panel is
 * active and the cached result belongs to another directory, unless Refresh forces one. Directory
 * changes, filter edits and activation all end in FilteredItems being recomputed and announced
 * through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SmarTTY.GUI.Backend
{
	public class FileExplorer : INotifyPropertyChanged, ICloseableElement, IDisposable
	{
		private class ListResult
		{
			public string Directory;
			public RemoteListing.FileEntry[] Result = null;
			public Exception Exception = null;
		}

		private class ListOperation : IDisposable
		{
			public readonly SshSession Session;
			private Libssh2Channel _Channel;
			private string _Directory;
			private FileExplorer _Explorer;
			private List<byte> _AllData = new List<byte>();

			public ListOperation(string directory, SshSession session, FileExplorer explorer)
			{
				Session = session;
				_Directory = directory;
				_Explorer = explorer;
			}

			public void Start()
			{
				var listCommand = RemoteListing.LsParser.BuildCommand(_Directory, true, false, false);
				var channel = Session.OpenChannel(listCommand, null, ChannelMode.Default);
				_Channel = channel;
				channel.DataReceived += Channel_ChannelDataReceived;
				channel.Closed += Channel_ChannelClosed;
				channel.ReadAsyncEnabled = true;
			}

			private void Channel_ChannelDataReceived(object sender, byte[] data, int offset, int length, int streamID)
			{
				// Output arrives in chunks, so the raw bytes are kept and decoded only once the
				// channel closes; a UTF-8 character split across two chunks is therefore decoded
				// whole.
				_AllData.AddRange(data.Skip(offset).Take(length));
			}

			/// <summary>
			/// Sorts directories before files, then ".." first, then names not starting with a dot
			/// before dot-prefixed ones, then by invariant-culture name. For example, "b.txt",
			/// ".bashrc", "src" and ".." (parsed as a directory) sort as "..", "src", "b.txt",
			/// ".bashrc".
			/// </summary>
			static int FileEntryComparer(RemoteListing.FileEntry x, RemoteListing.FileEntry y)
			{
				if (x.IsDirectory != y.IsDirectory)
				{
					if (x.IsDirectory) return -1;
					return 1;
				}
				if (x.Name == ".." || y.Name == "..")
				{
					if (x.Name != y.Name)
					{
						if (x.Name == "..") return -1;
						return 1;
					}
				}
				bool xHidden = x.Name.StartsWith(".");
				bool yHidden = y.Name.StartsWith(".");
				if (xHidden != yHidden)
				{
					if (!xHidden) return -1;
					return 1;
				}
				return StringComparer.InvariantCulture.Compare(x.Name, y.Name);
			}

			private void Channel_ChannelClosed(object sender)
			{
				// Disposal, parsing and ProcessListResult run on a new thread rather than inside
				// the Closed callback, so the explorer receives results on that thread.
				new Thread(() => {
					try
					{
						_Channel.Dispose();
					}
					catch
					{
					}
					try {
						// Drops lines that parse to a null Name, the "." entry, and ".." when
						// listing "/". For example, output for "/home" keeps "..", while output
						// for "/" does not.
						var allEntries =
							System.Text.Encoding.UTF8.GetString(_AllData.ToArray())
							.Split('\n')
							.Select(RemoteListing.LsParser.ParseLine)
							.Where(e => e.Name != null && e.Name != "." && (_Directory != "/" || e.Name != ".."))
							.ToList();
						allEntries.Sort(FileEntryComparer);
						_Explorer.ProcessListResult(new ListResult { Result = allEntries.ToArray(), Directory = _Directory });
					}
					catch (Exception ex)
					{
						// A failed parse still produces a result, so ProcessListResult clears
						// _PendingList and a later listing is not blocked.
						_Explorer.ProcessListResult(new ListResult { Exception = ex, Directory = _Directory });
					}
				}).Start();
			}

			public void Dispose()
			{
				_Channel.Dispose();
			}
		}

		private SmartTerminal _Control;
		private ItemWrapper[] _FilteredItems = null;
		private string _Filter = null;
		private string _ProgressText = null;
		private ListOperation _PendingList = null;
		private object _PendingListLock = new object();
		private string _WorkingDirectory;
		private bool _IsVisible = false;
		private bool _IsActive = false;
		private ListResult _LastListResult = null;

		public class ItemWrapper
		{
			public readonly RemoteListing.FileEntry Entry;
			public readonly string FullPath;

			public ItemWrapper(RemoteListing.FileEntry item, string baseDir)
			{
				Entry = item;
				FullPath = SlashPath.CombinePaths(baseDir, Entry.Name);
			}

			public string Name { get { return Entry.Name; } }

			public ItemIcon Icon
			{
				get
				{
					if (Entry.IsDirectory)
						return ItemIcon.Folder;
					return ItemIcon.File;
				}
			}

			public string Size
			{
				get
				{
					if (Entry.IsDirectory)
						return "<dir>";
					return TextHelpers.FormatByteSize(Entry.Size, false);
				}
			}

			public override string ToString()
			{
				return this.Entry.Name;
			}
		}

		public enum ItemIcon
		{
			File,
			Folder
		}

		public string Title { get => "File List"; }

		public FileExplorer(SmartTerminal vtc)
		{
			_Control = vtc;
			vtc.DirectoryChanged += _Control_WorkingDirectoryChanged;
			_WorkingDirectory = vtc.CurrentDirectory;
		}

		public void GoToDirectory(string name)
		{
			try
			{
				_Control.ChangeDirectory(name);
				// The Filter setter recomputes FilteredItems, so clearing it also refreshes the
				// view.
				this.Filter = "";
			}
			catch (System.Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		/// <summary>
		/// A result for a directory that is no longer the working directory means the directory
		/// changed during the listing, so ProvideFileList starts one for the new directory. The
		/// stale result is still cached first, which lets ProvideFileList see that it is outdated.
		/// </summary>
		void ProcessListResult(ListResult listResult)
		{
			bool curdir;
			lock (_PendingListLock)
			{
				_PendingList = null;
				curdir = listResult?.Directory == _WorkingDirectory;
				_LastListResult = listResult;
			}
			if (curdir)
			{
				ProgressText = null;
				UpdateFilteredItems();
			}
			else
			{
				ProvideFileList();
			}
			ProgressText = null;
		}
		internal void Refresh()
		{
			ProvideFileList(true);
		}

		private void UpdateFilteredItems()
		{
			// Keeps names containing the filter text, ignoring case; an empty or null filter keeps
			// every entry. A failed listing has a null Result, so FilteredItems becomes null.
			this.FilteredItems = _LastListResult?.Result?.Where(
				i => string.IsNullOrEmpty(_Filter) || i.Name.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1)
				?.Select(i => new ItemWrapper(i, _WorkingDirectory))?.ToArray();
		}

		public ItemWrapper[] FilteredItems {
			get { return _FilteredItems; }
			set
			{
				_FilteredItems = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilteredItems)));
			}
		}

		public string Filter {
			get { return _Filter; }
			set
			{
				_Filter = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Filter)));
				UpdateFilteredItems();
			}
		}

		private void ProvideFileList(bool forceRefresh = false)
		{
			try
			{
				ListOperation operation;

				lock (_PendingListLock)
				{
					// Without forcing, nothing happens when the cache already matches the working
					// directory or the panel is inactive.
					if (!forceRefresh)
					{
						if (_LastListResult?.Directory == _WorkingDirectory || !_IsActive)
							return;
					}

					// At most one listing runs per session, and this blocks even a forced refresh.
					// A pending operation from a different session does not block a new one.
					if ((_PendingList != null) && (_PendingList?.Session == _Control.Session))
						return; // Already running
					_PendingList = operation = new ListOperation(_WorkingDirectory, _Control.Session, this);
				}
				ProgressText = "Loading...";
				operation.Start();

			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		public string ProgressText {
			get { return _ProgressText; }
			set
			{
				_ProgressText = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void _Control_WorkingDirectoryChanged(string dir)
		{
			_WorkingDirectory = dir;
			ProvideFileList();
		}

		public bool IsVisible {
			get => _IsVisible;
			set {
				_IsVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}

		public Visibility MenuCommandVisibility => Visibility.Visible;

		internal void Show()
		{
			IsVisible = true;
		}

		public bool IsActive {
			get => _IsActive;
			set {
				_IsActive = value;
				// Activating the panel lists the directory only if the cached result is stale;
				// deactivating makes ProvideFileList return early.
				ProvideFileList();
			}
		}

		public void Close()
		{
			IsVisible = false;
		}

		public void Dispose()
		{
			// Disposing closes the channel of a listing that is still in flight.
			_PendingList?.Dispose();
		}
	}
}

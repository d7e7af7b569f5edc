/*
 * Code-behind for a file list bound to a FileExplorer. It turns mouse, keyboard and menu input
 * into directory navigation, or into FileActionRequested events (open or download) for the host to
 * handle. Selection changes decide which commands are shown, and they reselect the first item when
 * the selection empties. Focus moves are deferred through the dispatcher. The filter box is sized
 * to fill the toolbar space its sibling items leave free.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmarTTY.GUI.Backend;
using VisualTTY;
using MenuItem = System.Windows.Controls.MenuItem;

namespace SmarTTY.GUI
{
	public partial class FileListControl : UserControl
	{
		public event EventHandler FocusRequested;
		public event EventHandler<FileEventArgs> FileActionRequested;

		/// <summary>
		/// Nesting depth of the SelectionChanged handler: setting SelectedItem inside it re-enters
		/// the handler, and the cap of 5 stops that recursion.
		/// </summary>
		private int _SelDepth = 0;

		public FileListControl()
		{
			InitializeComponent();

			ResizeFilter();
		}

		private void OpenFile_Click(object sender, RoutedEventArgs e)
		{
			ActivateSelection();
		}

		private void DownloadFile_Click(object sender, RoutedEventArgs e)
		{
			// Directories in the selection are skipped; one Download event is raised per selected
			// file.
			foreach (var item in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>())
				if (!item.Entry.IsDirectory)
					FileActionRequested?.Invoke(this, new FileEventArgs() { Event = FileEvent.Download, FullPath = item.FullPath });
		}


		private void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				_SelDepth++;
				var dir = false;
				var file = false;
				foreach (var item in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>())
					if (item.Entry.IsDirectory)
						dir = true;
					else
						file = true;
				// Download and Edit show only when at least one file is selected, and Navigate
				// only when at least one directory is.
				cmdDownload.Visibility = file ? Visibility.Visible : Visibility.Collapsed;
				cmdEdit.Visibility = file ? Visibility.Visible : Visibility.Collapsed;
				cmdNavigate.Visibility = dir ? Visibility.Visible : Visibility.Collapsed;

				// When the selection becomes empty while items exist, the first item is selected
				// again so keyboard use can continue.
				if (TransferList.SelectedItems.Count == 0 && TransferList.Items.Count > 0 && _SelDepth < 5)
				{
					TransferList.SelectedItem = TransferList.Items[0];
					FocusFirstItem();
				}
			}
			finally
			{
				_SelDepth--;
			}
		}

		private void FocusFirstItem()
		{
			// Runs at ContextIdle so item containers have had a chance to be generated. Focus
			// moves only when the window itself holds keyboard focus, so focus on another control
			// is left alone.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					var el = TransferList.ItemContainerGenerator.ContainerFromIndex(0);
					if (Keyboard.FocusedElement is Window)
					{

						if (el is IInputElement iel)
							FocusManager.SetFocusedElement(this, iel);
						FocusRequested?.Invoke(this, EventArgs.Empty);
					}
				}
				catch { }
			}), System.Windows.Threading.DispatcherPriority.ContextIdle);
		}

		private void ListView_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					ActivateSelection();
					break;
				case Key.Back:
					var b = DataContext as FileExplorer;
					b?.GoToDirectory("..");
					break;
			}
		}
		private void ActivateSelection()
		{
			try
			{
				// ToArray takes a snapshot, so navigation or event handlers that change the
				// selection don't disturb the loop.
				foreach (var selection in TransferList.SelectedItems.OfType<FileExplorer.ItemWrapper>().ToArray())
				{
					if (selection.Entry.IsDirectory)
					{
						var b = DataContext as FileExplorer;
						b?.GoToDirectory(selection.Entry.Name);
					}
					else
					{
						// Files over 1 MiB (1,048,576 bytes) need confirmation; declining skips
						// only that file and the loop goes on with the rest.
						if (selection.Entry.Size > 1024 * 1024 && !MessageBoxes.Ask(selection.FullPath + " is " + selection.Size + " in size. Are you sure you want to edit it?"))
							continue;
						FileActionRequested?.Invoke(this, new FileEventArgs()
						{
							Event = FileEvent.Open,
							FullPath = selection.FullPath,
						});
					}
				}
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		private void TransferList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ActivateSelection();
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The explorer is marked active only while this control is visible.
			if (e.NewValue is bool vis)
			{
				var fe = DataContext as FileExplorer;
				if (fe != null)
					fe.IsActive = vis;
			}

			ResizeFilter();
		}

		/// <summary>
		/// Payload of FileActionRequested: the requested action and the full path of the file.
		/// </summary>
		public class FileEventArgs : EventArgs
		{
			public FileEvent Event;
			public string FullPath;
		}

		public enum FileEvent { Open, Download };

		private void ToolBar_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			ResizeFilter();
		}

		private void ResizeFilter()
		{
			try
			{
				// Sums the rounded-up widths of every toolbar item except the filter. For example,
				// a toolbar width of 400 and items totalling 150.2 (rounded up to 151) give a
				// filter width of 400 - 151 - 32 = 217.
				double width = Math.Ceiling(toolBar.Items.OfType<FrameworkElement>().Where(i => i != txtFilter).Sum(i => i.ActualWidth));
				// Zero means layout hasn't measured the items yet, so the current filter width is
				// kept.
				if (width == 0)
					return;
				txtFilter.Width = toolBar.ActualWidth - width - 32;
			}
			catch
			{ }
		}

		private void Navigate_Click(object sender, RoutedEventArgs e)
		{
			ActivateSelection();
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			var b = DataContext as FileExplorer;
			b?.Refresh();
		}

		private void ContentControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Whenever the control becomes enabled, the first item gets focus again.
			if (e.NewValue is bool b)
				if (b)
					FocusFirstItem();
		}
	}


}

/*
 * Drives a completion popup over a list of completion items. The list is filtered by a
 * case-insensitive substring, and the selection moves to the first item whose text starts with the
 * filter. ItemSelected is raised when an item is clicked, or chosen with Tab or Enter through
 * TryHandleKeyEvent. Items can arrive later through SetItemList or be replaced by an error through
 * DisplayException, and NoItemsHint explains an empty list in each state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using VisualTTY;
using Keys = System.Windows.Forms.Keys;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
namespace SmarTTY.GUI.Backend
{
    internal class SuggestionPopupController : INotifyPropertyChanged, CompletionPopup
    {
        /// <summary>
        /// View model for one popup row; it reads its text and icons from the wrapped completion
        /// entry.
        /// </summary>
        public class Item
        {
            public VirtualTerminalPopupItemIcon Icon => Entry.Icon;
            public string Text => Entry.DisplayText;
            public string ExtraText => Entry.Description;
            internal CompletionItem Entry;
            /// <summary>
            /// Only file or directory entries get a tip: directories open in another tab and files
            /// in the text editor.
            /// </summary>
            public string ShortcutTip
            {
                get
                {
                    var s = Entry.QuickInfo as VirtualTerminalPopupSummary.FileOrDirectoryInfo;
                    if (s != null)
                    {
                        if (s.IsDirectory)
                            return "Open in another tab";
                        else
                            return "Open in text editor";
                    }
                    return null;
                }
            }
            public ShortcutButtonIcon ShortcutIcon
            {
                get
                {
                    var s = Entry.QuickInfo as VirtualTerminalPopupSummary.FileOrDirectoryInfo;
                    if (s != null)
                    {
                        if (s.IsDirectory)
                            return ShortcutButtonIcon.Go;
                        else
                            return ShortcutButtonIcon.Open;
                    }
                    return ShortcutButtonIcon.None;
                }
            }
        }
        public enum ShortcutButtonIcon
        { None, Open, Go }
        /// <summary>
        /// Null while items are still loading or after an exception replaced them.
        /// </summary>
        private CompletionItem[] AllEntries;
        MainWindowController _Controller;
        CompletionRequest _Args;
        private System.Windows.Controls.Primitives.Popup _VirtualTerminalPopup;

        public bool IsDarkTheme => _Controller.Settings.Theme == SmarTTYTheme.Dark;
        public SuggestionPopupController(MainWindowController mainWindowController, CompletionRequest e, Popup popup)
        {
            AllEntries = e.Items;
            _Controller = mainWindowController;
            _Args = e;
            _VirtualTerminalPopup = popup;
            // IsOpen is cleared only by the popup's Closed event; Close just asks the popup to
            // close.
            IsOpen = true;

            popup.Closed += (s, e2) => IsOpen = false;
            UpdateFilteredItems();
        }

        public string NoItemsHint
        {
            get
            {
                // For an empty list the error message comes first. Next comes the loading text
                // while entries are null, and last a no-match message naming the filter.
                if ((Items?.Length ?? 0) == 0)
                {
                    if (_Exception != null)
                        return _Exception.Message;
                    else if (AllEntries == null)
                        return _Args.NoMatchesText ?? "Loading...";
                    else
                        return "No suggestions matching '" + _Filter + "' found";
                }
                return null;
            }
        }

        public string Title => _Args.PopupPath;

        public VirtualTerminalPopupIcon Icon => _Args.PopupType;



        private Item _SelectedItem;
        private string _Filter;
        private int _SelectedIndex;

        /// <summary>
        /// Remembers the pressed row so the following selection change can be recognised as a
        /// click.
        /// </summary>
        public void OnItemMouseDown(Item item) => _MouseDownItem = item;
        private Item _MouseDownItem;

        public event Action<CompletionItem, Keys> ItemSelected;
        public Item SelectedItem
        {
            get => _SelectedItem;
            set
            {
                _SelectedItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));

                // ItemSelected fires only when the selection lands on the item last pressed with
                // the mouse; other selection changes just move the highlight.
                if (value != null && value == _MouseDownItem)
                    ItemSelected?.Invoke(value.Entry, Keys.None);
            }
        }

        public int SelectedIndex
        {
            get => _SelectedIndex;
            set
            {
                _SelectedIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIndex)));
            }
        }
        private System.Windows.Point PointToRelative(double x, double y)
        {
            return _Controller.PointFromScreen(new System.Windows.Point(x, y));
        }
        /// <summary>
        /// Offers two placements, both converted from screen to window coordinates. The first puts
        /// the popup above the anchor with its bottom at Location.Y; the second puts it below, one
        /// item height down. Example: Location (300, 500), popup height 120 and item height 16 give
        /// screen points (300, 380) and (300, 516).
        /// </summary>
        internal CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
        {
            return new[]
            {
                new CustomPopupPlacement(PointToRelative(_Args.Location.X, _Args.Location.Y - popupSize.Height), PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(PointToRelative(_Args.Location.X, _Args.Location.Y + _Args.DefaultItemHeight), PopupPrimaryAxis.Vertical)
            };
        }
        public Item[] Items { get; private set; }
        public bool IsOpen { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public void UpdateFilteredItems()
        {
            var filter = _Filter;
            // Matching ignores case and may hit anywhere in the text, so filter 'conf' keeps both
            // 'Config.txt' and 'myconf'. A null or empty filter keeps every entry.
            Items = (AllEntries ?? new CompletionItem[0]).Where(e => string.IsNullOrEmpty(filter) || e.DisplayText.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1).Select(e => MakeItem(e, filter)).ToArray();

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoItemsHint)));

            // Items must be assigned before UpdateIndex, which reads it.
            UpdateIndex();
        }

        Item MakeItem(CompletionItem e, string filter)
        {
            return new Item() { Entry = e, };
        }

        public void SetFilter(string filter)
        {
            _Filter = filter;

            UpdateFilteredItems();
            UpdateIndex();
        }

        private void UpdateIndex()
        {
            if (Items.Length == 0)
            {
                SelectedIndex = -1;
                return;
            }

            int index = -1;
            for (int i = 0; i < Items.Length; i++)
            {
                // This prefix test is case-sensitive, unlike the filter. With filter 'co',
                // 'Config' passes the filter but is not selected, while 'config' is. If no item
                // starts with the filter, the index stays -1.
                if (Items[i].Text.StartsWith(_Filter ?? ""))
                {
                    index = i;
                    break;
                }
            }
            SelectedIndex = index;
        }

        public void Close()
        {
            _VirtualTerminalPopup.IsOpen = false;
        }

        public bool TryHandleKeyEvent(KeyEventArgs e)
        {
            if (!IsOpen)
                return false;

            switch (e.KeyCode)
            {
                case Keys.Up:
                    // Up and Down report handled even when the selection is already at an end of
                    // the list.
                    if (SelectedIndex > 0)
                        SelectedIndex--;
                    return true;
                case Keys.Down:

                    if (SelectedIndex < Items.Length - 1)
                        SelectedIndex++;
                    return true;
                case Keys.Tab:
                case Keys.Return:
                    // Tab and Enter are consumed only when an item is selected; otherwise false
                    // lets the caller process the key.
                    if (SelectedItem != null)
                    {
                        ItemSelected?.Invoke(SelectedItem.Entry, e.KeyCode);
                        return true;
                    }
                    break;
            }
            return false;
        }

        System.Exception _Exception;

        /// <summary>
        /// Clearing AllEntries empties Items, so NoItemsHint shows the exception message.
        /// </summary>
        public void DisplayException(Exception ex)
        {
            _Exception = ex;
            AllEntries = null;
            UpdateFilteredItems();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoItemsHint)));
        }

        public void SetItemList(CompletionItem[] items)
        {
            AllEntries = items;
            UpdateFilteredItems();
        }


        /// <summary>
        /// With onlyIfPrefixMatch, the default value comes back unless a non-empty filter is a
        /// case-sensitive prefix of the selection. With filter 'ls', selection 'lsof' is returned
        /// and 'als' is not.
        /// </summary>
        public CompletionItem GetSelectedItem(bool onlyIfPrefixMatch)
        {
            var s = SelectedItem;
            if (s == null)
                return default;

            if (onlyIfPrefixMatch)
            {
                if (string.IsNullOrEmpty(_Filter) || !s.Entry.DisplayText.StartsWith(_Filter))
                    return default;
            }

            return s.Entry;
        }
    }
}

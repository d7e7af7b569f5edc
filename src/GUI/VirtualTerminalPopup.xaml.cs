/*
 * Shows a suggestion list whose DataContext is a SuggestionPopupController. Mouse presses on items
 * are forwarded to that controller. Selection changes scroll the item into view and open one
 * shared tooltip showing the item's QuickInfo. Shortcut buttons pass file or directory info to the
 * MainWindowController. TooltipTemplateSelector picks the tooltip's template from the runtime type
 * of that QuickInfo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualTTY;
using SmarTTY.GUI.Backend;
using System.Windows.Threading;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for VirtualTerminalPopup.xaml
    /// </summary>
    public partial class VirtualTerminalPopup : UserControl
    {
        private MainWindowController _Controller;
        private ToolTip _ToolTip;
        public VirtualTerminalPopup(MainWindowController controller)
        {
            InitializeComponent();
            _Controller = controller;
            // One ToolTip from the control's "hint" resource is reused for every selected item
            // rather than created per item.
            _ToolTip = Resources["hint"] as ToolTip;
        }

        /// <summary>
        /// PreviewMouseDown tunnels, so this runs before the ListBox handles the press.
        /// OriginalSource is the innermost clicked element, whose DataContext is the rendered item;
        /// clicks off an item pass null to the controller.
        /// </summary>
        private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as SuggestionPopupController)?.OnItemMouseDown((e.OriginalSource as FrameworkElement)?.DataContext as SuggestionPopupController.Item);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The previous tooltip is closed first, so it never stays on the old item; it reopens
            // only when the new item has QuickInfo.
            _ToolTip.IsOpen = false;
            if ((e.AddedItems?.Count ?? 0) > 0)
            {
                ListBox lb;
                if ((lb = sender as ListBox) != null)
                {
                    object item = e.AddedItems[0];
                    // The item is scrolled on screen before asking for its container. If
                    // ContainerFromItem still returns nothing, no tooltip is shown.
                    lb.ScrollIntoView(item);
                    DependencyObject container = lb.ItemContainerGenerator.ContainerFromItem(item);
                    ListBoxItem lbItem;
                    if ((lbItem = container as ListBoxItem) != null)
                    {
                        SuggestionPopupController.Item castItem;
                        if((castItem = item as SuggestionPopupController.Item) != null && castItem.Entry.QuickInfo!=null)
                        {
                            // Deferring to ContextIdle lets layout from the scroll finish before
                            // the tooltip is placed against the container.
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                _ToolTip.PlacementTarget = lbItem;
                                _ToolTip.DataContext = castItem.Entry.QuickInfo;
                                _ToolTip.IsOpen = true;
                            }), DispatcherPriority.ContextIdle);
                        }
                    }
                }
            }
        }

        private void ShortcutButton_Click(object sender, RoutedEventArgs e)
        {
            VirtualTerminalPopupSummary.FileOrDirectoryInfo fdi;
            // Only items whose QuickInfo is a FileOrDirectoryInfo reach the controller; other info
            // kinds or a missing DataContext are ignored.
            if ((fdi = ((sender as FrameworkElement)?.DataContext as SuggestionPopupController.Item)?.Entry.QuickInfo as VirtualTerminalPopupSummary.FileOrDirectoryInfo) != null)
            {
                _Controller.HandleShortcut(fdi);
            }
        }
    }

    /// <summary>
    /// Chooses by QuickInfo type: PathInfo gets FullPathInfo, OptionInfo gets OptionInfo,
    /// FileOrDirectoryInfo gets FileInfo, and anything else falls back to the base selector.
    /// </summary>
    public class TooltipTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FullPathInfo { get; set; }
        public DataTemplate OptionInfo { get; set; }
        public DataTemplate FileInfo { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is VirtualTerminalPopupSummary.PathInfo)
                return FullPathInfo;
            if (item is VirtualTerminalPopupSummary.OptionInfo)
                return OptionInfo;
            if (item is VirtualTerminalPopupSummary.FileOrDirectoryInfo)
                return FileInfo;
            return base.SelectTemplate(item, container);
        }
    }
}

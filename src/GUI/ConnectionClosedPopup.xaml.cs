/*
 * The popup's buttons pass their clicks to Reconnect, Ignore or Close on the SessionFixer set as
 * DataContext; with no DataContext or one of another type, the null-conditional call does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for ConnectionClosedPopup.xaml
    /// </summary>
    public partial class ConnectionClosedPopup : UserControl
    {
        public ConnectionClosedPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler reads DataContext at click time, so a later change of context is honoured.
        /// </summary>
        private void Reconnect(object sender, RoutedEventArgs e)
        {
            (DataContext as Backend.SessionWrapper.SessionFixer)?.Reconnect();
        }

        private void Ignore(object sender, RoutedEventArgs e)
        {
            (DataContext as Backend.SessionWrapper.SessionFixer)?.Ignore();
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            (DataContext as Backend.SessionWrapper.SessionFixer)?.Close();
        }
    }
}

/*
 * A themed dialog that offers a choice between two terminal modes. The Smart button closes it with
 * DialogResult true and the Normal button closes it with false, which the caller reads from
 * ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using VisualTTY;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for VirtualTerminalIntroWindow.xaml
    /// </summary>
    public partial class VirtualTerminalIntroWindow : Window
    {
        private ResourceDictionary _ThemeDictionary;
        public VirtualTerminalIntroWindow(GlobalSettings settings)
        {
            InitializeComponent();
            // The theme is applied after InitializeComponent so the XAML content exists; the field
            // is passed by ref so ApplyTheme can replace its value.
            MainWindow.ApplyTheme(this, settings.Theme, ref _ThemeDictionary);
        }

        private void Smart_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and becomes
            // ShowDialog's return value.
            DialogResult = true;
        }

        private void Normal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

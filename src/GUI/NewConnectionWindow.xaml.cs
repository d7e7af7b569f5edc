using System;
using System.Windows;
using VisualTTY.Backend;

namespace SmarTTY.GUI
{
    //The WPF window of NewConnectionController ("Setup a new SSH connection..."); closes with DialogResult true once connected
    public partial class NewConnectionWindow : Window
    {
        public NewConnectionController Controller { get; }

        public NewConnectionWindow(NewConnectionController controller)
        {
            InitializeComponent();
            Controller = controller;
            DataContext = controller;
            txtPassword.Password = controller.Password ?? "";
            controller.CloseRequested += ok => DialogResult = ok;
            controller.ReportException += MessageBoxes.Exception;
        }

        void Connect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.Password = txtPassword.Password;
                Controller.Passphrase = txtPassphrase.Password;
                Controller.Connect();
            }
            catch (Exception ex)
            {
                MessageBoxes.Exception(ex);
            }
        }

        void Cancel_Click(object sender, RoutedEventArgs e) => Controller.Cancel();

        void Browse_Click(object sender, RoutedEventArgs e) => Controller.BrowseForKeyFile();
    }
}

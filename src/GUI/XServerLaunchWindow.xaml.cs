/*
 * Obtains a TCP connection to a local X server, showing a dialog to launch one when none answers
 * quickly. CreateX11ConnectionFromArbitraryThread first tries a short connect on the calling
 * thread. Otherwise it builds a ControllerImpl on the dispatcher around the pending attempt, shows
 * this window modally and returns the controller's SuccessfulSocket. The window starts the
 * controller on its first render and closes when the controller signals completion. ControllerImpl
 * reads and saves the X server choice through GlobalSettings.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using VisualTTY;
using System.Windows.Threading;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for XServerLaunchWindow.xaml
    /// </summary>
    public partial class XServerLaunchWindow : Window
    {
        private ResourceDictionary _ThemeDictionary;

        /// <summary>
        /// Feeds the base controller its initial X server choices from GlobalSettings and saves a
        /// new choice with Save.
        /// </summary>
        public class ControllerImpl:XServerLaunchController
        {
            private GlobalSettings _Settings;
            public ControllerImpl(TcpClient initialClient,IAsyncResult pendingConnection, GlobalSettings settings) : base(initialClient,pendingConnection)
            {
                _Settings = settings;
            }
            protected override XServerType InitialXServer => _Settings.XServer;
            protected override string InitialCustomXServer => _Settings.CustomXServerPath;
            protected override string XServerMode => _Settings.XMingMode;
            protected override void DoSaveSettings(XServerType xServer, string customXServerPath)
            {
                _Settings.XServer = xServer;
                _Settings.CustomXServerPath = customXServerPath;
                _Settings.Save();
            }
        }

        /// <summary>
        /// Ensures Start runs once even if ContentRendered is raised again.
        /// </summary>
        private bool _Loaded;
        public XServerLaunchWindow(ControllerImpl controller)
        {
            InitializeComponent();
            DataContext = Controller = controller;
            controller.SignalCompletion += Controller_SignalCompletion;
        }
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (!_Loaded)
            {
                _Loaded = true;
                Controller.Start();
            }
        }
        private void Controller_SignalCompletion()
        {
            // Close is marshalled onto the window's dispatcher, and any exception it throws is
            // swallowed.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    Close();
                }
                catch
                {
                }
            }));
        }
        public ControllerImpl Controller { get; }
        public static TcpClient CreateX11ConnectionFromArbitraryThread(Dispatcher dispatcher, GlobalSettings settings, Window parent)
        {
            TcpClient testClient = new TcpClient();
            // Port 6000 is the standard TCP port of X display 0.
            IAsyncResult connectionAttempt = testClient.BeginConnect("localhost", 6000, null,null);
            // The wait is capped at 300 ms; a connection completed in time and accepted by
            // EndConnect is returned without any UI.
            if (connectionAttempt.AsyncWaitHandle.WaitOne(300, false))
            {
                try
                {
                    testClient.EndConnect(connectionAttempt);
                    return testClient;
                }
                catch
                {
                    // A failed connect leaves no pending attempt for the controller. On timeout,
                    // the still-pending attempt is passed on instead.
                    connectionAttempt = null;
                }
            }
            // Invoke blocks the calling thread until the dialog closes, so the window is built on
            // the dispatcher's thread whatever thread calls this.
            return dispatcher.Invoke((Func<TcpClient>)(() =>
            {
                ControllerImpl controller = new ControllerImpl(testClient, connectionAttempt, settings);
                XServerLaunchWindow res = new XServerLaunchWindow(controller) { Owner = parent };
                // The theme must be applied before ShowDialog, which blocks until the window
                // closes.
                MainWindow.ApplyTheme(res, settings.Theme, ref res._ThemeDictionary);
                res.ShowDialog();
                return controller.SuccessfulSocket;
            }));
        }

        private void VCXSRV_Click(object sender, RoutedEventArgs e)
        {
            // Each button asks the controller to launch one server type; Custom is used for a
            // manually chosen program.
            Controller.StartXServer(XServerType.Vcxsrv);
        }
        private void XMING_Click(object sender, RoutedEventArgs e)
        {
            Controller.StartXServer(XServerType.XMing);
        }
        private void Manual_Click(object sender, RoutedEventArgs e)
        {
            Controller.StartXServer(XServerType.Custom);
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes without starting anything; the caller then receives SuccessfulSocket
            // as it stands.
            Close();
        }
    }
}

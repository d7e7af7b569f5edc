using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using VisualTTY;
using VisualTTY.Backend;
using VisualTTY.DeviceTerminal;

namespace SmarTTY.GUI
{
    //The start window (and File->New session): picks a saved connection or sets up a new one, then closes with the created session
    public partial class ConnectionSelectionWindow : Window
    {
        //An entry of the connection list (also the main window's '+' popup)
        public interface IConnectionSettingsWrapper
        {
            object Settings { get; }
            string Title { get; }
            ConnectionSelectionController.ConnectionEntry Entry { get; }
        }

        /// <summary>
        /// Adds the WPF parts: the list wrappers for binding, the setup dialogs and the error
        /// message box.
        /// </summary>
        public class ControllerImpl : ConnectionSelectionController
        {
            class Wrapper : IConnectionSettingsWrapper
            {
                public ConnectionEntry Entry { get; set; }
                public object Settings => Entry.Settings;
                public string Title => Entry.Title;
            }

            public ControllerImpl(Dispatcher dispatcher, bool isStartupWindow, string initialArgument, CommonGUIPreferences prefs, bool embedded)
                : base(dispatcher, isStartupWindow, initialArgument, prefs, embedded)
            {
            }

            /// <summary>
            /// Rebuilt on every read. Each "Connections" change notification re-runs the filtering
            /// and sorting.
            /// </summary>
            public IEnumerable<IConnectionSettingsWrapper> Connections => ConnectionEntries.Select(e => (IConnectionSettingsWrapper)new Wrapper { Entry = e }).ToList();

            public void ConnectWithSettings(IConnectionSettingsWrapper wrapper) => Connect(wrapper.Entry);

            protected override void SetupNewConnection(bool ssh)
            {
                if (ssh)
                {
                    var controller = new NewConnectionController(null, new NewConnectionController.WindowCustomization { ShowAliasField = true, AllowSavingPassword = true }, _Dispatcher);
                    // Only a confirmed dialog that also produced a session counts. Settings are
                    // saved before the session is handed on.
                    if (new NewConnectionWindow(controller).ShowDialog() == true && controller.CreatedSession != null)
                    {
                        if (controller.SaveSettings)
                            _Store.SaveSettings(controller.FinalSettings);
                        OnSessionCreated(controller.CreatedSession, controller.FinalSettings);
                    }
                }
                else
                    using (var dlg = new DeviceSettingsDialog(null))
                        if (dlg.ShowModal() == System.Windows.Forms.DialogResult.OK)
                        {
                            if (dlg.save)
                                _Store.SaveRaw(new RawConnectionSettings { Settings = dlg.Settings });
                            OnRawConnectionPicked(dlg.Settings);
                        }
            }

            protected override void ReportError(Exception error)
            {
                base.ReportError(error);
                // Errors arrive on the connecting thread. The message box is queued to the UI
                // thread so that thread is not blocked.
                _Dispatcher.BeginInvoke(new Action(() => MessageBoxes.Exception(error)));
            }
        }

        readonly bool _IsStartupWindow;
        public ControllerImpl Controller { get; }

        public ConnectionSelectionWindow(bool isStartupWindow, string initialArgument)
        {
            InitializeComponent();
            _IsStartupWindow = isStartupWindow;
            GuiPreferencesStore.Current.ConnectionWindow.Apply(this);
            Controller = new ControllerImpl(Dispatcher, isStartupWindow, initialArgument, GuiPreferencesStore.Current, false);
            // SessionCreated comes from the connecting thread, so closing is queued to the UI
            // thread. CloseRequested comes from a UI action and closes directly.
            Controller.SessionCreated += () => Dispatcher.BeginInvoke(new Action(CloseWithResult));
            Controller.CloseRequested += CloseWithResult;
            DataContext = Controller;
            // Started last, so the handlers and bindings are in place before a startup job can
            // connect.
            Controller.StartJob();
        }

        //DialogResult exists only for a modal window (File->New session); the start window just closes
        void CloseWithResult()
        {
            if (_IsStartupWindow)
                Close();
            else
                DialogResult = true;
        }

        void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (lstConnections.SelectedItem is IConnectionSettingsWrapper wrapper)
                Controller.ConnectWithSettings(wrapper);
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A non-null progress text means a connection is pending; Cancel stops it and leaves
            // the window open.
            if (Controller.ProgressText != null)
                Controller.Cancel();
            else
                Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only cancels a pending attempt. A created session stays open for the caller.
            Controller.Dispose();
            GuiPreferencesStore.Current.ConnectionWindow.Save(this);
            GuiPreferencesStore.Save();
        }
    }
}

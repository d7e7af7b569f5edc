/*
 * Builds the list of saved SSH and raw (serial or TCP) connections that a picker shows, filtered
 * and sorted according to the preferences, and acts on the entry that is picked. An SSH pick
 * starts BackgroundSessionInitiator, whose events update ProgressText and LastError and run
 * credential prompts on the UI thread through the dispatcher. On success it fills CreatedSession
 * and SelectedSettings before raising SessionCreated. A raw pick only stores
 * PendingRawConnectionSettings and raises CloseRequested. StartJob lets a startup argument parsed
 * into Job connect without any pick, and subclasses supply the new-connection dialog and the error
 * display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Windows.Threading;
using ManagedLibSSH2;
using VisualTTY;
using VisualTTY.DeviceTerminal;

namespace SmarTTY.GUI
{
    //The part of ConnectionSelectionWindow.ControllerImpl without WPF types (Mono, which has no WPF, runs it): the saved connections
    //filtered and sorted by the preferences, the SSH connection through BackgroundSessionInitiator, the raw connection pick and the startup job
    public class ConnectionSelectionController : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Ssh and Raw entries carry saved settings; NewSsh and NewRaw carry none and stand for the
        /// setup rows at the end of the list.
        /// </summary>
        public enum EntryKind { Ssh, Raw, NewSsh, NewRaw }

        public class ConnectionEntry
        {
            public EntryKind Kind { get; }
            public object Settings { get; }
            public string Title { get; }
            /// <summary>
            /// The sort key for the most-recently-used order.
            /// </summary>
            internal long LastUse;

            public ConnectionEntry(EntryKind kind, object settings, string title)
            {
                Kind = kind;
                Settings = settings;
                Title = title;
            }
        }

        //The startup argument: "user@host[:port] [command]" connects at once and runs the command in the first terminal
        public class JobInfo
        {
            public string Target;
            public string Command;
            public bool EchoInitialCommand;

            public static JobInfo Parse(string argument)
            {
                // Example: "root@box:2222 ls -l" gives Target "root@box:2222" and Command "ls -l";
                // a target on its own has no command and no echo. Null or blank input gives no
                // job.
                argument = argument?.Trim();
                if (string.IsNullOrEmpty(argument))
                    return null;
                int space = argument.IndexOf(' ');
                // The argument is already trimmed, so any text after the first space contains a
                // non-space character, and Command is never empty when it is set.
                string command = space == -1 ? null : argument.Substring(space + 1).Trim();
                return new JobInfo { Target = space == -1 ? argument : argument.Substring(0, space), Command = command, EchoInitialCommand = command != null };
            }
        }

        protected readonly Dispatcher _Dispatcher;
        protected readonly bool _IsStartupWindow, _Embedded;
        protected readonly ConnectionStore _Store;
        readonly CommonGUIPreferences _Preferences;
        readonly BackgroundSessionInitiator _Initiator = new BackgroundSessionInitiator();
        /// <summary>
        /// Volatile because the UI thread reads it while the connecting thread clears it; it stops
        /// a second connection from starting while one is pending.
        /// </summary>
        volatile bool _Connecting;
        string _Filter, _ProgressText;

        public event PropertyChangedEventHandler PropertyChanged;
        //Raised on the connecting thread
        public event Action SessionCreated;
        //A raw connection was picked: the window closes and the program opens it
        public event Action CloseRequested;

        public ConnectionSelectionController(Dispatcher dispatcher, bool isStartupWindow, string initialArgument, CommonGUIPreferences prefs, bool embedded, ConnectionStore store = null)
        {
            _Dispatcher = dispatcher;
            _IsStartupWindow = isStartupWindow;
            _Embedded = embedded;
            // Missing preferences or a missing store fall back to new default instances.
            _Preferences = prefs ?? new CommonGUIPreferences();
            _Store = store ?? new ConnectionStore();
            Job = JobInfo.Parse(initialArgument);
            _Initiator.ConnectionError += Initiator_ConnectionError;
            // Runs on the connecting thread; the pending flag and progress text are cleared before
            // OnSessionCreated, so SessionCreated handlers see the controller as idle.
            _Initiator.ConnectionCompleted += (s, session, settings) => { _Connecting = false; ProgressText = null; OnSessionCreated(session, settings); };
            _Initiator.CredentialsRequested += Initiator_CredentialsRequested;
            _Initiator.PromptRequested += Initiator_PromptRequested;
        }

        public JobInfo Job { get; }
        public SshConnection CreatedSession { get; private set; }
        public SSHConnectionSettings SelectedSettings { get; private set; }
        public DeviceTerminalSettings PendingRawConnectionSettings { get; private set; }
        public Exception LastError { get; private set; }

        public string ProgressText
        {
            get { return _ProgressText; }
            set { _ProgressText = value; OnPropertyChanged(nameof(ProgressText)); }
        }

        public string Filter
        {
            get { return _Filter; }
            // Also raises "Connections", so anything bound to that name re-reads the entry list
            // with the new filter.
            set { _Filter = value; OnPropertyChanged(nameof(Filter)); OnPropertyChanged("Connections"); }
        }

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Recomputed on every read, serial port probe included, so each result reflects the store
        /// and the ports at that moment.
        /// </summary>
        public IEnumerable<ConnectionEntry> ConnectionEntries
        {
            get
            {
                // Without saved preferences every connection type is shown.
                var shown = _Preferences.ShownConnections ?? new ShownConnectionTypes { SSH = true, Serial = true, Telnet = true };
                var entries = new List<ConnectionEntry>();
                if (shown.SSH)
                    entries.AddRange(_Store.SshConnections.Select(s => new ConnectionEntry(EntryKind.Ssh, s, s.DisplayName) { LastUse = s.LastConnectionTime }));
                // Raw entries without connection settings are dropped; serial ones follow the
                // Serial switch and every other kind follows the Telnet switch.
                var raw = _Store.RawConnections.Where(r => r.Settings?.Connection != null && (r.Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ? shown.Serial : shown.Telnet)).ToList();
                // Ports that are already saved (matched by COM port name) are skipped; the rest
                // are added as unsaved serial entries.
                if (_Preferences.ProbeConnections && shown.Serial)
                    foreach (var port in SerialPort.GetPortNames())
                        if (!raw.Any(r => (r.Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.ComPortName == port))
                            raw.Add(new RawConnectionSettings { Settings = new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Serial { ComPortName = port } } });
                entries.AddRange(raw.Select(r => new ConnectionEntry(EntryKind.Raw, r, r.Settings.Connection.ToString()) { LastUse = r.Settings.LastConnectionTime }));

                string filter = _Filter;
                // An entry passes if its title contains the filter, ignoring case, or, for SSH
                // entries, if the settings' own text does.
                entries = entries.Where(e => string.IsNullOrEmpty(filter) || e.Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1
                    || (e.Settings is SSHConnectionSettings s && s.ToString().IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)).ToList();
                // Name mode sorts alphabetically ignoring case; any other mode puts the most
                // recently used entries first.
                if (_Preferences.SortMode == ConnectionSortMode.Name)
                    entries = entries.OrderBy(e => e.Title, StringComparer.InvariantCultureIgnoreCase).ToList();
                else
                    entries = entries.OrderByDescending(e => e.LastUse).ToList();

                // The setup rows are added after sorting so they always stay last, and are left
                // out when embedded; the raw row also needs serial or TCP to be shown.
                if (!_Embedded)
                {
                    entries.Add(new ConnectionEntry(EntryKind.NewSsh, null, "Setup a new SSH connection..."));
                    if (shown.Serial || shown.Telnet)
                        entries.Add(new ConnectionEntry(EntryKind.NewRaw, null, "Setup a new Serial or TCP connection..."));
                }
                return entries;
            }
        }

        public void Connect(ConnectionEntry entry)
        {
            switch (entry.Kind)
            {
                case EntryKind.Ssh:
                    BeginSSHConnection((SSHConnectionSettings)entry.Settings);
                    break;
                case EntryKind.Raw:
                    var raw = (RawConnectionSettings)entry.Settings;
                    raw.UpdateLastUsedTime();
                    OnRawConnectionPicked(raw.Settings);
                    break;
                default:
                    SetupNewConnection(entry.Kind == EntryKind.NewSsh);
                    // Raised after the setup dialog returns, so the list is read again.
                    OnPropertyChanged("Connections");
                    break;
            }
        }

        //Opens the new-connection window (ControllerImpl does it: it is WPF)
        protected virtual void SetupNewConnection(bool ssh)
        {
        }

        protected void OnRawConnectionPicked(DeviceTerminalSettings settings)
        {
            // Stored before CloseRequested fires, so its handler can read the chosen settings.
            PendingRawConnectionSettings = settings;
            CloseRequested?.Invoke();
        }

        protected void OnSessionCreated(SshConnection session, SSHConnectionSettings settings)
        {
            // Set before the event, so SessionCreated handlers find both properties filled in.
            SelectedSettings = settings;
            CreatedSession = session;
            SessionCreated?.Invoke();
        }

        //Starts the startup job's connection: the saved connection of that user and host, or a new one
        public bool StartJob()
        {
            if (Job == null)
                return false;
            // The last '@' separates user from host: "a@b@box" gives user "a@b" and host "box".
            // With no '@', the whole target is the host and the local user name is used, and any
            // port stays in the host text.
            int at = Job.Target.LastIndexOf('@');
            string user = at == -1 ? Environment.UserName : Job.Target.Substring(0, at), host = Job.Target.Substring(at + 1);
            // A saved connection for that host and user is reused with its settings; otherwise a
            // new one using password authentication is made.
            BeginSSHConnection(_Store.FindConnection(host, user) ?? new SSHConnectionSettings { HostName = host, UserName = user, AuthenticationType = AuthType.Password });
            return true;
        }

        public void BeginSSHConnection(SSHConnectionSettings settings)
        {
            // Calls that arrive while a connection is pending are ignored.
            if (_Connecting)
                return;
            _Connecting = true;
            LastError = null;
            ProgressText = "Connecting to " + settings + "...";
            _Initiator.BeginConnect(settings, null, false);
        }

        public void Cancel()
        {
            if (_Connecting)
                _Initiator.Cancel();
        }

        void Initiator_ConnectionError(BackgroundSessionInitiator sender, string status, Exception error)
        {
            // A status on its own only updates the progress text; an error also ends the attempt.
            if (status != null)
                ProgressText = status;
            if (error != null)
            {
                _Connecting = false;
                ProgressText = null;
                // A cancellation ends quietly and leaves LastError untouched.
                if (!(error is OperationCanceledException))
                    ReportError(error);
            }
        }

        protected virtual void ReportError(Exception error)
        {
            LastError = error;
            OnPropertyChanged(nameof(LastError));
        }

        //The prompts are WinForms dialogs shown on the UI thread while the connecting thread waits
        void InvokeOnUiThread(Action action)
        {
            // With no dispatcher, or when already on the UI thread, the action runs directly;
            // otherwise Invoke blocks the connecting thread until it has finished.
            if (_Dispatcher == null || _Dispatcher.CheckAccess())
                action();
            else
                _Dispatcher.Invoke(action);
        }

        void Initiator_CredentialsRequested(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool accepted, bool isRetry)
        {
            // ref parameters cannot be used inside a lambda, so the values pass through locals and
            // are copied back once the prompt returns.
            string pw = password;
            bool ok = false;
            InvokeOnUiThread(() => ok = CredentialPrompt.Prompt(settings, ref pw, isRetry, false));
            password = pw;
            accepted = ok;
        }

        void Initiator_PromptRequested(BackgroundSessionInitiator sender, string prompt, ref string response, ref bool accepted)
        {
            // Same round trip through locals as in the credential prompt.
            string auth = response;
            bool ok = false;
            InvokeOnUiThread(() => ok = ProxyAuthDialog.PromptCredentials(prompt, ref auth));
            response = auth;
            accepted = ok;
        }

        //Cancels a pending connection only: the initiator's Cancel closes the socket, which a created session still uses
        public void Dispose()
        {
            Cancel();
        }
    }
}

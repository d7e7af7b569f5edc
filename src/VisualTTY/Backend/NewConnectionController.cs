/*
 * Backs a dialog for setting up an SSH connection. The constructor loads a settings object and
 * fills the dialog's properties from it, including the proxy string, the checkbox flags and a
 * decrypted saved password. Connect writes those properties back into the settings, checks the
 * required fields and starts a BackgroundSessionInitiator. The initiator's progress, session and
 * proxy-credential events update ProgressText, store CreatedSession and raise CloseRequested or
 * ReportException on the dispatcher. A non-null ProgressText marks a connection in progress, and
 * that decides what Cancel does.
 */
using System;
using ManagedLibSSH2;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace VisualTTY.Backend
{
    public class NewConnectionController : INotifyPropertyChanged
    {
        public WindowCustomization Customization { get; }

        SSHConnectionSettings _Settings;
        Dispatcher _Dispatcher;

        string _ConnectionAlias, _CustomSSHKeyFile, _ProgressText;
        BackgroundSessionInitiator _BackgroundSessionInitiator = new BackgroundSessionInitiator();
        public bool SaveSettings { get; set; } = true;
        public bool SetupPublicKey { get; set; } = true;

        public NewConnectionController(SSHConnectionSettings settings, WindowCustomization customization, Dispatcher dispatcher)
        {
            _Dispatcher = dispatcher;
            // Edits go to the result of CloneSlow, or to fresh settings when none are given;
            // FinalSettings exposes this same object.
            _Settings = settings?.CloneSlow() ?? new SSHConnectionSettings();
            // The customization can only turn the bypass on; a false value leaves the setting as
            // it was loaded.
            if (customization != null && customization.BypassHostKeyCheck)
                _Settings.BypassHostKeyCheck = true;

            _BackgroundSessionInitiator.ConnectionProgress += new BackgroundSessionInitiator.ConnectionErrorHandler(backgroundSessionInitiator1_ConnectionProgress);
            _BackgroundSessionInitiator.SessionCreated += new BackgroundSessionInitiator.ConnectionCompletedHandler(backgroundSessionInitiator1_SessionCreated);
            _BackgroundSessionInitiator.ProxyAuthRequest += new BackgroundSessionInitiator.PromptHandler(backgroundSessionInitiator1_ProxyAuthRequest);

            Customization = customization;
            // Any non-null VM name text, even an empty one, selects the VM caption.
            if (customization?.VMNameText != null)
                HostNameCaption = "QEMU VM:";
            else
                HostNameCaption = "Host name:";


            UseConnectProxy = !string.IsNullOrEmpty(_Settings.ProxyServer);
            // Rebuilds the single "[auth@]host:port" text that UpdateSettingsFieldsOrThrow parses
            // back; for example, auth "u", server "p" and port 8080 give "u@p:8080".
            if (UseConnectProxy)
                Proxy = (string.IsNullOrEmpty(_Settings.ProxyAuth) ? "" : _Settings.ProxyAuth + "@") + _Settings.ProxyServer + ":" + _Settings.ProxyPort;

            ConnectionAlias = _Settings.ConnectionAlias;
            HasAlias = !string.IsNullOrEmpty(_Settings.ConnectionAlias);
            HasCustomSSHKeyFile = !string.IsNullOrEmpty(_Settings.ExplicitKeyFile);
            CustomSSHKeyFile = _Settings.ExplicitKeyFile;

            HasKeepaliveInterval = _Settings.KeepaliveInterval > 0;
            KeepAliveInterval = _Settings.KeepaliveInterval;

            // A missing or undecryptable saved password is ignored and leaves Password null.
            if (AuthenticationType == AuthType.Password)
            {
                try
                {
                    Password = PasswordProtector.DecryptPassword(_Settings.EncryptedSavedPassword, "com.dravidor.smartty.passwords");
                }
                catch
                {
                }
            }
        }

        public void BrowseForKeyFile()
        {
            OpenFileDialog dlg = new OpenFileDialog()
            {
                Filter = "OpenSSH keys|id_dsa;id_rsa|All files|*.*"
            };
            // ShowDialog returns a nullable bool, so only an explicit confirmation changes the key
            // file.
            if (dlg.ShowDialog() == true)
                CustomSSHKeyFile = dlg.FileName;
        }

        /// <summary>
        /// Copies the dialog properties back into the settings; each optional field is stored only
        /// while its checkbox flag is set and cleared otherwise, and a malformed proxy throws
        /// before the other fields are touched.
        /// </summary>
        void UpdateSettingsFieldsOrThrow()
        {
            if (UseConnectProxy)
            {
                var proxy = Proxy;
                if (proxy == null)
                    throw new Exception("Please specify the proxy server address");

                // The last '@' splits the credentials from the address, so "user:pw@proxy:8080"
                // yields auth "user:pw" and "proxy:8080"; with no '@', ProxyAuth keeps its current
                // value.
                int p = proxy.LastIndexOf('@');
                if (p != -1)
                {
                    _Settings.ProxyAuth = proxy.Substring(0, p);
                    proxy = proxy.Substring(p + 1);
                }

                // The first colon splits the host from the port, so "proxy" alone or "proxy:abc"
                // throws.
                p = proxy.IndexOf(':');
                int port;
                if (p != -1 && int.TryParse(proxy.Substring(p + 1), out port))
                {
                    _Settings.ProxyServer = proxy.Substring(0, p);
                    _Settings.ProxyPort = port;
                }
                else
                    throw new Exception("Please specify the proxy server address as host:port");
            }
            else
                _Settings.ProxyServer = _Settings.ProxyAuth = null;

            if (HasAlias)
                _Settings.ConnectionAlias = _ConnectionAlias;
            else
                _Settings.ConnectionAlias = null;

            if (HasCustomSSHKeyFile)
                _Settings.ExplicitKeyFile = CustomSSHKeyFile;
            else
                _Settings.ExplicitKeyFile = null;

            if (HasKeepaliveInterval)
                _Settings.KeepaliveInterval = KeepAliveInterval;
            else
                _Settings.KeepaliveInterval = 0;

            // The password is saved only for password authentication, only when the customization
            // allows it, and only when no public key is being set up.
            if (AuthenticationType == AuthType.Password && Customization?.AllowSavingPassword == true && !SetupPublicKey)
                _Settings.EncryptedSavedPassword = PasswordProtector.EncryptPassword(Password, "com.dravidor.smartty.passwords");
        }

        public bool HasAlias { get; set; }

        public void Connect()
        {
            // Settings are written back before validation, so they keep the new values even when a
            // check below throws.
            UpdateSettingsFieldsOrThrow();

            if(string.IsNullOrEmpty(_Settings.HostName))
                throw new Exception("The host name cannot be empty!");
            // Only that exact name, in any letter case, is rejected; "localhost:22" is a different
            // string and passes.
            if (_Settings.HostName?.ToLower() == "localhost")
                throw new Exception("'localhost' is not a valid name for a remote Linux machine.\nIf you are using containers/WSL, consider using the IP address instead, or specifying the port explicitly (e.g. 'localhost:22')");
            if (string.IsNullOrEmpty(_Settings.UserName))
                throw new Exception("The user name cannot be empty!");
            if (!string.IsNullOrEmpty(_Settings.ExplicitKeyFile) && !System.IO.File.Exists(_Settings.ExplicitKeyFile))
                throw new Exception("The specified OpenSSH key file does not exist!");

            ProgressText = "Connecting...";
            bool isPasswordAuth = AuthenticationType == AuthType.Password;
            // Password authentication sends the password, while key authentication sends the
            // passphrase only when HasPassphrase is set; the last argument is true only for
            // password authentication with SetupPublicKey.
            _BackgroundSessionInitiator.BeginConnection(_Settings,
                isPasswordAuth ? Password : (HasPassphrase ? Passphrase : null),
                SetupPublicKey && isPasswordAuth);
        }

        public event Action<Exception> ReportException;

        void DoReportException(Exception ex)
        {
            // BeginInvoke makes subscribers run on the dispatcher's thread.
            _Dispatcher.BeginInvoke(new Action(() => ReportException?.Invoke(ex)));
        }

        private void backgroundSessionInitiator1_ConnectionProgress(BackgroundSessionInitiator sender, string text, Exception exception)
        {
            try
            {
                ProgressText = text;
                if (exception != null)
                {
                    // Resetting to null returns the dialog to its idle state, so a following
                    // Cancel closes it.
                    ProgressText = null;
                    DoReportException(exception);
                }
            }
            catch (Exception ex)
            {
                DoReportException(ex);
            }
        }

        private void backgroundSessionInitiator1_SessionCreated(BackgroundSessionInitiator sender, SshConnection connectedSession, SSHConnectionSettings settings)
        {
            try
            {
                CreatedSession = connectedSession;
                // true tells the dialog it is closing with a created session; Cancel passes false
                // instead.
                _Dispatcher.BeginInvoke(new Action(() => CloseRequested?.Invoke(true)));
            }
            catch (Exception ex)
            {
                DoReportException(ex);
            }
        }

        private void backgroundSessionInitiator1_ProxyAuthRequest(BackgroundSessionInitiator sender, string realm, ref string auth, ref bool handled)
        {
            try
            {
                // handled reflects the prompt's answer, and auth receives the entered credentials
                // through ref; an exception from the prompt is reported instead.
                handled = ProxyAuthDialog.PromptCredentials(realm, ref auth);
            }
            catch (Exception ex)
            {
                DoReportException(ex);
            }
        }

        public event Action<bool> CloseRequested;

        public void Cancel()
        {
            // With nothing in progress Cancel closes the dialog; otherwise it aborts the
            // connection and the dialog stays open.
            if(ProgressText == null)
            {
                CloseRequested?.Invoke(false);
                return;
            }
            _BackgroundSessionInitiator.CancelConnection();
            ProgressText = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string HostNameCaption { get; }

        /// <summary>
        /// This property, HostName, UserName, AuthenticationType, CustomSSHKeyFile and ProgressText
        /// raise PropertyChanged; plain auto-properties such as HasAlias do not.
        /// </summary>
        public string ConnectionAlias
        {
            get { return _ConnectionAlias; }
            set
            {
                _ConnectionAlias = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionAlias)));
            }
        }

        public string HostName
        {
            get { return _Settings.HostName; }
            set
            {
                _Settings.HostName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HostName)));
            }
        }

        public string UserName
        {
            get { return _Settings.UserName; }
            set
            {
                _Settings.UserName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
            }
        }

        public enum BatchTransferMode
        {
            [EnumDisplay("On-the-fly TAR")]
            Tar,

            [EnumDisplay("File-by-file SCP (slow)")]
            SCP,
        }

        public AuthType AuthenticationType { get { return _Settings.AuthenticationType; } set { _Settings.AuthenticationType = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AuthenticationType))); } }
        public bool HasPassphrase { get; set; }
        public string Password { get; set; }
        public string Passphrase { get; set; }

        public bool HasCustomSSHKeyFile { get; set; }
        public string CustomSSHKeyFile { get { return _CustomSSHKeyFile; } set { _CustomSSHKeyFile = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomSSHKeyFile))); } }
        public PublicKeyType KeyType { get { return _Settings.KeyType; } set { _Settings.KeyType = value; } }

        public bool UseConnectProxy { get; set; }
        public string Proxy { get; set; }
        public bool UseZlib { get { return _Settings.EnableCompression; } set { _Settings.EnableCompression = value; } }
        public bool EmulateSCPWithCat { get { return _Settings.EmulateSCPWithCat; } set { _Settings.EmulateSCPWithCat = value; } }


        public BatchTransferMode TransferMode
        {
            // The enum is stored as one flag: Tar when EnableOnTheFlyTAR is set, SCP otherwise.
            get { return _Settings.EnableOnTheFlyTAR ? BatchTransferMode.Tar : BatchTransferMode.SCP; }
            set { _Settings.EnableOnTheFlyTAR = value == BatchTransferMode.Tar; }
        }

        public bool HasKeepaliveInterval { get; set; }
        public int KeepAliveInterval { get; set; }

        public SSHConnectionSettings FinalSettings => _Settings;

        public SshConnection CreatedSession { get; private set; }

        public string ProgressText { get { return _ProgressText; } set { _ProgressText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText))); } }


        public class WindowCustomization
        {
            public WindowCustomization Clone()
            {
                // MemberwiseClone makes a shallow copy; the fields here are strings and bools, so
                // the copy shares nothing mutable.
                return (WindowCustomization)MemberwiseClone();
            }

            public string VMNameText { get; set; }
            public string Caption { get; set; } = "SmarTTY - New SSH Connection";
            public string ConnectButtonText { get; set; } = "_Connect";
            public string HeaderText { get; set; } = "Setup new SSH connection";

            public bool ShowAliasField { get; set; }
            public bool AllowSavingPassword { get; set; }
            public bool SaveCheckboxVisible = true;
            /// <summary>
            /// Derived from SaveCheckboxVisible for binding; Collapsed removes the checkbox from
            /// the layout instead of only hiding it.
            /// </summary>
            public Visibility SaveCheckboxVisibility => SaveCheckboxVisible ? Visibility.Visible : Visibility.Collapsed;

            public bool BypassHostKeyCheck;
        }
    }
}
